namespace Garletor.Tools.Chainer
{
    using System;
    using System.Diagnostics;
    using System.Text;
    using System.Windows.Forms;

    using Garletor.Tools.Msi;
    using static Garletor.Tools.Msi.API;

    /// <summary>Provides methods for integrating an MSI package's UI with an external interface.</summary>
    /// <remarks>When Windows Installer calls the message handler function, the internal GUI messages appear via the external handler's events.
    ///<para>
    /// In almost any scenario other than passive notification of Windows Installer
    /// events, the external UI handler relies heavily on the return value in rendering
    /// a decision. For example, if the progress bar is running and the user clicks on
    /// the cancel button, you must return the proper value to terminate the installation.
    /// </para>
    /// The return value of a handled message is one of these values, depending on
    /// the type of the current message box.
    /// <table><tr>
    /// <td>Type</td><td>Return Value</td></tr>
    /// <tr><td>IDOK</td><td>1</td></tr>
    /// <tr><td>IDCANCEL</td><td>2</td></tr>
    /// <tr><td>IDABORT</td><td>3</td></tr>
    /// <tr><td>IDRETRY</td><td>4</td></tr>
    /// <tr><td>IDIGNORE</td><td>5</td></tr>
    /// <tr><td>IDYES</td><td>6</td></tr>
    /// <tr><td>IDNO</td><td>7</td></tr>
    /// </table>
    /// A return value of 0 leaves the internal GUI in control.
    /// </remarks>
    public class ExternalUIHandler
    {
        #region External CommandID enumeration

        /// <summary>Values for UI command IDs from WinUser.h.</summary>
        public enum CommandID
        {
            /// <summary>Console "OK".</summary>
            Ok = 1,

            /// <summary>Console "Cancel".</summary>
            Cancel,

            /// <summary>Console "Abort".</summary>
            Abort,

            /// <summary>Console "Retry".</summary>
            Retry,

            /// <summary>Console "Ignore".</summary>
            Ignore,

            /// <summary>Console "Yes".</summary>
            Yes,

            /// <summary>Console "No".</summary>
            No,

            /// <summary>Console "Close".</summary>
            Close,

            /// <summary>Console "Help".</summary>
            Help
        }

        #endregion

        #region Masks           // Used with And to extract message type from combined message type + type values

        /// <summary>
        /// The top byte holds the message type; the lower bits hold the MB_* box styles that
        /// MessageEventArgs decodes.
        /// </summary>
        private const uint MessageMask = 0xff000000;  // Used with And to extract message type from combined message type + style values ( WinUser.h )

        #endregion

        #region Msi.h definitions for external UI handler and data initialisation
        /// <summary>
        /// Values match the MSI INSTALLMESSAGE codes; messages with any other type are returned
        /// unhandled.
        /// </summary>
        private enum InstallMessage : uint
        {
            FatalExit      = 0x00000000, // prints a fatal error and aborts (internally used only)
            Error          = 0x01000000, // prints "Error: " and data
            Warning        = 0x02000000, // prints "Warning: " and data
            User           = 0x03000000, // prints "User can ignore: " and data
            Info           = 0x04000000, // prints "Info: " and data
            FilesInUse     = 0x05000000, // informs user that file cannot be installed because a process has it locked
            ResolveSource  = 0x06000000, // asks user to resolve source location
            OutOfDiskSpace = 0x07000000, // tells the user that we are completely out of disk space
            ActionStart    = 0x08000000, // only sent if status is requested
            ActionData     = 0x09000000, // the currently executing action has data to display
            Progress       = 0x0A000000, // turns on/off or updates the progress bar
            CommonData     = 0x0B000000, // sends down localization or other common data
            Initialize     = 0x0C000000, // initializes the external UI handling
            Terminate      = 0x0D000000, // terminates the external UI handling
            ShowDialog     = 0x0E000000, // opens or closes modeless dialogs using checkpoints in the sequence table
            RMFilesInUse   = 0x19000000  // The following message allows the external UI handler to determine the Restart Manager based information associated with files that are in use. This can be displayed to the user. This message is sent on a
                                         // Windows Vista machine in place of msiMessageTypeFilesInUse.
                                         // After sending this message, the installer requests an update on the data. To invoke the Restart Manager, set the return value to IDRETRY. To prompt with a "Skip" button,
                                         // set the 8 bit to indicate a retrial. To skip the update of the files, return IDCANCEL. (Windows Installer version 3.0 or later.)
        }
        #endregion

