/*
 * Helpers for end-to-end tests: a fresh directory per test, a PowerShell run that loads the built
 * module, builders for scan XML, and the repository root. The assembly attribute runs all test
 * classes one after another, because tests redirect the process-wide Console and Trace output and
 * share the default log file.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation;
using Obrotro.LTSRAssistant.Commands;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.LTSRAssistant.Tests
{
    /// <summary>
    /// Runs a script in a new runspace that imports the module the way users do, in a new working directory.
    /// </summary>
    internal static class CmdletHost
    {
        public static readonly string RepositoryRoot = FindRepositoryRoot();

        public static string NewDirectory()
        {
            // A GUID in "N" form (32 hex digits) gives each test its own folder.
            string directory = Path.Combine(Path.GetTempPath(), "ltsr-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            return directory;
        }

        public static (Collection<PSObject> Output, PSDataStreams Streams) Run(string directory, string script)
        {
            PowerShell powerShell = PowerShell.Create();
            string module = typeof(InvokeLTSRAssistantCommand).Assembly.Location;
            // Cmdlet errors do not make Invoke throw here; tests read them from Streams.Error.
            Collection<PSObject> output = powerShell.AddScript($"Import-Module '{module}'; Set-Location '{directory}'; {script}").Invoke();
            return (output, powerShell.Streams);
        }

        public static string ScanXml(string ltsrVersion, string machines)
        {
            // Values go in verbatim, so callers escape XML themselves, as ReportTests does with
            // &lt;.
            return $"<LTSRAssistantScan><LTSRVersion>{ltsrVersion}</LTSRVersion><Machines>{machines}</Machines></LTSRAssistantScan>";
        }

        /// <summary>
        /// A scanned machine; products are given as "name=version" pairs.
        /// </summary>
        public static string Machine(string name, string error, params string[] products)
        {
            // Each pair is split at '=': "Obrotro StoreFront=3.11.0" becomes the name "Obrotro
            // StoreFront" and the version "3.11.0".
            string productXml = string.Concat(Array.ConvertAll(products, product => $"<Product><Name>{product.Split('=')[0]}</Name><Version>{product.Split('=')[1]}</Version></Product>"));
            // A null error leaves out the Error element altogether.
            return $"<Machine><Name>{name}</Name>{(error == null ? string.Empty : $"<Error>{error}</Error>")}<Products>{productXml}</Products></Machine>";
        }

        private static string FindRepositoryRoot()
        {
            DirectoryInfo directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Climbs from the test output folder to the first ancestor holding README.md.
            while (!File.Exists(Path.Combine(directory.FullName, "README.md")))
            {
                directory = directory.Parent;
            }

            return directory.FullName;
        }
    }
}
