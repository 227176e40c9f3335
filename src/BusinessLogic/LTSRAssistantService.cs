/*
 * Holds one process-wide singleton that Initialize resets before each run. BeginScan stores the
 * parameters and starts a background thread. The thread gets scan data from a scan XML, from a
 * Delivery Controller and the listed machines, or from the local machine. It can write the scan
 * XML, then write the report XML and HTML, and finally completes the AsyncComplianceScanResult
 * with any exception before calling the callback. Progress fields are volatile so other threads
 * can poll them while the worker writes. UploadCISPackage reads the report paths stored by
 * BeginScan, so it has to follow a scan.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Reflection;
    using System.Threading;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Obrotro.LTSRAssistant.BusinessLogic.Data;
    using Obrotro.LTSRAssistant.BusinessLogic.Tasks;
    using Obrotro.LTSRAssistant.Common;
    using Obrotro.LTSRAssistant.Messages;
    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// Runs a compliance scan and its report on a worker thread and uploads the report. The singleton is
    /// set up again by Initialize for each invocation of the cmdlet.
    /// </summary>
    public sealed class LTSRAssistantService
    {
        private const string ProductPrefix = "Obrotro";
        private const string XenServerProductName = "Obrotro XenServer";
        /// <summary>
        /// Every caller shares this instance and its state.
        /// </summary>
        private static readonly LTSRAssistantService mInstance = new LTSRAssistantService();

        private ComplianceScanParameters mScanParameters;
        private string mToolVersion = string.Empty;
        private string mTempDirectory = string.Empty;
        private bool mGenerateReport;
        /// <summary>
        /// Written by the worker thread and read by polling threads; volatile makes each write
        /// visible to them without a lock.
        /// </summary>
        private volatile int mProgressValue;
        private volatile int mProgressMaximum;
        private volatile string mProgressMessage = string.Empty;

        private LTSRAssistantService()
        {
        }

        public event EventHandler<CertificatePinningEventArgs> CertificatePinningEvent;

        public static LTSRAssistantService Instance
        {
            get { return mInstance; }
        }

        public int ProgressValue
        {
            get { return mProgressValue; }
        }

        public int ProgressMinimum
        {
            get { return 0; }
        }

        public int ProgressMaximum
        {
            get { return mProgressMaximum; }
        }

        public string ProgressMessage
        {
            get { return mProgressMessage; }
        }

        public void Initialize(LoggingConfiguration loggingConfiguration, string assemblyName, string version, string fileVersion, string description, string productTitle, DateTime deploymentDate, string tempDirectory, string appDataDirectory, bool generateReport)
        {
            Logger.Initialize(loggingConfiguration, appDataDirectory);
            // Drops the state of a previous run so it does not carry over into this invocation.
            mScanParameters = null;
            mToolVersion = version;
            mTempDirectory = tempDirectory;
            mGenerateReport = generateReport;
            mProgressValue = 0;
            mProgressMaximum = 0;
            mProgressMessage = string.Empty;
            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "{0} {1} (file version {2}, deployed {3:yyyy-MM-dd}): {4}", productTitle, version, fileVersion, deploymentDate, description);
            Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Assembly={0} TempDirectory={1} AppDataDirectory={2}", assemblyName, tempDirectory, appDataDirectory);
        }

        /// <summary>
        /// Closes the log and drops the event's handlers; a second call does nothing more.
        /// </summary>
        public void Shutdown()
        {
            // Nulling the event removes every subscriber, so handlers from an earlier invocation
            // are not called by a later one.
            CertificatePinningEvent = null;
            Logger.Shutdown();
        }

        public ComplianceScanParameters CreateComplianceScanParameters()
        {
            return new ComplianceScanParameters();
        }

        /// <summary>
        /// Reads a configuration file with one element per parameter under the root, named as the
        /// ComplianceScanParameters property, and machines as &lt;Machines&gt;&lt;Machine Type="..."&gt;name&lt;/Machine&gt;&lt;/Machines&gt;.
        /// </summary>
        public ComplianceScanParameters LoadConfiguration(string path)
        {
            ComplianceScanParameters parameters = CreateComplianceScanParameters();
            // Elements are applied in document order, so a property given twice keeps the last
            // value, and repeated Machines elements add up.
            foreach (XElement element in XDocument.Load(path).Root.Elements())
            {
                if (element.Name.LocalName == "Machines")
                {
                    foreach (XElement machine in element.Elements("Machine"))
                    {
                        // Enum.Parse is case-sensitive and throws when Type is unknown or missing.
                        // Trimming the text makes indentation in the file harmless.
                        parameters.AddMachine((MachineType)Enum.Parse(typeof(MachineType), (string)machine.Attribute("Type")), machine.Value.Trim());
                    }

                    continue;
                }

                PropertyInfo property = typeof(ComplianceScanParameters).GetProperty(element.Name.LocalName);
                // Only string and bool properties can be set from the file. XenServerMachines,
                // CISCredential and unknown element names are rejected.
                if (property == null || (property.PropertyType != typeof(string) && property.PropertyType != typeof(bool)))
                {
                    throw new InvalidDataException(string.Format(Message.Exception_UnknownConfigurationElement, element.Name.LocalName));
                }

                // For bool properties, "true" or "False" in any case converts; any other text
                // throws FormatException.
                property.SetValue(parameters, Convert.ChangeType(element.Value.Trim(), property.PropertyType, CultureInfo.InvariantCulture));
            }

            // This is set last, so a MachinesFile element in the file is overwritten by the path
            // actually loaded.
            parameters.MachinesFile = path;
            return parameters;
        }

        public IAsyncResult BeginScan(ComplianceScanParameters parameters, AsyncCallback callback, object state)
        {
            // Kept so that UploadCISPackage can find the report paths after the scan.
            mScanParameters = parameters;
            AsyncComplianceScanResult asyncResult = new AsyncComplianceScanResult(state);
            // Every exception from Scan is caught inside the thread, so the caller learns of a
            // failure only through StoredException.
            Thread worker = new Thread(() =>
            {
                Exception scanException = null;
                try
                {
                    Scan(parameters);
                }
                catch (Exception e)
                {
                    scanException = e;
                    Logger.TraceException("Scan", e, logExceptionOccurrence: true, logExceptionStackTrace: false);
                }

                // Complete runs before the callback, so a callback that calls EndScan or reads
                // IsCompleted sees the finished state.
                asyncResult.Complete(scanException);
                if (callback != null)
                {
                    callback(asyncResult);
                }
            });
            // As a background thread, the worker does not keep the process alive if the host exits
            // during a scan.
            worker.IsBackground = true;
            worker.Start();
            return asyncResult;
        }

        public void EndScan(IAsyncResult asyncResult)
        {
            // This only waits for the scan to finish. A scan error is not rethrown, so callers
            // read AbnormalTermination and StoredException from the result.
            asyncResult.AsyncWaitHandle.WaitOne();
        }

        public ComplianceReport DeserializeComplianceReportXmlFile(string path)
        {
            return ReadXml<ComplianceReport>(path);
        }

        public CISUploadTask UploadCISPackage(PSCredential credential, string supportCase)
        {
            CISUploadTask task = new CISUploadTask(mScanParameters.ReportXmlFile, mScanParameters.ReportHtmlFile, mTempDirectory, credential, supportCase, OnCertificatePinning);
            task.Start();
            return task;
        }

        private void OnCertificatePinning(CertificatePinningEventArgs e)
        {
            // Copying the delegate first means a concurrent Shutdown that nulls the event cannot
            // empty it between the null check and the call.
            EventHandler<CertificatePinningEventArgs> handler = CertificatePinningEvent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void Scan(ComplianceScanParameters parameters)
        {
            ScanData scanData;
            if (parameters.ReportOnly)
            {
                // A report-only run counts as a single progress step.
                mProgressMaximum = 1;
                scanData = ReadXml<ScanData>(parameters.ScanXmlFile);
            }
            else
            {
                // ScanSite takes precedence; otherwise the local machine is scanned, which after
                // Validate means ScanMachine was set.
                scanData = parameters.ScanSite ? ScanSite(parameters) : ScanLocalMachine(parameters);
                if (!string.IsNullOrEmpty(parameters.ScanXmlFile))
                {
                    WriteXml(parameters.ScanXmlFile, scanData);
                }
            }

            // An explicit LTSRVersion overrides the version taken from the controller or read from
            // the scan XML.
            if (!string.IsNullOrEmpty(parameters.LTSRVersion))
            {
                scanData.LTSRVersion = parameters.LTSRVersion;
            }

            // ScanOnly runs stop after writing the scan data, and a report also requires
            // generateReport from Initialize.
            if (mGenerateReport && !parameters.ScanOnly)
            {
                mProgressMessage = Message.ProgressGeneratingReport;
                ComplianceReport report = ComplianceReportBuilder.CreateReport(scanData, mToolVersion);
                WriteXml(parameters.ReportXmlFile, report);
                File.WriteAllText(parameters.ReportHtmlFile, ComplianceReportBuilder.CreateHtml(report));
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "LTSR {0} compliance report written to {1} and {2}: {3}", report.LTSRVersion, parameters.ReportXmlFile, parameters.ReportHtmlFile, report.Compliant ? "compliant" : "not compliant");
            }

            // Progress is set to full even in report-only runs, where mProgressValue was never
            // advanced.
            mProgressValue = mProgressMaximum;
            mProgressMessage = Message.ProgressComplete;
        }

        /// <summary>
        /// Scans the Delivery Controller's controllers and machines, then the Machines parameter, then
        /// the XenServers, each name once. An unreachable Delivery Controller ends the scan.
        /// </summary>
        private ScanData ScanSite(ComplianceScanParameters parameters)
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                mProgressMessage = Message.ProgressListingMachines;
                Hashtable adminAddress = new Hashtable { { "AdminAddress", parameters.DeliveryController } };
                // If either call fails, Invoke throws, which ends the whole scan instead of
                // recording a single machine error.
                Collection<PSObject> controllers = Invoke(powerShell, "Get-BrokerController", adminAddress);
                Collection<PSObject> brokerMachines = Invoke(powerShell, "Get-BrokerMachine", adminAddress);

                List<KeyValuePair<MachineType, string>> machines = new List<KeyValuePair<MachineType, string>>();
                AddToScanList(machines, MachineType.ObrotroDeliveryController, controllers.Select(controller => GetPropertyValue(controller, "DNSName")));
                AddToScanList(machines, MachineType.ObrotroVDA, brokerMachines.Select(machine => GetPropertyValue(machine, "DNSName")));
                // OrderBy on a bool puts false first and keeps the original order, so XenServer
                // lists come after the other types. A name that also appears in an earlier list
                // keeps that earlier type.
                foreach (KeyValuePair<MachineType, List<string>> machineTypeToMachineList in parameters.Machines.OrderBy(pair => pair.Key == MachineType.ObrotroXenServer))
                {
                    AddToScanList(machines, machineTypeToMachineList.Key, machineTypeToMachineList.Value);
                }

                // Only the first controller's version is used: "7.6.4000.1" becomes LTSR version
                // "7.6". When there are no controllers, the version is empty.
                string controllerVersion = controllers.Select(controller => GetPropertyValue(controller, "ControllerVersion")).FirstOrDefault() ?? string.Empty;
                ScanData scanData = new ScanData { LTSRVersion = string.Join(".", controllerVersion.Split('.').Take(2)) };
                mProgressMaximum = machines.Count;
                foreach (KeyValuePair<MachineType, string> machine in machines)
                {
                    mProgressMessage = string.Format(Message.ProgressScanningMachine, machine.Value);
                    if (machine.Key == MachineType.ObrotroXenServer)
                    {
                        PSCredential credential;
                        // A XenServer with no stored credential gets a null credential.
                        parameters.XenServerMachines.TryGetValue(machine.Value, out credential);
                        scanData.Machines.Add(ScanMachine(machine.Value, () => GetXenServerProducts(powerShell, machine.Value, credential)));
                    }
                    else
                    {
                        scanData.Machines.Add(ScanMachine(machine.Value, () => GetWindowsProducts(powerShell, machine.Value, parameters.UseSSL)));
                    }

                    // The counter advances whether the machine's scan succeeded or failed, since
                    // ScanMachine catches failures of getProducts.
                    mProgressValue++;
                }

                return scanData;
            }
        }

        private ScanData ScanLocalMachine(ComplianceScanParameters parameters)
        {
            using (PowerShell powerShell = PowerShell.Create())
            {
                mProgressMaximum = 1;
                mProgressMessage = string.Format(Message.ProgressScanningMachine, Environment.MachineName);
                ScanData scanData = new ScanData { LTSRVersion = parameters.LTSRVersion };
                // Win32_Product is queried without a CIM session, so it reads the machine this
                // code runs on.
                scanData.Machines.Add(ScanMachine(Environment.MachineName, () => ToProducts(Invoke(powerShell, "Get-CimInstance", new Hashtable { { "ClassName", "Win32_Product" } }))));
                mProgressValue = 1;
                return scanData;
            }
        }

        private static void AddToScanList(List<KeyValuePair<MachineType, string>> machines, MachineType type, IEnumerable<string> machineNames)
        {
            foreach (string machineName in machineNames)
            {
                // Names are compared ignoring case against every type already listed, so the first
                // type wins for a repeated machine. Null or empty names, such as a machine without
                // a DNSName, are skipped.
                if (!string.IsNullOrEmpty(machineName) && !machines.Any(machine => string.Equals(machine.Value, machineName, StringComparison.OrdinalIgnoreCase)))
                {
                    machines.Add(new KeyValuePair<MachineType, string>(type, machineName));
                }
            }
        }

        /// <summary>
        /// A machine whose scan fails is recorded with its error so that the scan goes on.
        /// </summary>
        private static ScannedMachine ScanMachine(string machineName, Func<IEnumerable<InstalledProduct>> getProducts)
        {
            ScannedMachine machine = new ScannedMachine { Name = machineName };
            try
            {
                machine.Products.AddRange(getProducts());
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Scanned {0}: {1} product(s)", machineName, machine.Products.Count);
            }
            catch (Exception e)
            {
                // Only the message is kept in the scan data; the full exception goes to the log.
                machine.Error = e.Message;
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Scan of {0} failed", machineName);
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, e, logExceptionOccurrence: true, logExceptionStackTrace: false);
            }

            return machine;
        }

        private static IEnumerable<InstalledProduct> GetWindowsProducts(PowerShell powerShell, string computerName, bool useSSL)
        {
            Hashtable sessionParameters = new Hashtable { { "ComputerName", computerName } };
            if (useSSL)
            {
                sessionParameters.Add("SessionOption", Invoke(powerShell, "New-CimSessionOption", new Hashtable { { "UseSsl", true } }).Single());
            }

            // Single throws unless exactly one session comes back, and ScanMachine records that
            // failure as this machine's error.
            PSObject session = Invoke(powerShell, "New-CimSession", sessionParameters).Single();
            try
            {
                // ToProducts materializes the list, so the query has finished before the finally
                // block removes the session.
                return ToProducts(Invoke(powerShell, "Get-CimInstance", new Hashtable { { "ClassName", "Win32_Product" }, { "CimSession", session } }));
            }
            finally
            {
                Invoke(powerShell, "Remove-CimSession", new Hashtable { { "CimSession", session } });
            }
        }

        private static IEnumerable<InstalledProduct> GetXenServerProducts(PowerShell powerShell, string server, PSCredential credential)
        {
            Invoke(powerShell, "Connect-XenServer", new Hashtable { { "Server", server }, { "Creds", credential } });
            try
            {
                // Only the first host returned is read. Its version comes from the product_version
                // entry of the software_version map.
                PSObject xenHost = Invoke(powerShell, "Get-XenHost", new Hashtable()).First();
                IDictionary softwareVersion = (IDictionary)PSObject.AsPSObject(xenHost.Properties["software_version"].Value).BaseObject;
                return new[] { new InstalledProduct { Name = XenServerProductName, Version = Convert.ToString(softwareVersion["product_version"]) } };
            }
            finally
            {
                Invoke(powerShell, "Disconnect-XenServer", new Hashtable());
            }
        }

        /// <summary>
        /// Keeps the Win32_Product instances whose name starts with the product prefix.
        /// </summary>
        private static IEnumerable<InstalledProduct> ToProducts(IEnumerable<PSObject> products)
        {
            return products
                .Select(product => new InstalledProduct { Name = GetPropertyValue(product, "Name"), Version = GetPropertyValue(product, "Version") })
                .Where(product => product.Name != null && product.Name.StartsWith(ProductPrefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        private static string GetPropertyValue(PSObject item, string propertyName)
        {
            PSPropertyInfo property = item.Properties[propertyName];
            // A missing property gives null rather than throwing. Values are converted with the
            // invariant culture.
            return property == null ? null : Convert.ToString(property.Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs one command in the worker's runspace; its first error is thrown.
        /// </summary>
        private static Collection<PSObject> Invoke(PowerShell powerShell, string command, IDictionary parameters)
        {
            // The same PowerShell object runs every command, so the previous command and its
            // errors are cleared first. Otherwise they would run again or be reported again.
            powerShell.Commands.Clear();
            powerShell.Streams.Error.Clear();
            Collection<PSObject> output = powerShell.AddCommand(command).AddParameters(parameters).Invoke();
            if (powerShell.Streams.Error.Count > 0)
            {
                // Error records that did not stop the command are turned into an exception here,
                // so callers treat any error as failure; only the first one is thrown.
                throw powerShell.Streams.Error[0].Exception;
            }

            return output;
        }

        private static void WriteXml<T>(string path, T data)
        {
            // The target directory is created first, so paths into a new folder work; File.Create
            // replaces an existing file.
            FileUtilities.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (FileStream stream = File.Create(path))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, data);
            }
        }

        private static T ReadXml<T>(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
