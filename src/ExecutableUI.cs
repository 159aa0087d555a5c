using System;
using System.Diagnostics;
using System.Windows.Forms;

using Garletor.Tools.Chainer.Customisation;

namespace Garletor.Tools.Chainer
{
    /// <summary>Provider of UI support for an executable file package.</summary>
    /// <remarks>
    /// Uses Windows Forms and .NET code to coordinate with the
    /// Chainer's user interface, according to package spec.
    /// </remarks>
    internal class ExecutableUI : PackageUI
    {
        // Text to display whilst the process is running.
        private const string PLEASE_WAIT = "Please wait.";

        // Constructor using a package-provided cancel callback method.
        internal ExecutableUI( MethodInvoker packageCancelMethod )
            :
            base( packageCancelMethod )
        {
            Trace.WriteLine( "ExecutableUI.ExecutableUI" );
        }

        // Defines the behaviour of the user interface whilst the process is running.
        internal override void Initialise( WorkflowBase workflow, UIFramework frame )
        {
            Trace.WriteLine( "In ExecutableUI.Initialise" );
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

            // The executable gives no progress data, so it gets an endless counter instead of a
            // bounded one.
            frame.InstallCounter( Program.Interface.CreateEndlessProgressCounter() );
            frame.ProgressText = PLEASE_WAIT;

            // The (safe) bedrock of our interface with Winforms.
            Framework = frame;

            // This form supports Windows Forms asynch cancel instrumentation.
            workflow.Aborted += HandleAbort;
            // HandleAbort needs Framework, so Framework is assigned before the Aborted handler is
            // attached.
            Trace.WriteLine( "Out ExecutableUI.Initialise" );
        }

        // Removes this instance's contributions to the Workflow and Form and resets the UI.
        internal override void CleanUp( WorkflowBase workflow )
        {
            Trace.WriteLine( "In ExecutableUI.CleanUp" );

            // Check the arguments.
            if (workflow == null)
            {
                throw new ArgumentNullException( nameof( workflow ) );
            }

            // If the shell still exists (normally this is false except for weird error handling)
            // remove the frame from it.
            if (!Framework.IsDisposed)
            {
                // Framework is used without a null check, so CleanUp must only follow a successful
                // Initialise.
                Framework.UninstallCounter();
            }

            // Remove handling for external instrumentation from the workflow object.
            workflow.Aborted -= HandleAbort;

            // Remove registered animation so shell form behaviour is back to normal after this process.
            Program.Interface.StopWaiting();
            Trace.WriteLine( "Out ExecutableUI.CleanUp" );
        }
    }
}
