using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// Uploads through the cmdlet to the stand-in service stubs/CisStandIn on a free loopback port.
    /// </summary>
    public class UploadTests : IDisposable
    {
        private const string Upload = "$c = [pscredential]::new('{0}', (ConvertTo-SecureString 'pw' -AsPlainText -Force)); Invoke-LTSRAssistant -ReportOnly -ScanXml s.xml -ReportXml r.xml -ReportHtml r.html -UploadToCIS -CISCredential $c -SupportCase 12345 -LogToFile -LogFile x.log ";
        private static readonly string ConfigFile = Path.Combine(CmdletHost.NewDirectory(), "LTSRAssistant.config");
        private readonly string mDirectory = CmdletHost.NewDirectory();
        private readonly string mUploads = CmdletHost.NewDirectory();
        private readonly Process mStandIn;
        private readonly string mCertificateHash;
        private readonly int mPort;

        static UploadTests()
        {
            // Set before any configuration is read, so ConfigurationManager takes appSettings from
            // ConfigFile instead of the test host's own config.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", ConfigFile);
        }

        public UploadTests()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            mPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string standIn = Path.Combine(CmdletHost.RepositoryRoot, "stubs", "CisStandIn", "bin", configuration, "net10.0", "CisStandIn.dll");
            mStandIn = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { standIn, mPort.ToString(), "cisuser", mUploads }, RedirectStandardOutput = true });
            mCertificateHash = mStandIn.StandardOutput.ReadLine().Split(' ').Last();
            Assert.StartsWith("Listening", mStandIn.StandardOutput.ReadLine());
            File.WriteAllText(Path.Combine(mDirectory, "s.xml"), CmdletHost.ScanXml("7.15", CmdletHost.Machine("vda1", null, "Obrotro Virtual Delivery Agent=7.15.2000.5")));
        }

        public void Dispose()
        {
            mStandIn.Kill();
            mStandIn.Dispose();
        }

        [Fact]
        public void TheReportPackageArrivesForTheStandInsUserOnly()
        {
            // No pins, so this test relies on -SkipCertPinVerification on each run.
            Configure(string.Empty);

            CmdletHost.Run(mDirectory, string.Format(Upload, "cisuser") + "-SkipCertPinVerification");

            Assert.Contains("for support case 12345 from cisuser", mStandIn.StandardOutput.ReadLine());
            using (ZipArchive package = ZipFile.OpenRead(Assert.Single(Directory.GetFiles(mUploads))))
            {
                Assert.Equal(new[] { "r.html", "r.xml" }, package.Entries.Select(entry => entry.Name).OrderBy(name => name));
            }

            CmdletHost.Run(mDirectory, string.Format(Upload, "other") + "-SkipCertPinVerification");

            Assert.StartsWith("Refused the user 'other'", mStandIn.StandardOutput.ReadLine());
            Assert.Contains("401", File.ReadAllText(Path.Combine(mDirectory, "x.log")));
        }

        [Fact]
        public void OnlyAPinnedCertificateUploadsWithoutTheSkipSwitch()
        {
            Configure(mCertificateHash);

            CmdletHost.Run(mDirectory, string.Format(Upload, "cisuser"));

            Assert.Single(Directory.GetFiles(mUploads));

            Configure("0000;" + new string('A', 64));
            File.Delete(Assert.Single(Directory.GetFiles(mUploads)));

            CmdletHost.Run(mDirectory, string.Format(Upload, "cisuser"));

            Assert.Empty(Directory.GetFiles(mUploads));
            Assert.Contains("is not pinned: the connection is aborted", File.ReadAllText(Path.Combine(mDirectory, "x.log")));
        }

        private void Configure(string certificatePins)
        {
            File.WriteAllText(ConfigFile, $"<configuration><appSettings><add key=\"CISUploadAddress\" value=\"https://127.0.0.1:{mPort}/upload\" /><add key=\"CISCertificatePins\" value=\"{certificatePins}\" /></appSettings></configuration>");
            // Without the refresh, the cached appSettings from an earlier Configure call would
            // still be used.
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
