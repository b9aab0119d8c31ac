namespace Lanrora
{
    /// <summary>
    /// Event log messages: {0} is the app's friendly name, {1} its RID and {2} a return code.
    /// </summary>
    public static class CommonResource
    {
        public const string LogMsgFailedToDetermineOS = "Failed to determine the local operating system; no streamed package target can match it.";

        public const string LogMsgRadeStale = "The deployment of {0} ({1}) made no progress and was cancelled.";

        public const string LogMsgRadeVanish = "The deployment of {0} ({1}) ended before the package was complete.";

        public const string LogMsgStreamingAppDeployFailure = "The deployment of {0} ({1}) failed with return code {2}.";

        public const string LogMsgLicenseRenewFailure = "The offline licence of {0} ({1}) could not be renewed.";
    }
}
