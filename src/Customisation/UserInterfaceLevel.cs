namespace Garletor.Tools.Chainer.Customisation
{
    /// <summary>
    /// How much the user sees. A message shows when its level is at or below the current one, so
    /// lower is more serious; the other names are aliases of the steps of this one scale.
    /// </summary>
    public enum UserInterfaceLevel
    {
        None = 0,
        /// <summary>Fatal reports and the task's failure.</summary>
        FatalError = 1,
        Basic = FatalError,
        SeriousIssue = FatalError,
        Error = FatalError,
        More = FatalError,
        /// <summary>Warnings and Windows Installer's messages.</summary>
        NonFatal = 2,
        NoticeableIssue = NonFatal,
        User = NonFatal,
        Modal = NonFatal,
        /// <summary>The success report and the restart question.</summary>
        Outcome = 3,
        Responses = Outcome,
        Standard = Outcome,
        /// <summary>The splash and the progress window.</summary>
        Progress = 4,
        Reduced = Progress,
        /// <summary>Questions at start, and everything else.</summary>
        All = 5,
        Full = All,
        Verbose = All,
        ExpertVerbose = All,
    }
}
