using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Garletor.Tools.Chainer.ChainerSteps;
using Garletor.Tools.Chainer.Customisation;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer
{
    /// <summary>The way a workflow moves from one step to the next.</summary>
    internal enum WorkflowDirection
    {
        Forward,
        Backward,
    }

    /// <summary>A step of a workflow.</summary>
    internal interface IStep
    {
    }

    /// <summary>How a step ended: the way to go next, and its result.</summary>
    internal class StepEndingEventArgs : EventArgs
    {
        internal StepEndingEventArgs(WorkflowDirection direction) : this(direction, TaskResult.Success)
        {
        }

        internal StepEndingEventArgs(TaskResult result) : this(WorkflowDirection.Forward, result)
        {
        }

        internal StepEndingEventArgs(WorkflowDirection direction, TaskResult result)
        {
            Direction = direction;
            Result = result ?? throw new ArgumentNullException(nameof(result));
        }

        internal WorkflowDirection Direction { get; }

        internal TaskResult Result { get; }
    }

    /// <summary>
    /// A list of steps run in order, in a frame that shows while it runs when the user interface
    /// level is Progress or above.
    /// </summary>
    internal abstract class WorkflowBase
    {
        private readonly List<StepBase> steps = new List<StepBase>();
        private bool stopping;

        /// <summary>The result of the last run; null before one.</summary>
        internal TaskResult Result { get; set; }

        /// <summary>The frame of the current run.</summary>
        internal UIFramework Framework { get; private set; }

        /// <summary>Raised when the user cancels in the frame.</summary>
        internal event EventHandler Aborted;

        /// <summary>True when a step that ended earlier in this run needs a reboot.</summary>
        internal bool RebootIsRequired { get; private set; }

        internal void AddStep(StepBase step)
        {
            steps.Add(step ?? throw new ArgumentNullException(nameof(step)));
        }

        /// <summary>Ends the run after the current step.</summary>
        internal void Stop()
        {
            stopping = true;
        }

        /// <summary>
        /// Runs the steps: Forward goes to the next step, Backward to the previous one (before the
        /// first it stays there); a skipped step moves on the same way. A cancel or an error ends
        /// the run with that result, and the session ending ends it as cancelled; otherwise it
        /// ends in success, needing a reboot if any step did.
        /// </summary>
        internal virtual void Run()
        {
            Trace.WriteLine("In WorkflowBase.Run");
            stopping = false;
            RebootIsRequired = false;
            Result = TaskResult.Success;
            Framework = Program.Interface.CreateFrame();
            Framework.CancelRequested += RelayCancel;
            try
            {
                Framework.Visible = Program.Interface.Level >= UserInterfaceLevel.Progress;
                WorkflowDirection direction = WorkflowDirection.Forward;
                for (int index = 0; index < steps.Count && !stopping;)
                {
                    if (Program.IsSystemShuttingDown)
                    {
                        Result = TaskResult.Cancel;
                        return;
                    }
                    StepEndingEventArgs ending = Launch(steps[index], direction);
                    if (ending.Result.Cancelled || !ending.Result.TaskError.IsEmpty)
                    {
                        Result = ending.Result;
                        return;
                    }
                    RebootIsRequired |= ending.Result.RebootIsRequired;
                    if (!ending.Result.Skipped)
                    {
                        direction = ending.Direction;
                    }
                    index += direction == WorkflowDirection.Forward ? 1 : -1;
                    if (index < 0)
                    {
                        index = 0;
                        direction = WorkflowDirection.Forward;
                    }
                }
                Result = new TaskResult(TaskResultTypes.Success, RebootIsRequired);
            }
            finally
            {
                Framework.CancelRequested -= RelayCancel;
                Framework.Close();
                Trace.WriteLine("Out WorkflowBase.Run");
            }
        }

        private StepEndingEventArgs Launch(StepBase step, WorkflowDirection direction)
        {
            StepEndingEventArgs ending = null;
            EventHandler<StepEndingEventArgs> record = (sender, e) => ending = e;
            if (step.ShowInProgress)
            {
                Framework.StatusText = step.Description;
            }
            step.StepEnding += record;
            try
            {
                step.Launch(this, direction);
            }
            finally
            {
                step.StepEnding -= record;
            }
            return ending ?? new StepEndingEventArgs(direction);
        }

        private void RelayCancel(object sender, EventArgs e)
        {
            Aborted?.Invoke(this, e);
        }

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(GetType().FullName + ":");
            s.AppendLine("Result: " + (Result == null ? "not run" : Result.ToString()));
            foreach (StepBase step in steps)
            {
                s.AppendLine(step.ToString());
            }
            return s.ToString().Trim();
        }
    }
}
