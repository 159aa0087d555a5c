// Outcome of operation is encoded in result codes, there's no need for exceptions.

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Garletor.Tools.Common;

namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// Encapsulation of an external command
    /// </summary>
    public class Command
    {
        /// <summary>
        /// Path to external program and arguments to it, in the form
        ///    C:\Program Files\MyProgram\MyProgram.exe -quiet addargument
        /// </summary>
        /// <param name="exeAndArguments">Path to exe, followed by any arguments needed.</param>
        public Command(TokenString exeAndArguments) 
        {
            Trace.WriteLine("Command.Command");
            if (exeAndArguments == null)
            {
                throw new ArgumentNullException("exeAndArguments");
            }
            if (exeAndArguments.IsEmpty)
            {
                throw new ArgumentException("Executable path cannot be empty.", "exeAndArguments");
            }
            executable = exeAndArguments;
            // Default rule: the command succeeds only when the process exits with code 0.
            // Assigning through the property registers the Result parameter the expression relies
            // on.
            this.SuccessCheck = new Expression<bool>(new TokenString("Result.ExitCode == 0"));
        }

        /// <summary>
        /// Executable and arguments, read from suite file, that may include substituteable tokens
        /// and may compose more than one word.
        /// </summary>
        private readonly TokenString executable;

        private Expression<bool> successCheck;
        /// <summary>
        /// Expression evaluated after running program to check for successful completion.
        /// </summary>
        public Expression<bool> SuccessCheck
        {
            get { return successCheck; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                successCheck = value;
                // Every expression assigned here is compiled against a ProcessResult named Result,
                // so suite expressions must refer to Result.ExitCode, Result.Output and so on.
                value.References.Add("Garletor.Tools.Common");
                value.Parameters.Add("Result", "Garletor.Tools.Common.ProcessResult");
            }
        }

        private Expression<bool> cancelCheck;
        /// <summary>
        /// Optional expression checked after running program to see if program completed but cancelled.
        /// </summary>
        public Expression<bool> CancelledCheck
        {
            get { return cancelCheck; }
            set
            {
                // null is allowed and means no cancellation test is made.
                cancelCheck = value;
                if (value != null)
                {
                    value.References.Add("Garletor.Tools.Common");
                    value.Parameters.Add("Result", "Garletor.Tools.Common.ProcessResult");
                }
            }
        }

        /// <summary>
        /// Save complete output text of the command as it runs.
        /// </summary>
        public string Output { get; private set; } = "";

        /// <summary>
        /// Save error output text of the command as it runs.
        /// </summary>
        public string ErrorOutput { get; private set; } = "";

        /// <summary>
        /// Results of the command when it's finished running.
        /// </summary>
        public TaskResult Result { get; private set; }

        /// <summary>
        /// Event for support of interactive messages while running program.
        /// </summary>
        public EventHandler PeriodicCallBack { get; set; } = null;

        /// <summary>
        /// Run the command and capture results.
        /// </summary>
        public void Run()
        {
            Trace.WriteLine("In Command.Run");

            // Get command line
            WordSplitter s = new WordSplitter();
            // The first word is the program path. The rest are rejoined with single spaces, so
            // "C:\x.exe -quiet add" runs C:\x.exe with the arguments "-quiet add".
            List<String> words = new List<string>(s.Split(executable.Expand()));

            // Reset results
            this.Output = "";
            this.ErrorOutput = "";

            if (!PathString.IsValid(words[0]))
            {
                Result = new TaskResult(new Error(String.Format(REPORT_BAD_PROGRAM_PATH, words[0])));
                Trace.WriteLine("Out Command.Run");
                return;
            }

            try
            {
                // Run the command and wait for it to return.
                Result = new TaskResult(TaskResultTypes.Unknown, false);
                ExternalProgram program = new ExternalProgram(new PathString(words[0]));
                program.Arguments = String.Join(" ", words.ToArray(), 1, words.Count - 1);
                program.CaptureOutput = true;
                program.Interval = 100;
                // Adding a null handler is a no-op, so an unset PeriodicCallBack simply means no
                // progress notifications.
                program.ProgressChanged += this.PeriodicCallBack;
                Program.Logger.Log.Info(String.Format("About to run command line: {0} {1}", 
                    program.Path, program.Arguments));
                program.Run();
                this.Output = program.Result.Output;
                this.ErrorOutput = program.Result.ErrorOutput;

                // Check result
                if (cancelCheck != null && cancelCheck.Evaluate(program.Result))
                {
                    Result.Outcome = TaskResultTypes.Cancelled;
                }
                else if (!successCheck.Evaluate(program.Result))
                {
                    // The failure keeps the exit code and the error output so the reason can be
                    // reported.
                    Result = new TaskResult(new Error(program.Result.ExitCode, program.Result.ErrorOutput));
                }
                else
                {
                    Result.Outcome = TaskResultTypes.Success;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                // Output is cleared so that partial text is not kept for a program that could not
                // be started. Any other exception propagates to the caller.
                Result = new TaskResult(new Error(String.Format(REPORT_BAD_PROGRAM_PATH, words[0])));
                this.Output = "";
                this.ErrorOutput = "";
            }
            Trace.WriteLine("Out Command.Run");
        }

        #region Report messages

        private const string REPORT_BAD_PROGRAM_PATH = "'{0}' is not an existing, valid program path.";

        #endregion

        #region Tracing and diagnostics

        public override string ToString()
        {
            StringBuilder s = new StringBuilder();
            s.AppendLine(this.GetType().FullName);
            s.AppendLine("" + this.executable);
            s.AppendLine("Succeeds if:  " + this.successCheck);
            s.AppendLine("Cancelled if: " + (this.cancelCheck == null ? "" : "" + this.cancelCheck));
            s.AppendLine("Result: " + (this.Result == null ? "Result is null" : "" + this.Result));
            s.AppendLine("Output: " + this.Output);
            s.AppendLine("Error output: " + this.ErrorOutput);
            return s.ToString().Trim(); 
        }

        #endregion
     }
}
