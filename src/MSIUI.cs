using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Msi;

namespace Garletor.Tools.Chainer
{
    /// <summary>Provider of UI support for an MSI package.</summary>
    /// <remarks>
    /// Uses Windows Forms and .NET code to coordinate with the
    /// Chainer's user interface, according to package spec.
    /// </remarks>
    internal class MSIUI : PackageUI
    {
        /// <summary>
        /// Each MSIUI owns its own handler, so the flags for cancel, progress and first message are
        /// per package.
        /// </summary>
        private readonly ExternalUIHandler externalUI = new ExternalUIHandler();
        /// <summary>
        /// A bounded counter, because MSI reports total and completed ticks.
        /// </summary>
        private readonly ProgressCounter progressControl = Program.Interface.CreateBoundedProgressCounter();
        // Set while the installation script is being generated; action descriptions are not shown then.
        private bool waitingForScript;

        // Direction in which the progress bar will count.
        private bool progressIsForward = true;

        // Some action data triggers an increment in the strobe. These store the data for that.
        private bool incrementOnActionData;

        /// <summary>
        /// Meaningful only while incrementOnActionData is true; it keeps its last value otherwise.
        /// </summary>
        private int incrementMagnitude;

        // Text to use when preparing an installation.
        private const string PREPARING_INSTALLATION = "Please wait. Preparing installation.";

        // Constructor using a package-provided cancel callback method.
        internal MSIUI( MethodInvoker packageCancelMethod )
            :
            base( packageCancelMethod )
        {
            Trace.WriteLine( "In MSIUI.MSIUI" );

            // Create an external interface handler and register this instance's external UI.
            externalUI.Initialise += Initialise;
            // Handlers are attached once, in the constructor, and never detached; only the MSI
            // callback is attached and detached per run.
            externalUI.Terminate += Terminate;
            externalUI.ActionStart += ActionStart;
            externalUI.ActionData += ActionData;
            externalUI.ProgressReset += ProgressReset;
            externalUI.ProgressAction += ProgressAction;
            externalUI.ProgressReport += ProgressReport;
            externalUI.ProgressAddition += ProgressAddition;
            externalUI.CaptionChange += CaptionChange;
            externalUI.User += User;
            externalUI.Warning += Warning;
            externalUI.Error += Error;
            externalUI.FatalExit += FatalExit;
            externalUI.OutOfDiskSpace += OutOfDiskSpace;
            // Initialise here binds the private MSI-message handler, not the override, because the
            // signatures differ.
            externalUI.ShowDialog += ShowDialog;
            Trace.WriteLine( "Out MSIUI.MSIUI" );
        }

        // Coordinates with MSI instrumentation, to control Chainer's UI.
        internal override void Initialise( WorkflowBase workflow, UIFramework frame )
        {
            Trace.WriteLine( "In MSIUI.Initialise" );

            // Check the arguments.
            if (workflow == null)
            {
                throw new ArgumentNullException( nameof( workflow ) );
            }
            if (frame == null)
            {
                throw new ArgumentNullException( nameof( frame ) );
            }
            if (frame.IsDisposed)
            {
                throw new ObjectDisposedException( frame.GetType().FullName, "Can't use a disposed frame as an external UI."  );
            }

            // The counter must be installed before Attach, because MSI messages may start arriving
            // as soon as the callback is installed.
            frame.InstallCounter( progressControl );

            // The (safe) bedrock of our interface with Windows Forms.
            Framework = frame;

            // This form supports Windows Forms asynch cancel instrumentation.
            workflow.Aborted += HandleAbort;

            // Attached last, so Framework and the abort handler are ready before any message can
            // reach a handler that uses them.
            externalUI.Attach( frame.Window );
            Trace.WriteLine( "Out MSIUI.Initialise" );
        }