        // Init and Terminate events.
        /// <summary>Called when the command line passed to MsiInstallProduct specified Installer message level INSTALLMESSAGE_INITIALIZE. </summary>
        public event EventHandler<MessageEventArgs> Initialise;
        /// <summary>Called when the command line passed to MsiInstallProduct specified Installer message level INSTALLMESSAGE_TERMINATE.</summary>
        public event EventHandler<MessageEventArgs> Terminate;

        // Source event.
        /// <summary>called when the installation would like source resolution UI displayed.</summary>
        public event EventHandler<MessageEventArgs> ResolveSource;

        // Dialog event.
        /// <summary>Called when the installation would like a dialog to be displayed modelessly (e.g. progress, script generation, etc.).</summary>
        public event EventHandler<MessageStringEventArgs> ShowDialog;

        // Progress bar events.
        /// <summary>Called when the installation needs to start the progress bar for a new action. Called in response to Installer message level INSTALLMESSAGE_ACTIONSTART.</summary>
        public event EventHandler<MessageActionStartEventArgs> ActionStart;
        /// <summary>Called when the installation needs to update the progress bar because it has reached a new data point. Called in response to Installer message level INSTALLMESSAGE_ACTIONDATA.</summary>
        public event EventHandler<MessageStringEventArgs> ActionData;
        /// <summary>Called when the installation needs to turn on the progress bar or restart it on a completely new action. Called in response to Installer message level INSTALLMESSAGE_PROGRESS and message parameter 0.</summary>
        public event EventHandler<MessageProgressResetEventArgs> ProgressReset;
        /// <summary>Called when the installation needs to determine if progress will be indicated from the data being provided. Called in response to Installer message level INSTALLMESSAGE_PROGRESS and message parameter 1.</summary>
        public event EventHandler<MessageProgressActionEventArgs> ProgressAction;
        /// <summary>Called when the basic unit of progress for the progress bar has been reached. Called in response to Installer message level INSTALLMESSAGE_PROGRESS and message parameter 2.</summary>
        public event EventHandler<MessageProgressReportEventArgs> ProgressReport;
        /// <summary>Called when the progress total has increased. Use this event to catch an increase in the total progress value. Called in response to Installer message level INSTALLMESSAGE_PROGRESS and message parameter 3.</summary>
        public event EventHandler<MessageProgressAdditionEventArgs> ProgressAddition;

        // Miscellaneous UI events.
        /// <summary>Called when the installation changes the caption. Called in response to Installer message level INSTALLMESSAGE_COMMONDATA and message parameter 1.</summary>
        public event EventHandler<MessageStringEventArgs> CaptionChange;
        /// <summary>Called when the installation informs you of the operating system-defined language ID to be used with the Cancel button. Called in response to Installer message level INSTALLMESSAGE_COMMONDATA.</summary>
        public event EventHandler<MessageLanguageEventArgs> LanguageChange;
        /// <summary>Instructs you to hide or show the Cancel button. You can choose to react to the request or ignore it. Called in response to Installer message data parameter 2.</summary>
        public event EventHandler<MessageShowCancelEventArgs> ShowCancel;
        /// <summary>Called if the installation needs to display the "Files in Use" dialog box. Use this event to process which files are displayed to the user.</summary>
        public event EventHandler<MessageEventArgs> FilesInUse;
        /// <summary>Called if the installation needs to display the "Files in Use" dialog box when using the Restart Manager. Use this event to process which files are displayed to the user.</summary>
        public event EventHandler<MessageEventArgs> RMFilesInUse;

        // Message events.

