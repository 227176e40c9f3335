/*
 * Exception carrying only a message, for a required compliance scan parameter left unset.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;

    public class MissingComplianceScanParameterException : Exception
    {
        public MissingComplianceScanParameterException(string message)
            : base(message)
        {
        }
    }
}