        // Removes this instance's contributions to the Workflow and Form and resets the UI.
        internal override void CleanUp( WorkflowBase workflow )
        {
            Trace.WriteLine( "In MSIUI.CleanUp" );
            // Detached first, so no MSI messages reach the UI while the counter is being removed.
            externalUI.Detach();

            // If the shell still exists (normally this is false except for weird error handling)
            // remove the frame from it.
            if (!Framework.IsDisposed )
            {
                Framework.UninstallCounter();
            }

            // Remove handling for external instrumentation from the workflow object.
            workflow.Aborted -= HandleAbort;

            // Remove registered animation so shell form behaviour is back to normal after this process.
            Program.Interface.StopWaiting();
            Trace.WriteLine( "Out MSIUI.CleanUp" );
        }

        #region Cancelling

        // Cancels the in progress MSI package.
        internal void CancelMSI()
        {
            Trace.WriteLine( "MSIUI.CancelMSI" );
            // Takes effect on the next message MSI sends; the handler then returns IDCANCEL.
            externalUI.Cancel();
        }

        /// <summary>Diagnostic ouput of this instance.</summary>
        /// <remarks>Reports internal state.</remarks>
        public override String ToString()
        {
            StringBuilder desc = new StringBuilder();
            desc.AppendLine( GetType().FullName + ":" );
            desc.AppendLine( "Base: " + base.ToString() );
            desc.AppendLine( "Wait for script ? " + (waitingForScript ? "yes" : "no") );
            desc.AppendLine( "Direction: " + (progressIsForward ? "Forwards" : "Backwards") );
            desc.AppendLine( "Step on ActionData ? " + (incrementOnActionData ? "yes" : "no") );
            desc.AppendLine( "Increment size: " + incrementMagnitude );
            desc.AppendLine( externalUI.ToString() );
            desc.AppendLine( progressControl.ToString() );
            return desc.ToString().Trim();
        }

        #endregion

        #region MSI Progress and Status Event Handlers

        // Event handlers for MSI-generated events for indicator / progress bar updates.
        private void Initialise( Object sender, MessageEventArgs ev )
        {
            Trace.WriteLine( "MSIUI.Initialise" );
            Framework.ProgressText = PREPARING_INSTALLATION;
        }

        private void Terminate( Object sender, MessageEventArgs ev )
        {
            Trace.WriteLine( "MSIUI.Terminate" );
        }

        private void ActionStart( Object sender, MessageActionStartEventArgs ev )
        {
            // Script generation takes time and costs an annoying explanatory text description,
            // so the code while creating script swaps it for a more user-friendly message.
            if (!waitingForScript)
            {
                // An empty description would blank the status line, so the previous text is kept
                // instead.
                if ( ev.ActionDescription != "" )
                {
                    Framework.ProgressText = ev.ActionDescription;
                }
            }
        }

        private void ActionData( Object sender, MessageStringEventArgs ev )
        {
            if (incrementOnActionData)
            {
                progressControl.Increment( progressIsForward ? incrementMagnitude : -incrementMagnitude );
            }
        }

        private void ProgressReset( Object sender, MessageProgressResetEventArgs ev )
        {
            Trace.WriteLine( "MSIUI.ProgressReset" );

            // Zero or negative totals are skipped, leaving the previous bar state unchanged.
            if (ev.TotalTicks <= 0)
            {
                // Sometimes we get messages with no useful information in.
                Trace.WriteLine( "Event is skipped because TotalTicks has negative value: " + ev.TotalTicks );
                return;
            }

            // Bar direction.
            progressIsForward = ev.IsForward;

            // The current position and ultimate finish goal for the progress bar.
            progressControl.Maximum = ev.TotalTicks;
            // A backward bar starts full and counts down. For example, with a total of 500 it
            // starts at 500.
            progressControl.Value = ev.IsForward ? 0 : ev.TotalTicks;

            // If we're building the script, switch off progress bar movement for this phase.
            waitingForScript = ev.IsCreatingScript;
            if (ev.IsCreatingScript)
            {
                // Display tweaking to avoid unneccessary script explanation.
                Framework.ProgressText = PREPARING_INSTALLATION;
            }
        }

