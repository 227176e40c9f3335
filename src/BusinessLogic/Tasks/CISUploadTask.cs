/*
 * Packs the two report files into a timestamped zip and sends it with the support case and a Basic
 * credential in one multipart POST, on a pool thread launched by Start. Another thread can poll
 * StatusMessage until AsyncResult completes. Any exception in packaging or sending becomes the
 * failed status instead of reaching the caller. IsCertificateAccepted checks the server
 * certificate during the handshake against pins read at the start of each upload.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic.Tasks
{
    using System;
    using System.Configuration;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Management.Automation;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading.Tasks;
    using Obrotro.LTSRAssistant.Messages;
    using Obrotro.LTSRAssistant.Utilities;

    /// <summary>
    /// Zips the report XML and HTML in the temp directory and posts the package to Insight Services
    /// (appSettings CISUploadAddress) over HTTPS. A server certificate whose SHA-256 hash is not in
    /// CISCertificatePins raises the pinning event, and the connection goes on only when it is not aborted.
    /// </summary>
    public class CISUploadTask
    {
        private const string DefaultUploadAddress = "https://cis.obrotro.com/upload";
        private readonly string mReportXmlFile;
        private readonly string mReportHtmlFile;
        private readonly string mTempDirectory;
        private readonly PSCredential mCredential;
        private readonly string mSupportCase;
        private readonly Action<CertificatePinningEventArgs> mRaiseCertificatePinningEvent;
        /// <summary>
        /// Written by the upload thread and read through StatusMessage on other threads; volatile
        /// makes each read see the latest status.
        /// </summary>
        private volatile string mStatusMessage = string.Empty;

        internal CISUploadTask(string reportXmlFile, string reportHtmlFile, string tempDirectory, PSCredential credential, string supportCase, Action<CertificatePinningEventArgs> raiseCertificatePinningEvent)
        {
            mReportXmlFile = reportXmlFile;
            mReportHtmlFile = reportHtmlFile;
            mTempDirectory = tempDirectory;
            mCredential = credential;
            // A null support case becomes empty, so the supportCase form field and the success
            // trace carry an empty text.
            mSupportCase = supportCase ?? string.Empty;
            mRaiseCertificatePinningEvent = raiseCertificatePinningEvent;
        }

        /// <summary>
        /// Null until Start runs. The task ends normally even when the upload fails, since Upload
        /// catches its own exceptions, so the outcome is in StatusMessage.
        /// </summary>
        public IAsyncResult AsyncResult { get; private set; }

        public string StatusMessage
        {
            get { return mStatusMessage; }
        }

        internal void Start()
        {
            AsyncResult = Task.Run(Upload);
        }

        private void Upload()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            string uploadAddress = ConfigurationManager.AppSettings["CISUploadAddress"] ?? DefaultUploadAddress;
            // Pins are separated by semicolons, with blanks trimmed and empty parts dropped, so
            // "a; b;;" gives two pins. A missing setting gives none, and then each certificate
            // goes to the pinning event.
            string[] certificatePins = (ConfigurationManager.AppSettings["CISCertificatePins"] ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            try
            {
                mStatusMessage = Message.UploadCreatingPackage;
                FileUtilities.CreateDirectory(mTempDirectory);
                string package = Path.Combine(mTempDirectory, string.Format("LTSRAssistant_{0:yyyyMMdd_HHmmss}.zip", DateTime.Now));
                // The name has one-second resolution, and ZipFile.Open in Create mode refuses an
                // existing file, so a package of the same name is removed first; File.Delete does
                // nothing when there is none.
                File.Delete(package);
                // The archive must be disposed before the package is read below, because its
                // central directory is written on disposal.
                using (ZipArchive archive = ZipFile.Open(package, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(mReportXmlFile, Path.GetFileName(mReportXmlFile));
                    archive.CreateEntryFromFile(mReportHtmlFile, Path.GetFileName(mReportHtmlFile));
                }

                mStatusMessage = Message.UploadSending;
                HttpClientHandler handler = new HttpClientHandler();
                handler.ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => IsCertificateAccepted(request.RequestUri, certificate, certificatePins);
                using (HttpClient client = new HttpClient(handler))
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, uploadAddress))
                {
                    content.Add(new ByteArrayContent(File.ReadAllBytes(package)), "file", Path.GetFileName(package));
                    content.Add(new StringContent(mSupportCase), "supportCase");
                    request.Content = content;
                    NetworkCredential credential = mCredential.GetNetworkCredential();
                    // Basic credentials are the UTF-8 bytes of "user:password" in base64; for user
                    // "a" and password "b" the header value is "Basic YTpi".
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password)));
                    using (HttpResponseMessage response = client.Send(request))
                    {
                        // A non-success status such as 401 throws here and ends in the catch below
                        // with the failed status.
                        response.EnsureSuccessStatusCode();
                    }
                }

                mStatusMessage = Message.UploadSucceeded;
                Logger.TraceMsg(methodName, "{0}: {1} for support case {2} to {3}", Message.UploadSucceeded, package, mSupportCase, uploadAddress);
            }
            catch (Exception e)
            {
                mStatusMessage = Message.UploadFailed;
                Logger.TraceMsg(methodName, "{0}: {1}", Message.UploadFailed, uploadAddress);
                Logger.TraceException(methodName, e.GetBaseException(), logExceptionOccurrence: true, logExceptionStackTrace: false);
            }
        }

        /// <summary>
        /// Called by the handler during each TLS handshake; returning true lets the request
        /// proceed.
        /// </summary>
        private bool IsCertificateAccepted(Uri requestUri, X509Certificate2 certificate, string[] certificatePins)
        {
            string hash = certificate.GetCertHashString(HashAlgorithmName.SHA256);
            // GetCertHashString yields uppercase hex, so the case-insensitive match also accepts
            // pins written in lowercase.
            if (certificatePins.Contains(hash, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }

            CertificatePinningEventArgs pinningEventArgs = new CertificatePinningEventArgs(requestUri, certificate);
            // The handler decides by setting AbortConnection on these arguments before it returns,
            // since the flag is read right after the call.
            mRaiseCertificatePinningEvent(pinningEventArgs);
            Logger.TraceMsg(MethodBase.GetCurrentMethod().Name, "The certificate {0} of {1} is not pinned: the connection {2}.", hash, requestUri, pinningEventArgs.AbortConnection ? "is aborted" : "goes on");
            return !pinningEventArgs.AbortConnection;
        }
    }
}
