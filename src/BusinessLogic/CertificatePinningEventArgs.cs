namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Raised for a server certificate whose hash is not pinned; the connection goes on only when a
    /// handler sets AbortConnection to false.
    /// </summary>
    public class CertificatePinningEventArgs : EventArgs
    {
        public CertificatePinningEventArgs(Uri requestUri, X509Certificate2 certificate)
        {
            RequestUri = requestUri;
            Certificate = certificate;
            AbortConnection = true;
        }

        public Uri RequestUri { get; private set; }

        public X509Certificate2 Certificate { get; private set; }

        public bool AbortConnection { get; set; }
    }
}
