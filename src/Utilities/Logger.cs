/*
 * Formats each trace line with local time to the millisecond, the managed thread id and the method
 * name. It then writes the line under one lock to the file, and to the console, Trace listeners
 * and the event source as the current configuration selects. Initialize may be called again: it
 * first closes the earlier file and then replaces the configuration.
 */
namespace Obrotro.LTSRAssistant.Utilities
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Obrotro.LTSRAssistant.Common;

    /// <summary>
    /// Writes trace lines to the sinks the LoggingConfiguration selects; before Initialize and after
    /// Shutdown no sink is selected. Verbose lines do not go to the console.
    /// </summary>
    internal static class Logger
    {
        private const string DefaultLogFileName = "LTSRAssistant.log";
        private static readonly object mLock = new object();
        private static LoggingConfiguration mConfiguration = new LoggingConfiguration();
        /// <summary>
        /// Set only when LogToFile was chosen; Write checks the writer itself, not the switch.
        /// </summary>
        private static StreamWriter mFileWriter;

        public static void Initialize(LoggingConfiguration configuration, string appDataDirectory)
        {
            Shutdown();
            lock (mLock)
            {
                if (configuration.LogToFile)
                {
                    // LogFile refuses empty values but starts empty, so LogToFile without a file
                    // name writes LTSRAssistant.log in the given app data directory.
                    string logFile = string.IsNullOrEmpty(configuration.LogFile) ? Path.Combine(appDataDirectory, DefaultLogFileName) : configuration.LogFile;
                    FileUtilities.CreateDirectory(Path.GetDirectoryName(logFile));
                    // Appends to an existing log, and AutoFlush puts each line on disk as it is
                    // written.
                    mFileWriter = new StreamWriter(logFile, true) { AutoFlush = true };
                }

                mConfiguration = configuration;
            }
        }

        public static void Shutdown()
        {
            lock (mLock)
            {
                if (mFileWriter != null)
                {
                    mFileWriter.Dispose();
                    mFileWriter = null;
                }

                mConfiguration = new LoggingConfiguration();
            }
        }

        public static void TraceMsg(string method, string format, params object[] args)
        {
            // With no arguments the format is written as is, so a message containing braces, such
            // as "{x}", does not go through string.Format.
            Write(method, args.Length == 0 ? format : string.Format(format, args), true);
        }

        public static void TraceVerbose(string method, string format, params object[] args)
        {
            Write(method, args.Length == 0 ? format : string.Format(format, args), false);
        }

        public static void TraceException(string method, Exception exception, bool logExceptionOccurrence, bool logExceptionStackTrace)
        {
            if (logExceptionOccurrence)
            {
                // The occurrence is one line like "IOException: <message>"; the stack trace option
                // writes exception.ToString() as a further entry.
                Write(method, string.Format("{0}: {1}", exception.GetType().Name, exception.Message), true);
            }

            if (logExceptionStackTrace)
            {
                Write(method, exception.ToString(), true);
            }
        }

        private static void Write(string method, string message, bool toConsole)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}: {3}", DateTime.Now, Thread.CurrentThread.ManagedThreadId, method, message);
            // The lock keeps lines from concurrent threads whole and stops Initialize or Shutdown
            // from replacing the writer during a write.
            lock (mLock)
            {
                if (mFileWriter != null)
                {
                    mFileWriter.WriteLine(line);
                }

                if (mConfiguration.LogToConsole && toConsole)
                {
                    Console.WriteLine(line);
                }

                if (mConfiguration.LogToDebug)
                {
                    Trace.WriteLine(line);
                }

                if (mConfiguration.LogToCDF)
                {
                    LTSRAssistantEventSource.Log.Trace(line);
                }
            }
        }
    }
}
