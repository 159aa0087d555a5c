using System.Diagnostics;

namespace Garletor.Tools.Chainer.Workflows
{
    /// <summary>The first part of a task: collecting what the alteration needs.</summary>
    internal class DataCollectionWorkflow : WorkflowBase
    {
    }

    /// <summary>
    /// The second part of a task: changing the system. It keeps the suite's registration in the
    /// tracking file, which the packages' registrations need.
    /// </summary>
    internal class SystemAlterationWorkflow : WorkflowBase
    {
        private readonly Task.TaskOperation operation;

        internal SystemAlterationWorkflow(Task.TaskOperation operation)
        {
            this.operation = operation;
        }

        internal override void Run()
        {
            Trace.WriteLine("In SystemAlterationWorkflow.Run");
            if (operation == Task.TaskOperation.Installation && Program.Tracker.SuiteVersionRegistered() != null)
            {
                Program.Tracker.UpdateSuiteVersion();
            }
            else if (operation != Task.TaskOperation.Removal)
            {
                Program.Tracker.RegisterSuite();
            }
            base.Run();
            if (operation == Task.TaskOperation.Removal && Result.Succeeded)
            {
                Program.Tracker.DeregisterSuite();
            }
            Trace.WriteLine("Out SystemAlterationWorkflow.Run");
        }
    }
}
