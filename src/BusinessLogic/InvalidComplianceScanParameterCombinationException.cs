/*
 * Thrown by Validate when the selected run modes conflict with each other.
 */
namespace Obrotro.LTSRAssistant.BusinessLogic
{
    using System;

    public class InvalidComplianceScanParameterCombinationException : Exception
    {
        public InvalidComplianceScanParameterCombinationException(string message)
            : base(message)
        {
        }
    }
}
