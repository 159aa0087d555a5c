using System;
using System.Windows.Forms;

using Garletor.Tools.Chainer.Customisation;

namespace Garletor.Tools.Chainer
{
    using System.Diagnostics;

    /// <summary>Base class for the Chainer's interface to a package's user interface.</summary>
    /// <remarks>Used by the MSI installer or RunExe executable.</remarks>
    internal abstract class PackageUI
    {
        // Method to invoke when the user aborts the process, allows
        // integration with a parallel communications thread in WinMain.
        private readonly MethodInvoker cancelMethod;

        /// <summary>Text to display when the package is cancelled.</summary>
        private const string STOPPING = "Stopping. Please wait.";

        /// <summary>The interface for the client.</summary>
        protected UIFramework Framework { get; set; }

        // Common function for use by nested classes, sets up the external
        // interface and relays calls into external cancel instrumentation.
        internal abstract void Initialise( WorkflowBase workflow, UIFramework frame );

        // Common function for use by nested classes, tidies up from a Workflow
        // that has used the class.
        internal abstract void CleanUp( WorkflowBase workflow );

        /// <summary>
        /// Rejects a null callback up front, so HandleAbort can invoke cancelMethod without
        /// checking it.
        /// </summary>
        internal PackageUI( MethodInvoker packageCancelMethod )
        {
            Trace.WriteLine( "ChainerUI.ChainerUI" );

            // We need a cancel method to call in the event of the user aborting the
            // process.
            if (packageCancelMethod == null)
            {
                throw new ArgumentNullException( nameof( packageCancelMethod ) );
            }
            cancelMethod = packageCancelMethod;
        }

        // Public since this is a standard event handler for any PackageUI
        // class, and derived classes may use it as the basis for customisations.
        // It invokes the supplied cancel method.
        protected virtual void HandleAbort( object sender, EventArgs cancelEvent )
        {
            Trace.WriteLine( "In ChainerUI.HandleAbort" );

            // (Can only happen if an obscure subclass doesn't set the property correctly.)
            if (Framework == null)
            {
                throw new InvalidOperationException( "The Framework member has not yet been set.");
            }

            // This exercise sets text to indicate what is happening, and uses the
            // wait cursor to indicate this further. It then calls the external method
            // that the workflow registered and pass control to that.
            Framework.StatusText = STOPPING;
            // Clears the step text so that only the stopping message remains visible.
            Framework.ProgressText = "";
            // The wait cursor is shown before cancelling because the cancel callback may return
            // before the package has actually stopped.
            Program.Interface.StartWaiting();
            // Invoked on the thread that raised Aborted; any cross-thread handling is the
            // callback's job.
            cancelMethod.Invoke();
            Trace.WriteLine( "Out ChainerUI.HandleAbort" );
        }
    }
}
