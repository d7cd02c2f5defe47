namespace AldeLix.Constants
{
    /// <summary>
    /// Values shared by the agent's own parts: start arguments, HTTP headers, window titles and
    /// the text of the licence files it imports.
    /// </summary>
    public static class GeneralConstants
    {
        /// <summary>First start argument of a copy started again with administrator rights; the user id follows.</summary>
        public const string RestartArgument = "--restart-as-admin";

        public const string VerbToProcessRunAsAdmin = "runas";

        public const string UserAgentValue = "AldeLix";

        public const string AuthorizationHeaderName = "Authorization";

        public const string BearerPrefix = "Bearer ";

        public const string PresetPackageName = "Preset package";

        public const string OpenSquareBracketStringEntry = "[";

        public const string QuotesStringEntry = "\"";

        public const char EqualitySymbol = '=';

        /// <summary>Text of the blank row at the end of each screen's application list.</summary>
        public const string FullPathDefaultText = "Click to add an application";

        /// <summary>The display part of a monitor's device name, with its trailing backslash: "\\.\DISPLAY1\" of "\\.\DISPLAY1\Monitor0".</summary>
        public const string PatternForGettingClearDisplayName = @"^(\\\\\.\\)?[^\\]+\\";

        public const int DefaultTaskPanelHeight = 40;

        public const string UntitledWindowTitle = "Untitled";

        public const string RestorePagesWindowTitle = "Restore pages";
    }
}
