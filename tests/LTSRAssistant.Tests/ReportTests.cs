/*
 * End-to-end report-only runs over hand-built scan files. They check the pipeline object, the
 * report files and progress, how -LTSRVersion replaces the scan file's version, how an unknown
 * version fails, and when a machine counts as compliant.
 */
using System.IO;
using System.Linq;
using Obrotro.LTSRAssistant.BusinessLogic.Data;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportOnlyWritesTheReportFilesAndThePipelineObject()
        {
            string directory = CmdletHost.NewDirectory();
            // sf1 carries a scan error and no products; its error text is already XML-escaped in
            // the scan file.
            File.WriteAllText(Path.Combine(directory, "s.xml"), CmdletHost.ScanXml("7.15",
                CmdletHost.Machine("ddc1", null, "Obrotro Delivery Controller=7.15.3000.10") +
                CmdletHost.Machine("vda1", null, "Obrotro Virtual Delivery Agent=7.6.4000.1") +
                CmdletHost.Machine("sf1", "WinRM refused &lt;sf1&gt;")));

            // The HTML report goes to out/, a folder that does not yet exist, and is read from
            // there below.
            var run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml out/r.html");

            Assert.Empty(run.Streams.Error);
            ComplianceReport report = Assert.IsType<ComplianceReport>(Assert.Single(run.Output).BaseObject);
            Assert.Equal("7.15", report.LTSRVersion);
            Assert.False(report.Compliant);
            // Machines keep the scan file's order; under 7.15 the 7.15 controller passes, the 7.6
            // VDA fails, and sf1 fails through its error.
            Assert.Equal(new[] { "ddc1:True", "vda1:False", "sf1:False" }, report.Machines.Select(machine => machine.Name + ":" + machine.Compliant));
            Assert.True(File.Exists(Path.Combine(directory, "r.xml")));
            string html = File.ReadAllText(Path.Combine(directory, "out", "r.html"));
            // The error reached the report as "<sf1>" and appears escaped again in the HTML.
            Assert.Contains("WinRM refused &lt;sf1&gt;", html);
            // At least one progress record starts with "100%", the final step of the progress
            // format.
            Assert.Contains(run.Streams.Progress, progress => progress.StatusDescription.StartsWith("100%"));

            // -LTSRVersion 7.6 overrides the file's 7.15, so the verdicts of ddc1 and vda1 swap.
            run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml r.html -LTSRVersion 7.6");
            report = (ComplianceReport)Assert.Single(run.Output).BaseObject;
            Assert.Equal("7.6", report.LTSRVersion);
            Assert.Equal(new[] { "ddc1:False", "vda1:True", "sf1:False" }, report.Machines.Select(machine => machine.Name + ":" + machine.Compliant));

            run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml r.html -LTSRVersion 9.9");
            Assert.Empty(run.Output);
            // An unknown version yields no report object and one error whose message quotes the
            // version.
            Assert.Contains("'9.9'", Assert.Single(run.Streams.Error).Exception.Message);
        }

        [Fact]
        public void ComplianceNeedsAListedReleaseOnEveryBaselineProductAndNoError()
        {
            string directory = CmdletHost.NewDirectory();
            // exact matches a listed release. build adds a build number after it, plus a product
            // outside the baseline, which is ignored. noDot shows that "7.15.20001" is not a build
            // of "7.15.2000". oneOff has a StoreFront release not listed for 7.15.
            // noBaselineProduct has no baseline product, and failed has an error.
            File.WriteAllText(Path.Combine(directory, "s.xml"), CmdletHost.ScanXml("7.15",
                CmdletHost.Machine("exact", null, "Obrotro Virtual Delivery Agent=7.15.2000") +
                CmdletHost.Machine("build", null, "Obrotro Virtual Delivery Agent=7.15.2000.5", "Obrotro Workspace App=99.1") +
                CmdletHost.Machine("noDot", null, "Obrotro Virtual Delivery Agent=7.15.20001") +
                CmdletHost.Machine("oneOff", null, "Obrotro Virtual Delivery Agent=7.15.2000.5", "Obrotro StoreFront=3.11.0") +
                CmdletHost.Machine("noBaselineProduct", null, "Obrotro Workspace App=99.1") +
                CmdletHost.Machine("failed", "Access denied", "Obrotro Virtual Delivery Agent=7.15.2000.5")));
            File.WriteAllText(Path.Combine(directory, "good.xml"), CmdletHost.ScanXml("7.15",
                CmdletHost.Machine("exact", null, "Obrotro Virtual Delivery Agent=7.15.2000")));

            var run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml r.html");

            ComplianceReport report = (ComplianceReport)Assert.Single(run.Output).BaseObject;
            Assert.Equal(
                new[] { "exact:True", "build:True", "noDot:False", "oneOff:False", "noBaselineProduct:False", "failed:False" },
                report.Machines.Select(machine => machine.Name + ":" + machine.Compliant));
            // Machine 3 is oneOff: each baseline product found gets its own verdict, and the one
            // failing component fails the machine.
            Assert.Equal(new[] { "Obrotro Virtual Delivery Agent:True", "Obrotro StoreFront:False" }, report.Machines[3].Components.Select(component => component.Name + ":" + component.Compliant));
            Assert.False(report.Compliant);

            run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml good.xml -ReportXml r.xml -ReportHtml r.html");
            // With only a compliant machine, the whole report is compliant.
            Assert.True(((ComplianceReport)Assert.Single(run.Output).BaseObject).Compliant);
        }
    }
}
