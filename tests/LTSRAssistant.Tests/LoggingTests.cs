/*
 * Runs one report-only invocation per switch set and checks which sinks got its trace lines.
 * Console and Trace output are captured by swapping Console.Out and adding a listener,
 * event-source lines by an EventListener, and log files by reading them. With no switch, the event
 * source and the console are expected. The DumpParameters line must never reach the console, while
 * "compliance report written" does whenever the console is selected.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    public class LoggingTests
    {
        [Theory]
        [InlineData("", "cdf console")]
        [InlineData("-LogToFile -LogFile x.log", "file")]
        [InlineData("-LogToFile", "default file")]
        [InlineData("-LogToConsole", "console")]
        [InlineData("-LogToDebug", "debug")]
        [InlineData("-LogToCDF", "cdf")]
        public void EachSwitchSelectsItsSink(string switches, string sinks)
        {
            string directory = CmdletHost.NewDirectory();
            File.WriteAllText(Path.Combine(directory, "s.xml"), CmdletHost.ScanXml("7.15", CmdletHost.Machine("vda1", null, "Obrotro Virtual Delivery Agent=7.15.2000.5")));
            string defaultLogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "LTSRAssistant", "LTSRAssistant.log");
            // The default log is shared by every run, so its length is noted first and only text
            // appended after it is examined below.
            long defaultLogLength = File.Exists(defaultLogFile) ? new FileInfo(defaultLogFile).Length : 0;
            StringWriter console = new StringWriter();
            StringWriter debug = new StringWriter();
            TextWriter originalConsole = Console.Out;
            TraceListener debugListener = new TextWriterTraceListener(debug);
            Console.SetOut(console);
            Trace.Listeners.Add(debugListener);
            // Created before the run so it is subscribed when the event source writes; its lines
            // are checked before it is disposed.
            using (CdfListener cdf = new CdfListener())
            {
                try
                {
                    CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml r.html " + switches);
                }
                finally
                {
                    // Console.Out and Trace.Listeners are process-wide, so both are restored even
                    // when the run throws.
                    Console.SetOut(originalConsole);
                    Trace.Listeners.Remove(debugListener);
                }

                Assert.Equal(sinks.Contains("cdf"), cdf.Lines.Any(line => line.Contains("DumpParameters: ReportOnly=True")));
            }

            Assert.Equal(sinks.Contains("console"), console.ToString().Contains("compliance report written"));
            Assert.DoesNotContain("DumpParameters", console.ToString());
            Assert.Equal(sinks.Contains("debug"), debug.ToString().Contains("DumpParameters: ReportOnly=True"));
            string logFile = Path.Combine(directory, "x.log");
            // x.log must exist only in the "file" case; the default-file case writes elsewhere.
            Assert.Equal(sinks == "file", File.Exists(logFile));
            string defaultLog = File.Exists(defaultLogFile) ? File.ReadAllText(defaultLogFile).Substring((int)defaultLogLength) : string.Empty;
            Assert.Equal(sinks == "default file", defaultLog.Contains("DumpParameters: ReportOnly=True"));
            if (sinks == "file")
            {
                string log = File.ReadAllText(logFile);
                Assert.Contains("DumpParameters: ReportOnly=True", log);
                Assert.Contains("compliance report written", log);
            }
        }

        private sealed class CdfListener : EventListener
        {
            public ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();

            protected override void OnEventSourceCreated(EventSource eventSource)
            {
                if (eventSource.Name == "Obrotro-LTSRAssistant")
                {
                    // Verbose is the most detailed level, so it also covers the Informational
                    // trace event.
                    EnableEvents(eventSource, EventLevel.Verbose);
                }
            }

            protected override void OnEventWritten(EventWrittenEventArgs eventData)
            {
                // The first payload item is the event's message argument, the whole formatted
                // line.
                Lines.Enqueue((string)eventData.Payload[0]);
            }
        }
    }
}
