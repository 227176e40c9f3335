/*
 * Runs a compliance scan, report generation, or both, as a PowerShell cmdlet that drives a shared
 * service object and polls it while writing progress records. The static parameter set picks the
 * mode, and GetDynamicParameters then adds the scan and report file-name parameters that fit the
 * mode switches already bound. BeginProcessing calls Initialize, which points the CLR current
 * directory at the PowerShell location, builds the logging settings, starts the service, merges
 * command-line values over fresh defaults or a loaded configuration file, and validates the
 * result. It then starts the scan, polls it every 250 ms, writes the deserialized report to the
 * pipeline, and can upload it. EndProcessing shuts the service down and restores the directory,
 * and the error paths do the same earlier. Missing assemblies are loaded from embedded DLL
 * resources, and certificate-pinning events are answered by a switch or a yes/no prompt.
 */
namespace Obrotro.LTSRAssistant.Commands
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Obrotro.LTSRAssistant.BusinessLogic;
    using Obrotro.LTSRAssistant.BusinessLogic.Tasks;
    using Obrotro.LTSRAssistant.Common;
    using Obrotro.LTSRAssistant.Messages;
    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// With DefaultParameterSetName set to ScanSite, a call that names no mode switch and no
    /// -ScanConfigurationFile binds the ScanSite set, where DeliveryController is the only
    /// mandatory static parameter.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "LTSRAssistant", DefaultParameterSetName = "ScanSite")]
    public class InvokeLTSRAssistantCommand : PSCmdlet, IDynamicParameters
    {
        #region Class ScanDynamicParameters

        /// <summary>
        /// Bound only when -ScanOnly is given without -ReportOnly and without
        /// -ScanConfigurationFile. Its single mandatory name is where the scan data is written,
        /// because Initialize normalizes it as an output file when ScanOnly is set.
        /// </summary>
        public class ScanDynamicParameters
        {
            public ScanDynamicParameters()
            {
                ScanXmlFile = string.Empty;
            }

            [Parameter(Mandatory = true, HelpMessage = "Specifies the scan XML data file name.")]
            [ValidateNotNullOrEmpty]
            [Alias("ScanXml")]
            public string ScanXmlFile { get; set; }
        }

        #endregion Class ScanDynamicParameters

        #region Class ReportDynamicParameters

        /// <summary>
        /// This is the default dynamic set for ScanSite and ScanMachine runs that have no -ScanOnly
        /// and no configuration file. Both report names are mandatory, so PowerShell asks for any
        /// that were not passed.
        /// </summary>
        public class ReportDynamicParameters
        {
            public ReportDynamicParameters()
            {
                ReportXmlFile = string.Empty;
                ReportHtmlFile = string.Empty;
            }

            [Parameter(Mandatory = true, HelpMessage = "Specifies the file name of the Compliance Report XML file that this tool will generate.")]
            [ValidateNotNullOrEmpty]
            [Alias("ReportXml")]
            public string ReportXmlFile { get; set; }

            [Parameter(Mandatory = true, HelpMessage = "Specifies the file name of the Compliance Report HTML file that this tool will generate.")]
            [ValidateNotNullOrEmpty]
            [Alias("ReportHtml")]
            public string ReportHtmlFile { get; set; }
        }

        #endregion Class ReportDynamicParameters

        #region Class ScanAndReportDynamicParameters

        /// <summary>
        /// Bound when -ScanConfigurationFile is given and -ReportOnly is not. Every name is
        /// optional because the loaded configuration may already hold it, and Initialize copies a
        /// name across only when it was actually bound.
        /// </summary>
        public class ScanAndReportDynamicParameters
        {
            public ScanAndReportDynamicParameters()
            {
                // Empty defaults let Initialize's IsNullOrEmpty checks tell an unbound name from a
                // given one, so an unbound name leaves the configuration file's value untouched.
                ScanXmlFile = string.Empty;
                ReportXmlFile = string.Empty;
                ReportHtmlFile = string.Empty;
            }

            [Parameter(HelpMessage = "Specifies the scan XML data file name.")]
            [ValidateNotNullOrEmpty]
            [Alias("ScanXml")]
            public string ScanXmlFile { get; set; }

            [Parameter(HelpMessage = "Specifies the file name of the Compliance Report XML file that this tool will generate.")]
            [ValidateNotNullOrEmpty]
            [Alias("ReportXml")]
            public string ReportXmlFile { get; set; }

            [Parameter(HelpMessage = "Specifies the file name of the Compliance Report HTML file that this tool will generate.")]
            [ValidateNotNullOrEmpty]
            [Alias("ReportHtml")]
            public string ReportHtmlFile { get; set; }
        }

        #endregion Class ScanAndReportDynamicParameters

        #region Class ScanAndReportDynamicParametersMandatory

        /// <summary>
        /// Bound whenever -ReportOnly is set. The scan XML is normalized as an input to read, and
        /// both report files are normalized as outputs to write.
        /// </summary>
        public class ScanAndReportDynamicParametersMandatory
        {
            public ScanAndReportDynamicParametersMandatory()
            {
                ScanXmlFile = string.Empty;
                ReportXmlFile = string.Empty;
                ReportHtmlFile = string.Empty;
            }

            [Parameter(Mandatory = true, HelpMessage = "Specifies the scan XML data file name.")]
            [ValidateNotNullOrEmpty]
            [Alias("ScanXml")]
            public string ScanXmlFile { get; set; }

            [Parameter(Mandatory = true, HelpMessage = "Specifies the file name of the Compliance Report XML file that this tool will generate.")]
            [ValidateNotNullOrEmpty]
            [Alias("ReportXml")]
            public string ReportXmlFile { get; set; }

            [Parameter(Mandatory = true, HelpMessage = "Specifies the file name of the Compliance Report HTML file that this tool will generate.")]
            [ValidateNotNullOrEmpty]
            [Alias("ReportHtml")]
            public string ReportHtmlFile { get; set; }
        }

        #endregion Class ScanAndReportDynamicParametersMandatory
        /// <summary>
        /// Holds LTSRAssistantService.Instance once Initialize has run. BeginProcessing and
        /// EndProcessing use it, and it is shut down on every failure path after it has been
        /// initialized.
        /// </summary>
        private LTSRAssistantService mService;
        /// <summary>
        /// Built either from service defaults or from the configuration file, then overwritten
        /// field by field with whatever the command line supplied.
        /// </summary>
        private ComplianceScanParameters mScanParameters;
        /// <summary>
        /// Handle of the running scan. BeginProcessing polls IsCompleted on it and then hands it to
        /// EndScan.
        /// </summary>
        private IAsyncResult mAsyncResult;
        private LoggingConfiguration mLoggingConfiguration = new LoggingConfiguration();
        private PathInfo mOriginalPowerShellFileSystemLocation;
        /// <summary>
        /// Stays null unless Initialize changed the directory, so every restore site checks it and
        /// skips the restore when nothing was changed.
        /// </summary>
        private string mOriginalCLRCurrentDirectory;

        private SwitchParameter mScanSite;
        private SwitchParameter mScanMachine;
        private SwitchParameter mReportOnly;
        private string mScanXmlFile = string.Empty;
        private string mReportXmlFile = string.Empty;
        private string mReportHtmlFile = string.Empty;
        private string mScanConfigurationFile = string.Empty;
        private SwitchParameter mScanOnly;
        private string mDeliveryController = string.Empty;
        private string mLTSRVersion = string.Empty;
        /// <summary>
        /// Each of the four dynamic-parameter objects is created once. GetDynamicParameters hands
        /// one of them to PowerShell to bind, and Initialize later finds the bound one by reference
        /// comparison.
        /// </summary>
        private ScanDynamicParameters mScanDynamicParameters = new ScanDynamicParameters();
        private ReportDynamicParameters mReportDynamicParameters = new ReportDynamicParameters();
        private ScanAndReportDynamicParameters mScanAndReportDynamicParameters = new ScanAndReportDynamicParameters();
        private ScanAndReportDynamicParametersMandatory mScanAndReportDynamicParametersMandatory = new ScanAndReportDynamicParametersMandatory();
        private SwitchParameter mUploadToCIS;
        private SwitchParameter mUseSSL;
        private SwitchParameter mSkipCertPinVerification;
        private string mSupportCase = string.Empty;
        private object mMachines;
        private object mXenServerMachines;

        private PSCredential mCISCredential;

        private SwitchParameter mLogToCDF;
        private SwitchParameter mLogToDebug;
        private SwitchParameter mLogToFile;
        private SwitchParameter mLogToConsole;
        private string mLogFile = string.Empty;
        /// <summary>
        /// Reported after EndScan returns, because the polling loop can exit before the service's
        /// last percentage was ever observed.
        /// </summary>
        private const int HundredPercent = 100;

        public InvokeLTSRAssistantCommand()
        {
            // The handler is detached before it is attached, so repeated invocations in a session
            // keep a single subscription to the same static method.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string dllName = new AssemblyName(args.Name).Name + ".dll";
            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            var resourceName = executingAssembly.GetManifestResourceNames().FirstOrDefault(rn => rn.EndsWith(dllName));
            if (resourceName == null) return null; // Not found, maybe another handler will find it
            using (var stream = executingAssembly.GetManifestResourceStream(resourceName))
            {
                var assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                // Assembly.Load(byte[]) loads the image from memory, so the resolved assembly has
                // no file location on disk.
                return Assembly.Load(assemblyData);
            }
        }

        /// <summary>
        /// ScanSite is not mandatory in its own set, so the set can be chosen without it.
        /// Initialize also turns ScanSite on when no mode switch and no configuration file were
        /// given.
        /// </summary>
        [Parameter(ParameterSetName = "ScanSite", HelpMessage = "Scans a XenApp/XenDesktop Site for compliance with the LTSR.")]
        public SwitchParameter ScanSite
        {
            get { return mScanSite; }
            set { mScanSite = value; }
        }

        [Parameter(Mandatory = true, ParameterSetName = "ScanMachine", HelpMessage = "Scans the local machine for compliance with the LTSR.")]
        public SwitchParameter ScanMachine
        {
            get { return mScanMachine; }
            set { mScanMachine = value; }
        }

        [Parameter(Mandatory = true, ParameterSetName = "ReportOnly", HelpMessage = "Reads a scan XML data file and generates the Compliance Report.")]
        public SwitchParameter ReportOnly
        {
            get { return mReportOnly; }
            set { mReportOnly = value; }
        }

        /// <summary>
        /// Mandatory in its own parameter set, so passing it selects that set. ScanSite,
        /// ScanMachine, ReportOnly, DeliveryController, LTSRVersion, Machines and XenServerMachines
        /// belong only to the other sets and cannot be combined with it, which leaves the mode and
        /// targets to the loaded file.
        /// </summary>
        [Parameter(Mandatory = true, ParameterSetName = "ScanConfigurationFile", HelpMessage = "Specifies the scan XML configuration file.")]
        [ValidateNotNullOrEmpty]
        [Alias("Config")]
        public string ScanConfigurationFile
        {
            get { return mScanConfigurationFile; }
            set { mScanConfigurationFile = value; }
        }

        /// <summary>
        /// ScanOnly belongs to every set. It steers GetDynamicParameters, decides whether the scan
        /// XML is normalized as an output, and is passed negated as the last argument of the
        /// service Initialize call.
        /// </summary>
        [Parameter(HelpMessage = "Specifies that only a compliance scan should be performed and that no report should be generated.")]
        public SwitchParameter ScanOnly
        {
            get { return mScanOnly; }
            set { mScanOnly = value; }
        }

        /// <summary>
        /// Position 0 is shared with DeliveryController, but the two never meet in one set.
        /// LTSRVersion is optional for ReportOnly, mandatory for ScanMachine, and absent from
        /// ScanSite.
        /// </summary>
        [Parameter(Position = 0, ParameterSetName = "ReportOnly", HelpMessage = "Specify the XenApp / XenDesktop LTSR Version i.e. 7.6 or 7.15.")]
        [Parameter(Position = 0, Mandatory = true, ParameterSetName = "ScanMachine", HelpMessage = "Specify the XenApp / XenDesktop LTSR Version i.e. 7.6 or 7.15.")]
        [ValidateNotNullOrEmpty]
        [Alias("Version")]
        public string LTSRVersion
        {
            get { return mLTSRVersion; }
            set { mLTSRVersion = value; }
        }

        [Parameter(Position = 0, Mandatory = true, ParameterSetName = "ScanSite", HelpMessage = "Specifies the administration address of the XenApp/XenDesktop Delivery Controller. Has the format <hostname> or <hostname>:<port>.")]
        [ValidateNotNullOrEmpty]
        [Alias("DDC")]
        public string DeliveryController
        {
            get { return mDeliveryController; }
            set { mDeliveryController = value; }
        }

        /// <summary>
        /// Typed as object so that either a Hashtable or a flat array can be bound; Initialize
        /// works out which one it got. For example, @{ TypeA = @('m1','m2') } and
        /// @('TypeA','m1','TypeB',@('m2','m3')) are both accepted when TypeA and TypeB are
        /// MachineType member names.
        /// </summary>
        [Parameter(Position = 1, ParameterSetName = "ScanSite", HelpMessage = "Specifies a System.Collections.Hashtable whose key is the MachineType and whose value is the array of machine names or an array of @{Type1, Value1, Type2, Value2, ..., TypeN, ValueN} where TypeN is a MachineType string and ValueN is either an array of machine names or a single machine name.")]
        public object Machines
        {
            get { return mMachines; }
            set { mMachines = value; }
        }

        /// <summary>
        /// Must be a Hashtable that maps each machine name to a PSCredential. Initialize ends the
        /// command with a terminating error for any other shape or for any value that is not a
        /// credential.
        /// </summary>
        [Parameter(Position = 2, ParameterSetName = "ScanSite", HelpMessage = "Specifies a System.Collections.Hashtable whose key is the XenServer machine name and whose value is the XenServer credential where key is a string and value is a PSCredential.")]
        [Alias("XenServer")]
        public object XenServerMachines
        {
            get { return mXenServerMachines; }
            set { mXenServerMachines = value; }
        }

        [Parameter(HelpMessage = "Enables logging to the Obrotro Diagnostic Facility.")]
        [Alias("CDF")]
        public SwitchParameter LogToCDF
        {
            get { return mLogToCDF; }
            set { mLogToCDF = value; }
        }

        [Parameter(HelpMessage = "Enables logging to the debugger.")]
        public SwitchParameter LogToDebug
        {
            get { return mLogToDebug; }
            set { mLogToDebug = value; }
        }

        [Parameter(HelpMessage = "Enables logging to a text file.")]
        public SwitchParameter LogToFile
        {
            get { return mLogToFile; }
            set { mLogToFile = value; }
        }

        [Parameter(HelpMessage = "Enables logging to the console.")]
        public SwitchParameter LogToConsole
        {
            get { return mLogToConsole; }
            set { mLogToConsole = value; }
        }

        [Parameter(HelpMessage = "Specifies the file name of the log file that this tool will write to.")]
        [ValidateNotNullOrEmpty]
        [Alias("Log")]
        public string LogFile
        {
            get { return mLogFile; }
            set { mLogFile = value; }
        }

        [Parameter(HelpMessage = "Enables the uploading of the Compliance Report to Obrotro Insight Services web site using HTTPS.")]
        public SwitchParameter UploadToCIS
        {
            get { return mUploadToCIS; }
            set { mUploadToCIS = value; }
        }

        /// <summary>
        /// ValidateNotNull rejects an explicit $null. When the parameter is not bound the field
        /// stays null, and Initialize then keeps the credential already held in the scan
        /// parameters.
        /// </summary>
        [Parameter(HelpMessage = "Specifies the credential for Obrotro Insight Services.")]
        [ValidateNotNull]
        public PSCredential CISCredential
        {
            get { return mCISCredential; }
            set { mCISCredential = value; }
        }

        [Parameter(HelpMessage = "Specifies the Obrotro Support Case Number.")]
        public string SupportCase
        {
            get { return mSupportCase; }
            set { mSupportCase = value; }
        }

        [Parameter(HelpMessage = "Enables the use of HTTPS with WinRM.")]
        public SwitchParameter UseSSL
        {
            get { return mUseSSL; }
            set { mUseSSL = value; }
        }

        /// <summary>
        /// Checked first in ProcessCertificatePinningEvent. When it is present, the prompt never
        /// appears and the connection goes ahead.
        /// </summary>
        [Parameter(HelpMessage = "Skip to verify of remote server certificate pin")]
        public SwitchParameter SkipCertPinVerification
        {
            get { return mSkipCertPinVerification; }
            set { mSkipCertPinVerification = value; }
        }

        /// <summary>
        /// PowerShell calls this while binding, once the static parameters are set, so the fields
        /// already hold the bound switches. The checks run in order of precedence: ReportOnly
        /// first, then a configuration file, then ScanOnly. For example, -ScanMachine -ScanOnly
        /// returns the scan-only set, while -ReportOnly -ScanOnly returns the mandatory combined
        /// set. Initialize calls the method again and, because the fields have not changed, gets
        /// back the same object that PowerShell filled.
        /// </summary>
        public object GetDynamicParameters()
        {
            if (mReportOnly)
            {
                return mScanAndReportDynamicParametersMandatory;
            }
            else if (!string.IsNullOrEmpty(mScanConfigurationFile))
            {
                return mScanAndReportDynamicParameters;
            }
            else if (mScanOnly)
            {
                return mScanDynamicParameters;
            }
            else // Default (includes ScanSite and ScanMachine)
            {
                return mReportDynamicParameters;
            }
        }

        /// <summary>
        /// Traces the merged values after the configuration file and the command line have been
        /// combined, not the raw arguments. The ScanConfigurationFile label is paired with the
        /// MachinesFile property.
        /// </summary>
        private void DumpParameters()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;

            Logger.TraceVerbose(methodName, "LogToCDF={0}", mLoggingConfiguration.LogToCDF);
            Logger.TraceVerbose(methodName, "LogToConsole={0}", mLoggingConfiguration.LogToConsole);
            Logger.TraceVerbose(methodName, "LogToDebug={0}", mLoggingConfiguration.LogToDebug);
            Logger.TraceVerbose(methodName, "LogToFile={0}", mLoggingConfiguration.LogToFile);
            Logger.TraceVerbose(methodName, "LogFile={0}", mLoggingConfiguration.LogFile);

            Logger.TraceVerbose(methodName, "ScanSite={0}", mScanParameters.ScanSite);
            Logger.TraceVerbose(methodName, "DeliveryController={0}", mScanParameters.DeliveryController);
            Logger.TraceVerbose(methodName, "LTSRVersion={0}", mScanParameters.LTSRVersion);
            Logger.TraceVerbose(methodName, "ScanMachine={0}", mScanParameters.ScanMachine);
            Logger.TraceVerbose(methodName, "ReportOnly={0}", mScanParameters.ReportOnly);
            Logger.TraceVerbose(methodName, "ScanOnly={0}", mScanParameters.ScanOnly);
            Logger.TraceVerbose(methodName, "ScanConfigurationFile={0}", mScanParameters.MachinesFile);
            Logger.TraceVerbose(methodName, "UploadReportToCIS={0}", mScanParameters.UploadReportToCIS);
            Logger.TraceVerbose(methodName, "SupportCase={0}", mScanParameters.SupportCase);
            Logger.TraceVerbose(methodName, "ScanXmlFile={0}", mScanParameters.ScanXmlFile);
            Logger.TraceVerbose(methodName, "ReportXmlFile={0}", mScanParameters.ReportXmlFile);
            Logger.TraceVerbose(methodName, "ReportHtmlFile={0}", mScanParameters.ReportHtmlFile);
            Logger.TraceVerbose(methodName, "UseSSL={0}", mScanParameters.UseSSL);
            // The XenServer list is counted with LINQ Count(), while the machine total comes from
            // GetMachineCount.
            Logger.TraceVerbose(methodName, "XenServerCount={0}", mScanParameters.XenServerMachines.Count());
            Logger.TraceVerbose(methodName, "MachineCount={0}", mScanParameters.GetMachineCount());
            // Machines is read as pairs of a machine type and its name list, and one trace line is
            // written for each machine name under its type.
            foreach (var machineTypeToMachineList in mScanParameters.Machines)
            {
                foreach (var machine in machineTypeToMachineList.Value)
                {
                    Logger.TraceVerbose(methodName, "Machine Type={0} Name={1}", machineTypeToMachineList.Key, machine);
                }
            }
        }

        /// <summary>
        /// The order of steps matters here. The directory switch comes first so that relative names
        /// resolve against the PowerShell location, logging is configured before the service is
        /// initialized with it, the service must exist before a configuration can be loaded, and
        /// Validate runs only after every override has been applied.
        /// </summary>
        private void Initialize()
        {
            // The CLR current directory is switched to PowerShell's current location so relative
            // file names in the parameters resolve against the location the user sees;
            // EndProcessing, or a terminating error, restores it.
            mOriginalPowerShellFileSystemLocation = SessionState.Path.CurrentFileSystemLocation;
            // When no file-system location or path is available, the directory is left as it is
            // and mOriginalCLRCurrentDirectory stays null, so no later restore happens.
            if (mOriginalPowerShellFileSystemLocation != null && mOriginalPowerShellFileSystemLocation.Path != null)
            {
                mOriginalCLRCurrentDirectory = Environment.CurrentDirectory;
                Environment.CurrentDirectory = mOriginalPowerShellFileSystemLocation.Path;
            }

            try
            {
                // Get the module information so that we can construct the path to the associated LTSRAssistant.exe.config file
                FileInfo moduleFileInfo = new FileInfo(typeof(InvokeLTSRAssistantCommand).Assembly.Location);
                try
                {
                    string executablePath = Path.Combine(moduleFileInfo.DirectoryName, "LTSRAssistant.exe");
                    if (File.Exists(executablePath))
                    {
                        // Setting APP_CONFIG_FILE points the AppDomain's configuration file at
                        // LTSRAssistant.exe.config beside the module. This happens only when the
                        // executable exists; otherwise, or when an exception is thrown, the
                        // default file stays in place.
                        AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", executablePath + ".config");
                    }
                }
                catch
                {
                    // Keep the default configuration file
                }

                // Normalize the logging parameters before we initialize logging so we can properly log
                // Set to defaults if not specified
                if (!mLogToCDF.IsPresent && !mLogToConsole.IsPresent && !mLogToDebug.IsPresent && !mLogToFile.IsPresent)
                {
                    mLoggingConfiguration.LogToCDF = true;
                    mLoggingConfiguration.LogToConsole = true;
                }

                // Set logging parameters if they are present
                if (mLogToCDF.IsPresent)
                {
                    mLoggingConfiguration.LogToCDF = mLogToCDF;
                }

                if (mLogToConsole.IsPresent)
                {
                    mLoggingConfiguration.LogToConsole = mLogToConsole;
                }

                if (mLogToDebug.IsPresent)
                {
                    mLoggingConfiguration.LogToDebug = mLogToDebug;
                }

                if (mLogToFile.IsPresent)
                {
                    mLoggingConfiguration.LogToFile = mLogToFile;
                }

                // Set the log file (with normalization of the path)
                if (!string.IsNullOrEmpty(mLogFile))
                {
                    // The log file name is made absolute against the directory switched to above,
                    // so a bare name such as "run.log" lands in the PowerShell location.
                    mLoggingConfiguration.LogFile = NormalizeInputFilename(mLogFile);
                }
            }
            catch (MissingLoggingParameterException e)
            {
                this.ThrowTerminatingError(e, ErrorIdentifier.MissingRequiredParameter, ErrorCategory.InvalidArgument, this);
                return;
            }
            catch (Exception e)
            {
                this.ThrowTerminatingError(e, ErrorIdentifier.GenericParameterError, ErrorCategory.InvalidArgument, this);
                return;
            }

            // Get the service singleton instance
            mService = LTSRAssistantService.Instance;
            Assembly moduleAssembly = typeof(InvokeLTSRAssistantCommand).Assembly;
            // The handler is subscribed before the service is initialized, so any pinning check
            // raised during the run reaches this instance's switch-or-prompt logic.
            mService.CertificatePinningEvent += ProcessCertificatePinningEvent;
            // The last argument is true unless -ScanOnly was passed.
            mService.Initialize(mLoggingConfiguration,
               Common.StaticMethods.GetAssemblyName(moduleAssembly),
               Common.StaticMethods.GetAssemblyVersion(moduleAssembly),
               Common.StaticMethods.GetAssemblyFileVersion(moduleAssembly, ".DLL"),
               Common.StaticMethods.Description,
               Common.StaticMethods.GetProductTitle(moduleAssembly),
               Common.StaticMethods.GetDeploymentDate(moduleAssembly),
               Common.StaticMethods.AppTempDirectory,
               Common.StaticMethods.AppDataDirectory,
               !mScanOnly);

            // Set on every failure path so that the finally block shuts down the service that was
            // already initialized. A successful pass leaves the service running for
            // BeginProcessing.
            bool forceServiceShutdown = false;
            try
            {
                // Load flat file settings
                if (string.IsNullOrEmpty(mScanConfigurationFile))
                {
                    // There is no scan configuration file specified, create a new default configuration
                    mScanParameters = mService.CreateComplianceScanParameters();
                    mScanParameters.ScanSite = false;
                }
                else
                {
                    // A scan configuration file is specified, load that configuration
                    // Normalize the file name
                    mScanParameters = mService.LoadConfiguration(NormalizeInputFilename(mScanConfigurationFile));
                }

                // Set the default scan mode
                if (!mScanSite.IsPresent && !mScanMachine.IsPresent && !mReportOnly.IsPresent && string.IsNullOrEmpty(mScanConfigurationFile))
                {
                    // None of the -ScanSite, -ScanMachine, or -ReportOnly were specified, and -ScanConfig was not specified
                    mScanParameters.ScanSite = true;
                }

                // Override the file, if and only if, on the command line

                if (mScanSite.IsPresent)
                {
                    // The implicit SwitchParameter-to-bool conversion stores the switch's value.
                    mScanParameters.ScanSite = mScanSite;
                }

                if (mScanMachine.IsPresent)
                {
                    mScanParameters.ScanMachine = mScanMachine;
                }

                if (mReportOnly.IsPresent)
                {
                    mScanParameters.ReportOnly = mReportOnly;
                }

                if (mScanOnly.IsPresent)
                {
                    mScanParameters.ScanOnly = mScanOnly;
                }

                if (mUploadToCIS.IsPresent)
                {
                    mScanParameters.UploadReportToCIS = mUploadToCIS;
                }

                if (mUseSSL.IsPresent)
                {
                    mScanParameters.UseSSL = mUseSSL;
                }

                if (mCISCredential != null)
                {
                    mScanParameters.CISCredential = mCISCredential;
                }

                if (!string.IsNullOrEmpty(mSupportCase))
                {
                    mScanParameters.SupportCase = mSupportCase;
                }

                if (!string.IsNullOrEmpty(mDeliveryController))
                {
                    mScanParameters.DeliveryController = mDeliveryController;
                }

                if (!string.IsNullOrEmpty(mLTSRVersion))
                {
                    mScanParameters.LTSRVersion = mLTSRVersion;
                }
                // The reference test finds which dynamic object PowerShell actually bound. Names
                // that were not bound keep their empty defaults and are skipped below.
                var dynamicParameterSet = GetDynamicParameters();
                if (dynamicParameterSet == mScanAndReportDynamicParameters)
                {
                    mScanXmlFile = mScanAndReportDynamicParameters.ScanXmlFile;
                    mReportXmlFile = mScanAndReportDynamicParameters.ReportXmlFile;
                    mReportHtmlFile = mScanAndReportDynamicParameters.ReportHtmlFile;
                }
                else if (dynamicParameterSet == mScanAndReportDynamicParametersMandatory)
                {
                    mScanXmlFile = mScanAndReportDynamicParametersMandatory.ScanXmlFile;
                    mReportXmlFile = mScanAndReportDynamicParametersMandatory.ReportXmlFile;
                    mReportHtmlFile = mScanAndReportDynamicParametersMandatory.ReportHtmlFile;
                }
                else if (dynamicParameterSet == mScanDynamicParameters)
                {
                    mScanXmlFile = mScanDynamicParameters.ScanXmlFile;
                }
                else if (dynamicParameterSet == mReportDynamicParameters)
                {
                    mReportXmlFile = mReportDynamicParameters.ReportXmlFile;
                    mReportHtmlFile = mReportDynamicParameters.ReportHtmlFile;
                }

                // The scan XML is an output under ScanOnly and an input under ReportOnly. In any
                // other mode, for example a configuration file run without -ScanOnly, a given name
                // is not copied, and the value from the file stays.
                if (!string.IsNullOrEmpty(mScanXmlFile))
                {
                    if (mScanOnly)
                    {
                        mScanParameters.ScanXmlFile = NormalizeOutputFilename(mScanXmlFile);
                    }
                    else if (mReportOnly)
                    {
                        mScanParameters.ScanXmlFile = NormalizeInputFilename(mScanXmlFile);
                    }
                }

                // NormalizeOutputFilename also creates the parent directory, so the report folders
                // exist before the service writes to them. If it fails, an empty name is stored.
                if (!string.IsNullOrEmpty(mReportHtmlFile))
                {
                    mScanParameters.ReportHtmlFile = NormalizeOutputFilename(mReportHtmlFile);
                }

                if (!string.IsNullOrEmpty(mReportXmlFile))
                {
                    mScanParameters.ReportXmlFile = NormalizeOutputFilename(mReportXmlFile);
                }

                if (mMachines != null)
                {
                    // Machines given on the command line replace the whole list from the
                    // configuration file rather than adding to it.
                    mScanParameters.Machines.Clear();
                    if (mMachines is System.Collections.Hashtable)
                    {
                        foreach (DictionaryEntry entry in (Hashtable)mMachines)
                        {
                            // Enum.Parse here is case-sensitive. An unknown type name throws an
                            // ArgumentException, which the generic catch reports as
                            // GenericParameterError.
                            MachineType machineType = (MachineType)Enum.Parse(typeof(MachineType), entry.Key.ToString());
                            AddMachinesToScanParameters(machineType, entry.Value);
                        }
                    }
                    else if (mMachines is IList<object>)
                    {
                        IList<object> arrayList = (IList<object>)mMachines;
                        for (int i = 0; i <= arrayList.Count - 2; i = i + 2)
                        {
                            MachineType machineType = (MachineType)Enum.Parse(typeof(MachineType), arrayList[i].ToString());
                            AddMachinesToScanParameters(machineType, arrayList[i + 1]);
                        }
                    }
                    else
                    {
                        // Any other shape, such as a single string, ends the command with
                        // InvalidParameterDataType.
                        forceServiceShutdown = true;
                        this.ThrowTerminatingError(new ArgumentException(Message.BadCmdletParameter_Machines), ErrorIdentifier.InvalidParameterDataType, ErrorCategory.InvalidArgument, this);
                        return;
                    }
                }

                if (mXenServerMachines != null)
                {
                    // XenServer entries are not cleared first. They are added on top of what the
                    // configuration already holds, and each one is also registered as a machine.
                    if (mXenServerMachines is System.Collections.Hashtable)
                    {
                        foreach (DictionaryEntry entry in (Hashtable)mXenServerMachines)
                        {
                            // The credential is taken whether PowerShell wrapped it in a PSObject
                            // or not; any other value is refused below.
                            PSCredential xenServerCredential = PSObject.AsPSObject(entry.Value).BaseObject as PSCredential;
                            if (xenServerCredential == null)
                            {
                                forceServiceShutdown = true;
                                this.ThrowTerminatingError(new ArgumentException(Message.BadCmdletParameter_XenServer), ErrorIdentifier.InvalidParameterDataType, ErrorCategory.InvalidArgument, this);
                                return;
                            }
                            else
                            {
                                AddOrUpdateXenServerMachinesToScanParameters(entry.Key.ToString(), xenServerCredential);
                            }
                        }
                    }
                    else
                    {
                        forceServiceShutdown = true;
                        this.ThrowTerminatingError(new ArgumentException(Message.BadCmdletParameter_XenServer), ErrorIdentifier.InvalidParameterDataType, ErrorCategory.InvalidArgument, this);
                        return;
                    }
                }

                DumpParameters();

                // Checks that the combination of ScanSite, ScanMachine and ReportOnly parameters that were specified are valid
                mScanParameters.Validate();
            }
            catch (InvalidCastException e)
            {
                forceServiceShutdown = true;
                this.ThrowTerminatingError(e, ErrorIdentifier.InvalidParameterDataType, ErrorCategory.InvalidArgument, this);
                return;
            }
            catch (MissingComplianceScanParameterException e)
            {
                forceServiceShutdown = true;
                this.ThrowTerminatingError(e, ErrorIdentifier.MissingRequiredParameter, ErrorCategory.InvalidArgument, this);
                return;
            }
            catch (InvalidComplianceScanParameterCombinationException e)
            {
                forceServiceShutdown = true;
                this.ThrowTerminatingError(e, ErrorIdentifier.InvalidParameterCombination, ErrorCategory.InvalidArgument, this);
                return;
            }
            catch (Exception e)
            {
                forceServiceShutdown = true;
                this.ThrowTerminatingError(e, ErrorIdentifier.GenericParameterError, ErrorCategory.InvalidArgument, this);
                return;
            }
            finally
            {
                // This runs after any of the error paths above, so the service started earlier in
                // this method is shut down before the command ends.
                if (forceServiceShutdown)
                {
                    mService.Shutdown();
                }
            }
        }

        /// <summary>
        /// A typed string[] is used as it is. A PowerShell @() array, which is object[], has each
        /// element turned into a string with ToString. Anything else is treated as a single name,
        /// so 'm1' adds one machine and @('m1','m2') adds two.
        /// </summary>
        private void AddMachinesToScanParameters(MachineType type, object machineNameListOrSingleValue)
        {
            IList<string> stringArrayList = machineNameListOrSingleValue as IList<string>;
            IList<object> objectArrayList = machineNameListOrSingleValue as IList<object>;

            if (stringArrayList != null)
            {
                mScanParameters.AddMachines(type, stringArrayList.TransformCollection(element => element));
            }
            else if (objectArrayList != null)
            {
                mScanParameters.AddMachines(type, objectArrayList.TransformCollection(element => element.ToString()));
            }
            else
            {
                mScanParameters.AddMachine(type, machineNameListOrSingleValue.ToString());
            }
        }

        /// <summary>
        /// The name goes into the machine list under the XenServer machine type, and the name and
        /// credential pair goes into the separate credential list that DumpParameters counts.
        /// </summary>
        private void AddOrUpdateXenServerMachinesToScanParameters(string machineName, PSCredential credential)
        {
            mScanParameters.AddMachine(MachineType.ObrotroXenServer, machineName);
            mScanParameters.AddXenServerMachine(new KeyValuePair<string, PSCredential>(machineName, credential));
        }

        /// <summary>
        /// FileInfo.FullName resolves a relative name against Environment.CurrentDirectory, which
        /// Initialize set to the PowerShell location. For example, "scan.xml" in C:\work becomes
        /// C:\work\scan.xml. The file is not required to exist. If the path cannot be parsed, for
        /// example because it has illegal characters, the original string is returned unchanged.
        /// </summary>
        private static string NormalizeInputFilename(string path)
        {
            try
            {
                return new FileInfo(path).FullName;
            }
            catch (Exception e)
            {
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Ignoring exception for path {0} : {1}", path, e.Message);
                return path;
            }
        }

        /// <summary>
        /// Returns an absolute path and creates its parent directory as a side effect. For example,
        /// "out\report.html" in C:\work resolves the directory to C:\work\out, creates it, and
        /// returns C:\work\out\report.html. A rooted path is returned as given once its directory
        /// exists. On any exception the result is an empty string.
        /// </summary>
        private static string NormalizeOutputFilename(string path)
        {
            string normalizedPath = string.Empty;

            try
            {
                string directory = System.IO.Path.GetDirectoryName(path);
                DirectoryInfo directoryInfo = null;

                if (string.IsNullOrWhiteSpace(directory))
                {
                    // Path is an empty string or all whitespace and therefore will be
                    // interpreted as a relative file path. Pass empty string to DirectoryInfo,
                    // so the directory will be normalized to the current working directory.
                    directoryInfo = new DirectoryInfo(path);
                    // For a bare name such as "report.html", GetDirectoryName returns an empty
                    // string. DirectoryInfo on the whole name then yields its full path, for
                    // example C:\work\report.html, and no directory is created.
                    normalizedPath = directoryInfo.FullName;
                }
                else
                {
                    directoryInfo = new DirectoryInfo(directory);
                    FileUtilities.CreateDirectory(directoryInfo.FullName);

                    if (!System.IO.Path.IsPathRooted(path))
                    {
                        string fileName = System.IO.Path.GetFileName(path);
                        normalizedPath = System.IO.Path.Combine(directoryInfo.FullName, fileName);
                    }
                    else
                    {
                        normalizedPath = path;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "Ignoring exception for path {0} : {1}", path, e.Message);
            }

            return normalizedPath;
        }

        /// <summary>
        /// Runs Read-Host in a separate PowerShell instance. It returns true with the answer only
        /// when exactly one string comes back, and otherwise returns false with a null result,
        /// including when an exception is thrown.
        /// </summary>
        private static bool TryReadHost(string prompt, out string result)
        {
            // We are using Read-Host cmdlet because the standard .NET console methods
            // Console.Read and Console.ReadLine will hang with no queued input

            try
            {
                result = null;
                using (var psInstance = PowerShell.Create())
                {
                    psInstance.AddCommand("Read-Host").AddParameter("Prompt", prompt);
                    var output = psInstance.Invoke<string>();
                    if (output.Count == 1)
                    {
                        result = output[0];
                        return true;
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                result = null;
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Ignoring exception");
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, e, logExceptionOccurrence: true, logExceptionStackTrace: false);
                return false;
            }
        }

        /// <summary>
        /// Keeps asking until the answer matches yes or no. The match ignores case and allows
        /// surrounding whitespace, so " YES " gives true. An empty answer or an answer like "maybe"
        /// asks again. The method returns false only when Read-Host gives back other than one value
        /// or throws, and the caller treats that as having no answer.
        /// </summary>
        private static bool TryReadHostYesOrNo(string prompt, out bool response)
        {
            response = false;
            Regex yesRegex = new Regex(@"^\s*(y|yes)\s*$", RegexOptions.IgnoreCase);
            Regex noRegex = new Regex(@"^\s*(n|no)\s*$", RegexOptions.IgnoreCase);

            try
            {
                using (var psInstance = PowerShell.Create())
                {
                    while (true)
                    {
                        // Each pass clears the previous Read-Host before adding it again.
                        psInstance.Commands.Clear();
                        psInstance.AddCommand("Read-Host").AddParameter("Prompt", prompt);
                        var output = psInstance.Invoke<string>();
                        if (output.Count != 1)
                        {
                            return false;
                        }

                        string result = output[0];
                        if (!string.IsNullOrEmpty(result))
                        {
                            if (yesRegex.IsMatch(result))
                            {
                                response = true;
                                return true;
                            }
                            if (noRegex.IsMatch(result))
                            {
                                break;
                            }
                        }
                    }

                    response = false;
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Ignoring exception");
                Logger.TraceException(MethodBase.GetCurrentMethod().Name, e, logExceptionOccurrence: true, logExceptionStackTrace: false);
                return false;
            }
        }

        // Event handler for raising the event for certificate pinning failure
        private void ProcessCertificatePinningEvent(object sender, CertificatePinningEventArgs e)
        {
            // Build the message
            string input = string.Format(Message.CmdletCertificatePinningPrompt, e.RequestUri, Environment.NewLine, e.Certificate, Environment.NewLine);
            bool continueConnection = false;

            // If user chooses to skip the certificate pinning verification with -SkipCertPinVerification switch, continue anyway.
            if (mSkipCertPinVerification.IsPresent)
            {
                Logger.TraceVerbose(MethodBase.GetCurrentMethod().Name, "Skip certificate pin verification.");
                e.AbortConnection = false;
                return;
            }

            // Prompt the user to see if they will abort the upload to CIS web site
            if (TryReadHostYesOrNo(input, out continueConnection))
            {
                // A "yes" answer means continue, so AbortConnection is the negation of the reply.
                e.AbortConnection = !continueConnection;
                return;
            }

            // If we failed to get the user response, then play it safe and abort the operation
            e.AbortConnection = true;
        }

        /// <summary>
        /// The entire operation runs once here. Because Initialize may end the command with a
        /// terminating error, nothing after it runs unless initialization succeeded.
        /// </summary>
        protected override void BeginProcessing()
        {
            base.BeginProcessing();
            Initialize();
            // No callback or state is passed, so completion is found only by polling IsCompleted
            // below.
            mAsyncResult = mService.BeginScan(mScanParameters, null, null);
            int activityId = (int)ActivityIdentifier.ComplianceScan;
            string activity = Message.CmdletComplianceScanActivityMessage;
            string complianceScanStatusDescription;
            ProgressRecord progressRecord;
            int? lastProgressValue = null;

            while (!mAsyncResult.IsCompleted)
            {
                int progressValue = mService.ProgressValue;
                int progressMinimum = mService.ProgressMinimum;
                int progressMaximum = mService.ProgressMaximum;
                // The value is shifted by the minimum and converted to a percentage of the range.
                // For example, a minimum of 10, a maximum of 60 and a value of 35 give 25 out of a
                // range of 50, which is 50 percent. A range of 0 skips the update instead of
                // dividing by zero.
                int adjustedProgressValue = Math.Min(Math.Max(progressValue - progressMinimum, 0), progressMaximum);
                int adjustedProgressRange = Math.Max(progressMaximum - progressMinimum, 0);
                if (adjustedProgressRange != 0)
                {
                    int progressPercentage = Convert.ToInt32(adjustedProgressValue * 100.0 / adjustedProgressRange);
                    // A record is written only when the percentage rises, so repeated or falling
                    // readings do not produce duplicate or backward progress updates.
                    if (!lastProgressValue.HasValue || lastProgressValue.Value < progressPercentage)
                    {
                        complianceScanStatusDescription = string.Format(Message.CmdletComplianceScanProgressMessage, progressPercentage, mService.ProgressMessage);
                        progressRecord = new ProgressRecord(activityId, activity, complianceScanStatusDescription);
                        WriteProgress(progressRecord);
                        lastProgressValue = progressPercentage;
                    }
                }

                Thread.Sleep(250);
            }

            // EndScan is called only after the loop has seen IsCompleted, and a final record then
            // reports the scan at 100 percent.
            mService.EndScan(mAsyncResult);
            complianceScanStatusDescription = string.Format(Message.CmdletComplianceScanProgressMessage, HundredPercent, mService.ProgressMessage);
            progressRecord = new ProgressRecord(activityId, activity, complianceScanStatusDescription);
            WriteProgress(progressRecord);

            // If the service returns some other IAsyncResult type, the as-cast gives null and the
            // abnormal-termination check is skipped.
            AsyncComplianceScanResult asyncScanResult = mAsyncResult as AsyncComplianceScanResult;
            // On abnormal termination the service is shut down and the CLR current directory is
            // restored here because throwing skips the rest of BeginProcessing and EndProcessing;
            // the stored exception is rethrown when present so the caller sees the original cause.
            if (asyncScanResult != null && asyncScanResult.AbnormalTermination)
            {
                mService.Shutdown();
                if (mOriginalCLRCurrentDirectory != null) Environment.CurrentDirectory = mOriginalCLRCurrentDirectory;
                if (asyncScanResult.StoredException != null)
                {
                    throw asyncScanResult.StoredException;
                }
                else
                {
                    throw new Exception(Message.Exception_ComplianceScanAbnormalTermination);
                }
            }

            // No need to perform task since there is no report to upload
            if (!mScanParameters.ScanOnly)
            {
                // The scan parameters hold the report name from the command line or the
                // configuration file.
                FileInfo reportXmlFile = new FileInfo(mScanParameters.ReportXmlFile);
                // The report object is written to the pipeline only when the report XML file
                // exists after the scan.
                if (reportXmlFile.Exists)
                {
                    // Write the deserialized Compliance report out to the pipeline
                    WriteObject(mService.DeserializeComplianceReportXmlFile(reportXmlFile.FullName));
                }

                // The upload is controlled by the -UploadToCIS switch itself, and it passes the
                // command-line credential and support case rather than the merged values in
                // mScanParameters.
                if (mUploadToCIS)
                {
                    CISUploadTask task = mService.UploadCISPackage(mCISCredential, mSupportCase);
                    IAsyncResult asyncResult = task.AsyncResult;
                    // A null AsyncResult means there is nothing to wait on, so no upload progress
                    // is shown.
                    if (asyncResult != null)
                    {
                        // A distinct activity id keeps the upload progress bar separate from the
                        // scan bar.
                        activityId = (int)ActivityIdentifier.CISUpload;
                        activity = Message.CmdletUploadActivityMessage;

                        while (!asyncResult.IsCompleted)
                        {
                            // Progress is written only while the task has a non-empty status
                            // message, and the same message can be written again on every 250 ms
                            // pass.
                            if (!string.IsNullOrEmpty(task.StatusMessage))
                            {
                                progressRecord = new ProgressRecord(activityId, activity, task.StatusMessage);
                                WriteProgress(progressRecord);
                            }

                            Thread.Sleep(250);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This runs only after BeginProcessing finished without a terminating error. Clearing the
        /// saved directory after restoring it makes any later restore a no-op.
        /// </summary>
        protected override void EndProcessing()
        {
            base.EndProcessing();
            mService.Shutdown();

            // Restore the CLR current working directory
            if (mOriginalCLRCurrentDirectory != null)
            {
                Environment.CurrentDirectory = mOriginalCLRCurrentDirectory;
                mOriginalCLRCurrentDirectory = null;
            }
        }

        /// <summary>
        /// The ErrorIdentifier member name becomes the error id string. For example,
        /// ErrorIdentifier.InvalidParameterDataType becomes "InvalidParameterDataType", and the
        /// error is then raised through the base cmdlet, which does not return.
        /// </summary>
        private void ThrowTerminatingError(Exception e, ErrorIdentifier errorId, ErrorCategory category, object targetOfError)
        {
            ErrorRecord errorRecord = new ErrorRecord(e, errorId.ToString(), category, targetOfError);
            // EndProcessing is skipped after a terminating error, so the CLR current directory is
            // restored here.
            if (mOriginalCLRCurrentDirectory != null) Environment.CurrentDirectory = mOriginalCLRCurrentDirectory;
            base.ThrowTerminatingError(errorRecord);
        }
    }
}
