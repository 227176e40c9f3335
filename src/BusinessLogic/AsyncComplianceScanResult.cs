namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;
    using System.Threading;

    /// <summary>
    /// The state of a scan running on its worker thread; AbnormalTermination is set when the scan
    /// ended with an error, kept in StoredException.
    /// </summary>
    public class AsyncComplianceScanResult : IAsyncResult
    {
        private readonly ManualResetEvent mCompleted = new ManualResetEvent(false);
        private volatile bool mIsCompleted;

        internal AsyncComplianceScanResult(object asyncState)
        {
            AsyncState = asyncState;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return mCompleted; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return mIsCompleted; }
        }

        public bool AbnormalTermination { get; private set; }

        public Exception StoredException { get; private set; }

        internal void Complete(Exception exception)
        {
            StoredException = exception;
            AbnormalTermination = exception != null;
            mIsCompleted = true;
            mCompleted.Set();
        }
    }
}
