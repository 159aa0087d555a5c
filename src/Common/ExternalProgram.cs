using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Garletor.Tools.Common
{
    /// <summary>What a program that ran gave back.</summary>
    public class ProcessResult
    {
        public int ExitCode { get; internal set; }

        public string Output { get; internal set; } = "";

        public string ErrorOutput { get; internal set; } = "";
    }

    /// <summary>Runs a program, waiting for it to exit.</summary>
    public class ExternalProgram
    {
        public ExternalProgram(PathString path)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public PathString Path { get; }

        public string Arguments { get; set; } = "";

        /// <summary>Keep the program's output and error output in the Result.</summary>
        public bool CaptureOutput { get; set; }

        /// <summary>Milliseconds between ProgressChanged events while the program runs.</summary>
        public int Interval { get; set; } = 100;

        /// <summary>Raised every Interval while the program runs, on the thread that called Run.</summary>
        public event EventHandler ProgressChanged;

        public ProcessResult Result { get; private set; }

        /// <exception cref="FileNotFoundException">The program can't be found.</exception>
        public void Run()
        {
            StringBuilder output = new StringBuilder(), errorOutput = new StringBuilder();
            ProcessStartInfo info = new ProcessStartInfo(Path.ToString(), Arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = CaptureOutput,
                RedirectStandardError = CaptureOutput,
            };
            using (Process process = new Process { StartInfo = info })
            {
                process.OutputDataReceived += (sender, line) => { if (line.Data != null) lock (output) output.AppendLine(line.Data); };
                process.ErrorDataReceived += (sender, line) => { if (line.Data != null) lock (errorOutput) errorOutput.AppendLine(line.Data); };
                try
                {
                    process.Start();
                }
                catch (Win32Exception e)
                {
                    throw new FileNotFoundException(e.Message, Path.ToString(), e);
                }
                if (CaptureOutput)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                while (!process.WaitForExit(Interval))
                {
                    ProgressChanged?.Invoke(this, EventArgs.Empty);
                }
                // Waiting without a time-out also waits for the redirected output to end.
                process.WaitForExit();
                Result = new ProcessResult { ExitCode = process.ExitCode, Output = output.ToString(), ErrorOutput = errorOutput.ToString() };
            }
        }
    }
}
