namespace Obrotro.LTSRAssistant.Common
{
    using Obrotro.LTSRAssistant.Messages;

    /// <summary>
    /// Selects the logging sinks; an empty LogFile means the default file in the app data directory.
    /// </summary>
    public class LoggingConfiguration
    {
        private string mLogFile = string.Empty;

        public bool LogToCDF { get; set; }

        public bool LogToConsole { get; set; }

        public bool LogToDebug { get; set; }

        public bool LogToFile { get; set; }

        public string LogFile
        {
            get { return mLogFile; }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    throw new MissingLoggingParameterException(Message.Exception_MissingLogFile);
                }

                mLogFile = value;
            }
        }
    }
}
