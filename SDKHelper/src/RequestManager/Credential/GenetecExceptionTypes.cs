namespace SDKHelper.RequestManager.Credential
{
    /// <summary>
    /// Exception type names from Genetec SDK that indicate specific error conditions.
    /// </summary>
    public static class  GenetecExceptionTypes
    {
        /// <summary>
        /// Exception type name for when a credential request is denied.
        /// </summary>
        public const string CredentialRequestDeniedException = "Genetec.Synergis.Common.Interfaces.DatastoreProxy.Workflows.CredentialRequestDeniedException";

        /// <summary>
        /// Exception type name for when an action request is denied.
        /// </summary>
        public const string ActionRequestDeniedException = "Genetec.Synergis.Common.Interfaces.DatastoreProxy.Workflows.ActionRequestDeniedException";
    }
}
