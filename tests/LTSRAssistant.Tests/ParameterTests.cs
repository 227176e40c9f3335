/*
 * Two tables of parameter mistakes. One runs the cmdlet and expects a single error with the given
 * identifier and no report file. The other sets properties of a ComplianceScanParameters object
 * directly and checks whether Validate passes, refuses the combination, or names the missing
 * parameter.
 */
using System;
using System.IO;
using System.Management.Automation;
using System.Security;
using Obrotro.LTSRAssistant.BusinessLogic;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    public class ParameterTests
    {
        /// <summary>
        /// -Machines 5 and a XenServer value that is a string are wrong types; cfg.xml sets
        /// ReportOnly without ScanXmlFile, so the third row misses a required parameter.
        /// </summary>
        [Theory]
        [InlineData("-ReportOnly -ScanOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml r.html", "InvalidParameterCombination")]
        [InlineData("-DeliveryController ddc1 -Machines 5 -ReportXml r.xml -ReportHtml r.html", "InvalidParameterDataType")]
        [InlineData("-ScanConfigurationFile cfg.xml", "MissingRequiredParameter")]
        [InlineData("-DeliveryController ddc1 -XenServer @{xs1='notacredential'} -ReportXml r.xml -ReportHtml r.html", "InvalidParameterDataType")]
        public void MistakesEndTheRunWithTheirErrorIdentifier(string parameters, string errorIdentifier)
        {
            string directory = CmdletHost.NewDirectory();
            File.WriteAllText(Path.Combine(directory, "cfg.xml"), "<LTSRAssistant><ReportOnly>true</ReportOnly><ReportXmlFile>r.xml</ReportXmlFile><ReportHtmlFile>r.html</ReportHtmlFile></LTSRAssistant>");

            var run = CmdletHost.Run(directory, "Invoke-LTSRAssistant " + parameters);

            // FullyQualifiedErrorId has the form "identifier,command", so the prefix with its
            // comma matches the whole identifier, not just its start.
            Assert.StartsWith(errorIdentifier + ",", Assert.Single(run.Streams.Error).FullyQualifiedErrorId);
            // No r.xml shows the run stopped before any report was written.
            Assert.False(File.Exists(Path.Combine(directory, "r.xml")));
        }

        /// <summary>
        /// A scan-only machine scan needs no report files. A missing mode, two modes, ReportOnly
        /// with ScanOnly, or ScanOnly with an upload is a combination error. The other rows each
        /// lack one parameter, such as CISCredential for an upload.
        /// </summary>
        [Theory]
        [InlineData("ScanSite DeliveryController ReportXmlFile ReportHtmlFile", null)]
        [InlineData("ScanMachine LTSRVersion ScanOnly ScanXmlFile", null)]
        [InlineData("DeliveryController ReportXmlFile ReportHtmlFile", "combination")]
        [InlineData("ScanSite ScanMachine DeliveryController LTSRVersion ReportXmlFile ReportHtmlFile", "combination")]
        [InlineData("ReportOnly ScanOnly ScanXmlFile", "combination")]
        [InlineData("ScanMachine LTSRVersion ScanOnly ScanXmlFile UploadReportToCIS CISCredential", "combination")]
        [InlineData("ScanSite ReportXmlFile ReportHtmlFile", "DeliveryController")]
        [InlineData("ScanMachine ReportXmlFile ReportHtmlFile", "LTSRVersion")]
        [InlineData("ReportOnly ReportXmlFile ReportHtmlFile", "ScanXmlFile")]
        [InlineData("ScanMachine LTSRVersion ScanOnly", "ScanXmlFile")]
        [InlineData("ScanSite DeliveryController ReportHtmlFile", "ReportXmlFile")]
        [InlineData("ScanSite DeliveryController ReportXmlFile", "ReportHtmlFile")]
        [InlineData("ScanSite DeliveryController ReportXmlFile ReportHtmlFile UploadReportToCIS", "CISCredential")]
        public void ValidateRefusesInvalidCombinationsAndMissingParameters(string parametersGiven, string refusal)
        {
            ComplianceScanParameters parameters = LTSRAssistantService.Instance.CreateComplianceScanParameters();
            foreach (string name in parametersGiven.Split(' '))
            {
                var property = typeof(ComplianceScanParameters).GetProperty(name);
                // Booleans become true, strings become "x", and any other property a PSCredential
                // for "user" with an empty password, so each row names only bool, string or
                // PSCredential properties.
                property.SetValue(parameters, property.PropertyType == typeof(bool) ? true : property.PropertyType == typeof(string) ? "x" : new PSCredential("user", new SecureString()));
            }

            // Record.Exception returns null when Validate throws nothing.
            Exception exception = Record.Exception(() => parameters.Validate());

            if (refusal == null)
            {
                Assert.Null(exception);
            }
            else if (refusal == "combination")
            {
                Assert.IsType<InvalidComplianceScanParameterCombinationException>(exception);
            }
            else
            {
                Assert.Contains(refusal, Assert.IsType<MissingComplianceScanParameterException>(exception).Message);
            }
        }
    }
}
