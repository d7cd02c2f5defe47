namespace AldeLix.Constants
{
    public static class AuthenticationConstants
    {
        /// <summary>Messages the login box shows for each failed login.</summary>
        public static class ErrorMessages
        {
            public const string LoginSessionTimedOutOrWasCancelled = "The login timed out or was cancelled.";
            public const string HttpsServerIsNotAvailable = "The server is not available over HTTPS. Check the address, the port and the HTTPS setting.";
            public const string ServerIsNotAvailable = "The server is not available. Check the address and the port.";
            public const string InvalidUsernameOrPassword = "The user name or password is incorrect.";
            public const string AccountWasNotConfirmed = "The account is not confirmed yet.";
            public const string AccountWasDeleted = "The account was deleted.";
            public const string AccountWasDisabled = "The account is disabled.";
            public const string SomeErrorOccured = "The server refused the login: {0}";
            public const string UnknownErrorOccured = "An unknown error occurred.";
            public const string EmptyTokenReceived = "The server sent no token.";
        }
    }
}
