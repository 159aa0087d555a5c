using System;
using System.Text;
using Garletor.Tools.Chainer;

namespace Garletor.Tools.Common
{
    public enum TaskResultTypes
    {
        /// <summary>Ran, with nothing to say against it.</summary>
        Unknown,
        Success,
        Skipped,
        Cancelled,
        /// <summary>Stopped by an error.</summary>
        Aborted,
    }

    /// <summary>The outcome of a command, package, step, workflow or task.</summary>
    public class TaskResult
    {
        public static readonly TaskResult Success = new TaskResult(TaskResultTypes.Success, false);
        public static readonly TaskResult Skip = new TaskResult(TaskResultTypes.Skipped, false);
        public static readonly TaskResult Cancel = new TaskResult(TaskResultTypes.Cancelled, false);

        /// <summary>A failure with that error.</summary>
        public TaskResult(Error error)
        {
            Outcome = TaskResultTypes.Aborted;
            TaskError = error ?? throw new ArgumentNullException(nameof(error));
        }

        public TaskResult(TaskResultTypes outcome, bool rebootIsRequired)
        {
            Outcome = outcome;
            RebootIsRequired = rebootIsRequired;
        }

        public TaskResultTypes Outcome { get; set; }

        /// <summary>The error; empty when there is none.</summary>
        public Error TaskError { get; } = Error.None;

        public bool RebootIsRequired { get; }

        /// <summary>True when nothing went against it: a success, or a run that ended without an error.</summary>
        public bool Succeeded => TaskError.IsEmpty && (Outcome == TaskResultTypes.Success || Outcome == TaskResultTypes.Unknown);

        public bool Skipped => Outcome == TaskResultTypes.Skipped;

        public bool Cancelled => Outcome == TaskResultTypes.Cancelled;

        public bool Aborted => Outcome == TaskResultTypes.Aborted;

        public override string ToString()
        {
            return Outcome + (RebootIsRequired ? ", reboot required" : "") + (TaskError.IsEmpty ? "" : ": " + TaskError);
        }
    }

    /// <summary>An error: its code and message, and the command and the error that caused it.</summary>
    public class Error : IFormattable
    {
        /// <summary>No error: the only one that reads as empty.</summary>
        public static readonly Error None = new Error("");

        public Error(string message) : this(null, message, null, null)
        {
        }

        public Error(int code, string message) : this(null, message, null, null)
        {
            Code = code;
        }

        public Error(Exception exception, string message, Command command, Error innerError)
        {
            Exception = exception;
            Message = message ?? "";
            Command = command;
            InnerError = innerError;
        }

        public int Code { get; }

        public string Message { get; }

        public Exception Exception { get; }

        public Command Command { get; }

        public Error InnerError { get; }

        public bool IsEmpty => ReferenceEquals(this, None);

        /// <summary>
        /// "S", the form shown to the user, gives the message and those of the inner errors, one
        /// a line; any other format adds the codes, exceptions and commands.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            StringBuilder s = new StringBuilder();
            for (Error e = this; e != null; e = e.InnerError)
            {
                if (format == "S")
                {
                    s.AppendLine(e.Message != "" || e.Code == 0 ? e.Message : "Error code " + e.Code + ".");
                }
                else
                {
                    s.AppendLine((e.Code != 0 ? "Error " + e.Code + ": " : "") + e.Message);
                    s.Append(e.Exception == null ? "" : e.Exception + Environment.NewLine);
                    s.Append(e.Command == null ? "" : e.Command + Environment.NewLine);
                }
            }
            return s.ToString().Trim();
        }

        public override string ToString()
        {
            return ToString("G", null);
        }
    }
}
