namespace Obrotro.LTSRAssistant.Commands
{
    /// <summary>
    /// Message IDs for activity messages
    /// </summary>
    internal enum ActivityIdentifier
    {
        /// <summary>
        /// Scanning workload for compliance
        /// </summary>
        ComplianceScan = 100,

        /// <summary>
        /// Uploading jobs to CIS
        /// </summary>
        CISUpload = 200
    }

    /// <summary>
    /// Message IDs for error messages
    /// </summary>
    internal enum ErrorIdentifier
    {
        /// <summary>
        /// Invalid parameter data type
        /// </summary>
        InvalidParameterDataType = 0,

        /// <summary>
        /// Invalid parameter combination
        /// </summary>
        InvalidParameterCombination = 1,

        /// <summary>
        /// Missing required parameter
        /// </summary>
        MissingRequiredParameter = 2,

        /// <summary>
        /// Generic parameter error or error
        /// </summary>
        GenericParameterError = 3
    }
}
