/*
 * Routes the chainer's logging through three paths: two named log4net loggers, Windows Installer
 * logging switched on and off through the MSI API wrapper, and one output file per command. Every
 * file name passed in must be a bare name with no volume or directory, and it is joined onto
 * Directory. When enableState is false, the MSI calls and command files are skipped, but argument
 * checks still throw. A nested trace listener forwards Trace output to a log4net logger at Debug
 * level.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

using Garletor.Tools.Common;
using static Garletor.Tools.Msi.API;

using log4net;
using log4net.Core;

namespace Garletor.Tools.Chainer
{
	/// <summary>
	/// Looks after all required logging activity.
	/// </summary>
	partial class LogCoordinator
	{
		internal PathString Directory { get; }
		/// <summary>
		/// Both loggers are looked up by name on every access, and log4net hands back the same
		/// logger for the same name.
		/// </summary>
		internal ILog Log => LogManager.GetLogger( "MainLog" );
		internal ILog TrackingLog => LogManager.GetLogger( "PackageTrackingLog" );

		internal LogMode MSIOptions
		{
			get { return MSILogMode; }

			set { MSILogMode = value; }
		}

		/// <summary>
		/// Set MSIOptions before calling, because the installer log is started with whatever mode
		/// it holds at that moment.
		/// </summary>
		internal void StartMSILog( PathString MSILogFileName )
		{
			Trace.WriteLine( "In LogCoordinator.StartMSILog" );

			if( MSILogFileName == null )
			{
				throw new ArgumentNullException( "MSIlogFileName" );
			}
			if( MSILogFileName.HasVolume || MSILogFileName.HasDirectory )
			{
				throw new ArgumentException( String.Format( REPORT_NOT_FILE_NAME, MSILogFileName ), "MSILogFileName" );
			}

			if( enableState )
			{
				Garletor.Tools.Msi.API.EnableLog( MSIOptions, Directory.Add( MSILogFileName ).ToString(), LogAttributes.None );
			}

			Trace.WriteLine( "Out LogCoordinator.StartMSILog" );
		}

		internal void StopMSILog()
		{
			Trace.WriteLine( "In LogCoordinator.StopMSILog" );

			if( enableState )
			{
				// Passes null where StartMSILog passed the path, with the same mode and
				// attributes, to end that log.
				Garletor.Tools.Msi.API.EnableLog( MSIOptions, null, LogAttributes.None );
			}

			Trace.WriteLine( "Out LogCoordinator.StopMSILog" );
		}

		/// <summary>
		/// Writes a status line, then the standard output and the error output, each under a header
		/// naming label. A stream that equals "" is left out. For example, a command that succeeded
		/// with output "ok" and no errors gives the status line, the output header, "ok" and a
		/// blank line.
		/// </summary>
		internal void LogCommand( string label, PathString logFileName, Command command )
		{
			const string LOG_OUTPUT_HEADER = "--- Output of {0} ---";
			const string LOG_ERROR_HEADER = "--- Error output of {0} ---";
			const string COMMAND_SUCCEEDED = "Command succeeded.";
			const string COMMAND_CANCELLED = "Command was cancelled.";
			const string COMMAND_SKIPPED = "Command skipped.";
			const string COMMAND_FAILED = "Command failed.";

			Trace.WriteLine( "In LogCoordinator.LogCommand" );

			// Check arguments.
			if( label == null )
			{
				throw new ArgumentNullException( nameof( label ) );
			}
			if( command == null )
			{
				throw new ArgumentNullException( nameof( command ) );
			}
			if( logFileName == null )
			{
				throw new ArgumentNullException( nameof( logFileName ) );
			}
			if( logFileName.HasVolume || logFileName.HasDirectory )
			{
				throw new ArgumentException( String.Format( REPORT_NOT_FILE_NAME, logFileName ), nameof( logFileName ) );
			}

			// If this log is disabled, we're done.
			if( !enableState )
			{
				return;
			}

			// Open the file.
			StreamWriter writer = null;
			try
			{
				writer = new StreamWriter( Directory.Add( logFileName ).ToString() );

				// Output the command's result.
				if( command.Result.Succeeded )
				{
					writer.WriteLine( COMMAND_SUCCEEDED );
				}
				else if( command.Result.Cancelled )
				{
					writer.WriteLine( COMMAND_CANCELLED );
				}
				else if( command.Result.Skipped )
				{
					writer.WriteLine( COMMAND_SKIPPED );
				}
				else
				{
					Debug.Assert( command.Result.Aborted );
					writer.WriteLine( COMMAND_FAILED );
				}

				// Output any standard output.
				if( command.Output != "" )
				{
					writer.WriteLine( String.Format( LOG_OUTPUT_HEADER, label ) );
					writer.WriteLine( command.Output );
					writer.WriteLine();
				}

				// Output any error output.
				if( command.ErrorOutput != "" )
				{
					writer.WriteLine( String.Format( LOG_ERROR_HEADER, label ) );
					writer.WriteLine( command.ErrorOutput );
					writer.WriteLine();
				}
			}
			catch( IOException exception )
			{
				// Not the end of the world, but must log it.
				Log.Warn( String.Format( REPORT_CANT_SAVE_COMMAND_LOG, label, exception.ToString() ) );
			}
			catch( SystemException exception )
			{
				// Anything else - a bit more unexpected, but still keep going.
				Log.Warn( String.Format( REPORT_CANT_SAVE_COMMAND_LOG, label, exception.ToString() ) );
			}
			finally
			{
				// Close the file.
				if( writer != null )
				{
					// Close flushes the buffer and can fail too, so it has its own guard to keep
					// the finally block from throwing.
					try
					{
						writer.Close();
					}
					catch
					{
						// Ah well, best efforts. 
					}
				}
			}

			Trace.WriteLine( "Out LogCoordinator.LogCommand" );
		}

		public override string ToString()
		{
			StringBuilder result = new StringBuilder();

			result.AppendLine( GetType().FullName + ":" );
			result.AppendLine( "Current level: " + MainLogger.Level.ToString() );
			result.AppendLine( "Enabled ? " + ( enableState ? "yes" : "no" ) );
			result.AppendLine( "Previous level (if disabled): " + savedLevel.ToString() );
			result.AppendLine( "Logs Directory: " + Directory.ToString() );
			result.AppendLine( "MSI logging mode: " + MSILogMode.ToString() );

			// Trim drops the line break left by the last AppendLine.
			return result.ToString().Trim();
		}

		private LogMode MSILogMode = LogMode.None;

		private bool enableState = false;
		private Level savedLevel;

		const string REPORT_NOT_FILE_NAME = "Logger file name '{0}' should not contain a volume or any directories.";
		const string REPORT_CANT_SAVE_COMMAND_LOG = "Was unable to save the output of the command '{0}'. The error was: {1}";

		/// <summary>
		/// Allows System.Diagnostics.Trace output to be redirected to Log4Net log.
		/// </summary>
		private class Log4NetTraceListener : TraceListener
		{
			private readonly ILog traceLog;

			public Log4NetTraceListener( ILog log )
			{
				if( log == null )
				{
					throw new ArgumentNullException( nameof( log ) );
				}

				traceLog = log;
			}

			public override bool IsThreadSafe
			{
				get { return true; }
			}

			public override void WriteLine( string message )
			{
				if( message == null )
				{
					throw new ArgumentNullException( nameof( message ) );
				}

				// The newline added here is stripped again in Write, so both methods log one Debug
				// entry per call.
				Write( message + Environment.NewLine );
			}

			public override void Write( string message )
			{
				if( message == null )
				{
					throw new ArgumentNullException( nameof( message ) );
				}

				// Only one trailing newline is removed, so a message ending in two keeps one.
				if( message.EndsWith( Environment.NewLine ) )
				{
					message = message.Remove( message.Length - Environment.NewLine.Length );
				}

				traceLog.Debug( message );
			}
		}
	}
}