        /// <summary>Called when the installation has information it would like displayed to the user. For example, this message handler is called when the Windows Installer engine calls MsiProvideComponent, MsiProvideQualifiedComponent, or MsiProvideQualifiedComponentEx.</summary>
        public event EventHandler<MessageStringEventArgs> User;
        /// <summary>Called when the installation encounters a non-fatal warning that the end user may ignore.</summary>
        public event EventHandler<MessageStringEventArgs> Warning;
        /// <summary>Called when the installation encounters an error.</summary>
        public event EventHandler<MessageStringEventArgs> Error;
        /// <summary>Called when the installation needs to display a message for a fatal internal error message.</summary>
        public event EventHandler<MessageStringEventArgs> FatalExit;
        /// <summary>Called when the installation encounters an "out of disk space" condition. </summary>
        public event EventHandler<MessageStringEventArgs> OutOfDiskSpace;
        /// <summary>Called whenever the installation has non-critical information to display to the user, such as a copyright warning.</summary>
        public event EventHandler<MessageStringEventArgs> Info;

        /// <summary>The MSI-compatible callback invoked to release messages; called for each message sent by the Windows Installer engine.</summary>
        /// <param name="context">Message context.</param>
        /// <param name="messageType">Message type.</param>
        /// <param name="recordHandle">Message record handle.</param>
        /// <returns>The value returned by the handler of the message, or 0 when the message is not handled.</returns>
        private int UIHandler( IntPtr context, uint messageType, IntPtr recordHandle )
        {
            // Test this past asynch cancels, e.g. when the user has clicked cancel interface
            // widget... always responsive to cancel.
            if (cancelled)
            {
                // Once cancelled, every message gets IDCANCEL, including Initialize and Terminate,
                // so MSI is told to stop at the next message.
                return (int)CommandID.Cancel;
            }

            // Unknown message types return Unhandled, which leaves them to the internal UI.
            if (!Enum.IsDefined( typeof( InstallMessage ), messageType & MessageMask ))
            {
                Debug.WriteLine( "Type not defined: " + (messageType & MessageMask) );
                return MessageEventArgs.Unhandled;
            }
            InstallMessage action = (InstallMessage)(messageType & MessageMask);

            // Switching the internal UI to basic mode is delayed until the first message arrives
            // after Attach.
            if (isFirstTime)
            {
                // On the first message received, switch the internal UI to basic mode.
                InternalUI.SetUIBasic( true );
                isFirstTime = false;
            }

            int ret;
            // The handle belongs to MSI (ownsHandle false), so disposing the wrapper does not
            // close it. A zero handle gives a null record.
            using (MSIRecord messageRecord = IntPtr.Zero != recordHandle ? new MSIRecord( new MSIHandle( recordHandle, false ) ) : null)
            {
                switch (action)
                {
                    case InstallMessage.Initialize:
                        ret = CallMessageHandler( Initialise, new MessageEventArgs( messageType ) );
                        break;

                    case InstallMessage.ActionStart:
                        ret = CallMessageHandler( ActionStart, new MessageActionStartEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.ActionData:
                        ret = CallMessageHandler( ActionData, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.Progress:
                        // Every Progress message has a Format() that starts with a mode indicator. They all look like small ints
                        // “represented” in string form. For example “0” is the mode id for message 0.

                        // Bail out on empty results.
                        if ((null == messageRecord) || (0 == messageRecord.Count))
                        {
                            // Progress records without a mode field carry nothing to act on.
                            ret = MessageEventArgs.Unhandled;
                            break;
                        }

                        // Decide what to do based upon the progress message.
                        switch(messageRecord[0])
                        {
                            case "0":
                                // Modes 1 to 3 are ignored until a reset has set the bar's total
                                // and direction.
                                progressInitialised = true;
                                ret = CallMessageHandler( ProgressReset, new MessageProgressResetEventArgs( messageType, messageRecord ) );
                                break;
                            case "1":
                                if (!progressInitialised)
                                {
                                    ret = MessageEventArgs.Unhandled;
                                    break;
                                }
                                ret = CallMessageHandler( ProgressAction, new MessageProgressActionEventArgs( messageType, messageRecord ) );
                                break;
                            case  "2":
                                if (!progressInitialised)
                                {
                                    ret = MessageEventArgs.Unhandled;
                                    break;
                                }
                                ret = CallMessageHandler( ProgressReport, new MessageProgressReportEventArgs( messageType, messageRecord ) );
                                break;
                            case "3":
                                if (!progressInitialised)
                                {
                                    ret = MessageEventArgs.Unhandled;
                                    break;
                                }
                                ret = CallMessageHandler( ProgressAddition, new MessageProgressAdditionEventArgs( messageType, messageRecord ) );
                                break;
                            default:
                                Debug.WriteLine( "UI Handler Progress message with unrecognized mode: " + messageRecord[ 0 ] );
                                ret = MessageEventArgs.Unhandled;
                                break;
                        }
                        break;

                    case InstallMessage.CommonData:
                        // It's a common data event. The subtypes carry language data, caption changes
                        // and the cancel button's visibility.
                        switch (messageRecord[0])
                        {
                            case "0":
                                ret = CallMessageHandler( LanguageChange, new MessageLanguageEventArgs( messageType, messageRecord  ) );
                                break;
                            case "1":
                                // Field 1 is passed as raw text, not through Format().
                                ret = CallMessageHandler( CaptionChange, new MessageStringEventArgs( messageType, messageRecord[ 1 ] ) );
                                break;
                            case "2":
                                ret = CallMessageHandler( ShowCancel, new MessageShowCancelEventArgs( messageType, messageRecord ) );
                                break;
                            default:
                                ret = MessageEventArgs.Unhandled;
                                break;
                        }
                        break;

                    case InstallMessage.FilesInUse:
                        ret = CallMessageHandler( FilesInUse, new MessageEventArgs( messageType ) );
                        break;

                    case InstallMessage.RMFilesInUse:
                        ret = CallMessageHandler( RMFilesInUse, new MessageEventArgs( messageType ) );
                        break;

                    case InstallMessage.User:
                        ret = CallMessageHandler( User, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.Warning:
                        ret = CallMessageHandler( Warning, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.Error:
                        Debug.WriteLine( "UIHandler Error" );
                        ret = CallMessageHandler( Error, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.FatalExit:
                        ret = CallMessageHandler( FatalExit, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.OutOfDiskSpace:
                        ret = CallMessageHandler( OutOfDiskSpace, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.Info:
                        ret = CallMessageHandler( Info, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    case InstallMessage.ResolveSource:
                        ret = CallMessageHandler( ResolveSource, new MessageEventArgs( messageType ) );
                        break;

                    // Dialog message - has no return value.
                    case InstallMessage.ShowDialog:
                        ret = CallMessageHandler( ShowDialog, new MessageStringEventArgs( messageType, messageRecord ) );
                        break;

                    // Termination.
                    case InstallMessage.Terminate:
                        ret = CallMessageHandler( Terminate, new MessageEventArgs( messageType ) );
                        break;

                    // Or default.
                    default:
                        ret = MessageEventArgs.Unhandled;
                        break;
                }
            }

            return ret;
        }

        /// <summary>Executes a supplied message event handler on behalf of message processing.</summary>
        /// <typeparam name="T">The specialised message event args class required by the calling event.</typeparam>
        /// <param name="handler">The event handling routine to execute.</param>
        /// <param name="messageArgs">The messages arguments to pass to the event handler.</param>
        /// <returns>The return value from the specialised messages args object, or 0 if there is no handler.</returns>
        /// <remarks>
        /// This function allows the UIHandler to return a constant value if the event performed
        /// has no subscribing handlers. UIHandler expects an immediate value for almost all events,
        /// so this function allows it to continue without special testing.
        /// </remarks>
        private int CallMessageHandler<T>( EventHandler<T> handler, T messageArgs ) where T : MessageEventArgs
        {
            if (handler == null)
            {
                // Returning 0 hands the message back to MSI's internal UI.
                return MessageEventArgs.Unhandled;
            }
            // Subscribers report their answer by setting ReturnValue on the args.
            handler( this, messageArgs );
            return messageArgs.ReturnValue;
        }

        private readonly InstallUIRecordHandler UIHandlerDelegate;

        // Set once a progress reset message has been received; other progress
        // messages are ignored until then.
        private bool progressInitialised = false;

        // Controls cancelled state, UIHandler checks this post-Cancel.
        private bool cancelled = false;

        /// <summary>Default constructor, initialises internals.</summary>
        public ExternalUIHandler()
        {
            Trace.WriteLine( "ExternalUIHandler.ExternalUIHandler" );
            // The delegate is kept in a field so the garbage collector cannot collect it while
            // native MSI still holds the callback.
            UIHandlerDelegate = UIHandler;
        }

        // Dialog handle of the top level dialog. Used to restore previous external UI window.
        private IntPtr previousParentWindow = IntPtr.Zero;

        // Controls the UI basic mode; cleared when the first message arrives after attaching.
        private bool isFirstTime = true;

        // Set by Attach and cleared by Detach, so Detach reverts Attach's changes even when no
        // message arrived in between.
        private bool attached = false;

        // Methods.

        /// <summary>connects external UI to MSI.</summary>
        /// <param name="owner">The main dialog of the external UI handler, no transfer of ownership.</param>
        /// <remarks>
        /// The ExternalUIHandler will keep track of internal MSI messages, converting them
        /// into Windows Forms events.
        /// <para>
        /// The current owner window is saved so it can be restored by Detach(). The owner is
        /// then set, the internal UI is disabled and the callback delegate is installed. The
        /// internal flags are reset so that the first message received switches the internal
        /// UI to basic mode.
        /// </para>
        /// </remarks>
        public void Attach( IWin32Window owner )
        {
            Trace.WriteLine( "In ExternalUIHandler.Attach" );
            if (owner == null)
            {
                throw new ArgumentNullException( nameof( owner ) );
            }

            // Navigate current state.
            previousParentWindow = InternalUI.OwnerWindow;
            // The previous owner is saved first, so Detach can restore it.
            InternalUI.OwnerWindow = owner.Handle;

            // Configure the interface.
            InternalUI.EndDialogShown = false;
            InternalUI.DisableUI( true );
            // The callback is installed before the flags are reset; messages during this call
            // would see the previous run's flags.
            InternalUI.InstallUIHandler( UIHandlerDelegate );

            // (Re)initialise the internal parameters for use by the handler.
            isFirstTime = true;
            progressInitialised = false;
            // A cancel left over from an earlier package must not abort this one.
            cancelled = false;
            attached = true;
            Trace.WriteLine( "Out ExternalUIHandler.Attach" );
        }

        /// <summary>Restores program into UIless interface state.</summary>
        public void Detach()
        {
            Trace.WriteLine( "In ExternalUIHandler.Detach" );

            // In a weird corner case, Detach() can be called even if Attach() was never run. This if check
            // prevents that from crashing.
            if (attached)
            {
                // Revert changes to the message handling process.
                InternalUI.RestoreUIHandler();
                InternalUI.RestoreDefaultUI();

                // Revert changes to the MSI parent dialog flags.
                InternalUI.OwnerWindow = previousParentWindow;

                // Revert the Attach()-set first time flag.
                isFirstTime = true;
                attached = false;
            }

            Trace.WriteLine( "Out ExternalUIHandler.Detach" );
        }

        /// <summary>Cancels this installation's UI.</summary>
        /// <remarks>Causes the UI handler to return a cancel value for subsequent messages.</remarks>
        public void Cancel()
        {
            // Only sets a flag; nothing is sent to MSI until it next calls the handler.
            cancelled = true;
        }

        /// <summary>Diagnostic ouput of this instance.</summary>
        /// <returns>A text report on the internal state.</returns>
        public override String ToString()
        {
            StringBuilder desc = new StringBuilder();
            desc.AppendLine( GetType().FullName );
            desc.AppendFormat( "First UI message ? {0}, Cancelled ? {1}, Progress bar initialised ? {2}, Has previous parent window {3}.\r\n",
                               isFirstTime, cancelled, progressInitialised, previousParentWindow == IntPtr.Zero ? "no" : "yes" );
            desc.AppendLine( InternalUI.ToString() );

            return desc.ToString().Trim();
        }
    }
}