        private void ProgressAction( Object sender, MessageProgressActionEventArgs ev )
        {
            // Because the progress bar is normally driven by tick increment counts, and because these tick counts
            // are a property of the total amount of work to do, they vary depending on what the installation does.
            // This case handles where the installation wants an increment in the progress bar whenever a certain event
            // appears via ProgressAction, and it will still work if the total is changed before the event
            // is reached.
            incrementOnActionData = ev.IncrementOnActionData;
            // When the increment is switched off, incrementMagnitude is left unchanged and
            // ignored.
            if (ev.IncrementOnActionData)
            {
                incrementMagnitude = ev.TicksPerActionData;
            }
        }

        private void ProgressReport( Object sender, MessageProgressReportEventArgs ev )
        {
            // The naming of this event handler should not be confused with the control it re-directs calls to.
            progressControl.Increment( progressIsForward ? ev.TicksMoved : -ev.TicksMoved );
        }

        private void ProgressAddition( Object sender, MessageProgressAdditionEventArgs ev )
        {
            // The maximum grows without moving the current value, so the bar's visible fraction
            // shrinks.
            progressControl.Maximum += ev.ExtraTicks;
        }

        private void CaptionChange( Object sender, MessageStringEventArgs ev )
        {
        }

        #endregion

        #region User Display

        // Handlers for messages that are displayed to the user.

        // Display a message on the user interface (Windows Form) via invoke. Save the result to write back to
        // the MSI.
        private void User( Object sender, MessageStringEventArgs ev )
        {
            // All of these handlers have the same structure.
            ev.ReturnValue = (int)DisplayMessageDialog( ev, UserInterfaceLevel.User );
            // The dialog result goes back to MSI as the return code, so the button the user picks
            // controls what MSI does next.
            Program.Logger.Log.Info( $"MSI package user message: {ev.DisplayString}" );
        }

        // Display a message on the user interface (Windows Form) via invoke.
        private void Warning( Object sender, MessageStringEventArgs ev )
        {
            // All of these handlers have the same structure.
            ev.ReturnValue = (int)DisplayMessageDialog( ev, UserInterfaceLevel.User );
            // Warnings reuse the User display level; only the log severity differs.
            Program.Logger.Log.Warn( $"MSI package warning: {ev.DisplayString}" );
        }

        // Display a message on the user interface (Windows Forms) via invoke. Save the result to write back to
        // the MSI before returning.
        private void Error( Object sender, MessageStringEventArgs ev )
        {
            // All of these handlers have the same structure.
            ev.ReturnValue = (int)DisplayMessageDialog( ev, UserInterfaceLevel.Error );
            Program.Logger.Log.Fatal( $"MSI package error: {ev.DisplayString}" );
        }

        // Display a message on the user interface (Windows Forms) via invoke. Save the result to write back to
        // the MSI before returning.
        private void FatalExit( Object sender, MessageStringEventArgs ev )
        {
            // All of these handlers have the same structure.
            ev.ReturnValue = (int)DisplayMessageDialog( ev, UserInterfaceLevel.Error );
            Program.Logger.Log.Fatal( $"MSI package fatal error: {ev.DisplayString}" );
        }

        // Display a message on the user interface (Windows Forms) via invoke. Save the result to write back to
        // the MSI before returning.
        private void OutOfDiskSpace( Object sender, MessageStringEventArgs ev )
        {
            // All of these handlers have the same structure.
            ev.ReturnValue = (int)DisplayMessageDialog( ev, UserInterfaceLevel.Modal );
            // Shown at Modal level, so the user must answer before MSI continues.
            Program.Logger.Log.Fatal( $"MSI package diskspace error: {ev.DisplayString}" );
        }

        // No facility to handle this at present.
        private void ShowDialog( Object sender, MessageStringEventArgs ev )
        {
        }

        // Displays a message dialog box at an appropriate level.
        private DialogResult DisplayMessageDialog( MessageStringEventArgs ev, UserInterfaceLevel messageLevel )
        {
            // The buttons, icon and default button all come from the style bits of the MSI message
            // type.
            return Program.Interface.ReportAtLevel( messageLevel, ev.DisplayString,
                                                    ev.Buttons, ev.Icon, ev.DefaultButton );
        }

        #endregion
    }
}
