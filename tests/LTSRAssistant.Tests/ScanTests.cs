/*
 * Runs Invoke-LTSRAssistant through CmdletHost in a fresh directory and checks the
 * ComplianceReport each run writes to the pipeline. The static constructor edits process-wide
 * environment variables once, before any test, so every run loads the stub modules and answers
 * from the example site. The tests cover a site scan through a delivery controller, a scan of the
 * local machine against a given version, and a scan split into a scan-only run and a report-only
 * run that must agree.
 */
using System;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Obrotro.LTSRAssistant.BusinessLogic.Data;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// Scans through the stand-in modules in stubs/modules, answering from the example site stubs/site.json.
    /// </summary>
    public class ScanTests
    {
        /// <summary>
        /// Prefixed to scripts so they can refer to $root and $admin; the -XenServer hashtable maps
        /// a host name to one of these credentials.
        /// </summary>
        private const string Credentials = "$root = [pscredential]::new('root', (ConvertTo-SecureString 'pw' -AsPlainText -Force)); $admin = [pscredential]::new('admin', (ConvertTo-SecureString 'pw' -AsPlainText -Force)); ";

        static ScanTests()
        {
            Environment.SetEnvironmentVariable("PSModulePath", Path.Combine(CmdletHost.RepositoryRoot, "stubs", "modules") + Path.PathSeparator + Environment.GetEnvironmentVariable("PSModulePath"));
            Environment.SetEnvironmentVariable("LTSR_STANDIN_SITE", Path.Combine(CmdletHost.RepositoryRoot, "stubs", "site.json"));
        }

        [Fact]
        public void SiteScanChecksTheControllerMachinesTheMachinesParameterAndTheXenServers()
        {
            string directory = CmdletHost.NewDirectory();

            // -Machines maps a role to a host name, and -UseSSL matters below, since the second
            // run drops it and vda1 then fails.
            var run = CmdletHost.Run(directory, Credentials + "Invoke-LTSRAssistant -DeliveryController ddc1 -Machines @{ObrotroStoreFront='sf1'; ObrotroLicenseServer='lic1'; ObrotroVDA='VDA1'} -XenServer @{xs1=$root} -UseSSL -ReportXml r.xml -ReportHtml r.html");

            ComplianceReport report = (ComplianceReport)Assert.Single(run.Output).BaseObject;
            Assert.Equal("7.15", report.LTSRVersion);
            // Ordering the name:compliance strings makes the comparison independent of report
            // order; ddc2 and vda2 are expected although only ddc1 and VDA1 are named on the
            // command line, and VDA1 is expected back as vda1.
            Assert.Equal(
                new[] { "ddc1:True", "ddc2:True", "lic1:False", "sf1:True", "vda1:True", "vda2:False", "xs1:True" },
                report.Machines.Select(machine => machine.Name + ":" + machine.Compliant).OrderBy(machine => machine));
            Assert.Contains("'lic1' cannot be reached", report.Machines.Single(machine => machine.Name == "lic1").Error);

            // Same directory, but without -UseSSL and with the $admin credential for xs1, so both
            // vda1 and xs1 are expected to carry errors.
            run = CmdletHost.Run(directory, Credentials + "Invoke-LTSRAssistant -DeliveryController ddc1 -XenServer @{xs1=$admin} -ReportXml r.xml -ReportHtml r.html");

            report = (ComplianceReport)Assert.Single(run.Output).BaseObject;
            Assert.Contains("only HTTPS", report.Machines.Single(machine => machine.Name == "vda1").Error);
            Assert.Contains("Authentication", report.Machines.Single(machine => machine.Name == "xs1").Error);

            // An unknown controller fails the whole run with an exception naming it, rather than a
            // report with a failed machine; this run needs no credentials prefix.
            RuntimeException exception = Assert.ThrowsAny<RuntimeException>(() => CmdletHost.Run(directory, "Invoke-LTSRAssistant -DeliveryController nope -ReportXml r.xml -ReportHtml r.html"));
            Assert.Contains("'nope'", exception.Message);
        }

        [Fact]
        public void MachineScanChecksTheLocalProductsAgainstTheGivenVersion()
        {
            string directory = CmdletHost.NewDirectory();

            // Without a controller, -ScanMachine reports only the local machine, under
            // Environment.MachineName.
            var run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ScanMachine -LTSRVersion 7.15 -ReportXml r.xml -ReportHtml r.html");

            MachineReport machine = Assert.Single(((ComplianceReport)Assert.Single(run.Output).BaseObject).Machines);
            Assert.Equal(Environment.MachineName, machine.Name);
            Assert.Equal(2, machine.Components.Count);
            Assert.True(machine.Compliant);

            // The same local products checked against 7.6 must make the overall report
            // non-compliant.
            run = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ScanMachine -LTSRVersion 7.6 -ReportXml r.xml -ReportHtml r.html");

            Assert.False(((ComplianceReport)Assert.Single(run.Output).BaseObject).Compliant);
        }

        [Theory]
        [InlineData("-DeliveryController ddc1 -UseSSL")]
        [InlineData("-ScanMachine -LTSRVersion 7.15")]
        public void ScanOnlyWritesTheScanDataThatReportOnlyTurnsIntoTheSameReport(string scan)
        {
            string directory = CmdletHost.NewDirectory();

            var scanned = CmdletHost.Run(directory, $"Invoke-LTSRAssistant {scan} -ReportXml r.xml -ReportHtml r.html");
            // Writes only the scan data to scan/s.xml under the directory and nothing to the
            // pipeline; the report-only run below rebuilds the report from that file.
            var scanOnly = CmdletHost.Run(directory, $"Invoke-LTSRAssistant {scan} -ScanOnly -ScanXml scan/s.xml");
            var reported = CmdletHost.Run(directory, "Invoke-LTSRAssistant -ReportOnly -ScanXml scan/s.xml -ReportXml q.xml -ReportHtml q.html");

            Assert.Empty(scanOnly.Output);
            // Checks that the scan-only run left no r.xml in the scan folder.
            Assert.False(File.Exists(Path.Combine(directory, "scan", "r.xml")));
            ComplianceReport expected = (ComplianceReport)Assert.Single(scanned.Output).BaseObject;
            ComplianceReport actual = (ComplianceReport)Assert.Single(reported.Output).BaseObject;
            Assert.Equal(expected.LTSRVersion, actual.LTSRVersion);
            // Reports are compared in order by name, compliance and component count per machine.
            Assert.Equal(
                expected.Machines.Select(machine => machine.Name + ":" + machine.Compliant + ":" + machine.Components.Count),
                actual.Machines.Select(machine => machine.Name + ":" + machine.Compliant + ":" + machine.Components.Count));
        }
    }
}
