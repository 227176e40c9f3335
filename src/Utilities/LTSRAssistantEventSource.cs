namespace Obrotro.LTSRAssistant.Utilities
{
    using System.Diagnostics.Tracing;

    /// <summary>
    /// The CDF logging sink: trace lines as events of the provider Obrotro-LTSRAssistant.
    /// </summary>
    [EventSource(Name = "Obrotro-LTSRAssistant")]
    internal sealed class LTSRAssistantEventSource : EventSource
    {
        public static readonly LTSRAssistantEventSource Log = new LTSRAssistantEventSource();

        [Event(1, Level = EventLevel.Informational)]
        public void Trace(string message)
        {
            WriteEvent(1, message);
        }
    }
}
