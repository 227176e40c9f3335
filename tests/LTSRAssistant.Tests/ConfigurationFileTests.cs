/*
 * Checks that a configuration file alone can drive a report-only run, and that a parameter given
 * on the command line overrides the file.
 */
using System.IO;
using Obrotro.LTSRAssistant.BusinessLogic.Data;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    public class ConfigurationFileTests
    {
        [Fact]
        public void TheFileSuppliesTheParametersAndTheCommandLineWins()
        {
            string directory = CmdletHost.NewDirectory();
            // One VDA at a build of the 7.15 release, so the report is compliant.
            File.WriteAllText(Path.Combine(directory, "s.xml"), CmdletHost.ScanXml("7.15", CmdletHost.Machine("vda1", null, "Obrotro Virtual Delivery Agent=7.15.2000.5")));
            File.WriteAllText(Path.Combine(directory, "cfg.xml"),
                "<LTSRAssistant><ReportOnly>true</ReportOnly><ScanXmlFile>s.xml</ScanXmlFile>" +
                "<ReportXmlFile>file.xml</ReportXmlFile><ReportHtmlFile>file.html</ReportHtmlFile></LTSRAssistant>");

            var run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ScanConfigurationFile cfg.xml");

            Assert.Empty(run.Streams.Error);
            Assert.True(((ComplianceReport)Assert.Single(run.Output).BaseObject).Compliant);
            Assert.True(File.Exists(Path.Combine(directory, "file.xml")));
            Assert.True(File.Exists(Path.Combine(directory, "file.html")));

            // Deleting the first run's file.html makes its absence afterwards show that the second
            // run wrote only command.html.
            File.Delete(Path.Combine(directory, "file.html"));
            // -ReportHtml replaces the file's ReportHtmlFile, while the other settings still come
            // from cfg.xml.
            run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ScanConfigurationFile cfg.xml -ReportHtml command.html");

            Assert.Single(run.Output);
            Assert.True(File.Exists(Path.Combine(directory, "command.html")));
            Assert.False(File.Exists(Path.Combine(directory, "file.html")));
        }
    }
}
