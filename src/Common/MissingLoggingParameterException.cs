/*
 * Exception carrying only a message; LoggingConfiguration throws it for an empty LogFile.
 */
namespace Obrotro.LTSRAssistant.Common
{
    using System;

    public class MissingLoggingParameterException : Exception
    {
        public MissingLoggingParameterException(string message)
            : base(message)
        {
        }
    }
}
