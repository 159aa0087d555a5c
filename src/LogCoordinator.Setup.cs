using System.Diagnostics;

using Garletor.Tools.Common;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Garletor.Tools.Chainer
{
	partial class LogCoordinator
	{
		/// <summary>
		/// Sets log4net up: MainLog writes to a file named after the suite in the directory,
		/// PackageTrackingLog to a file of its own there, both at the level; Trace output goes
		/// to MainLog at Debug level. At level Off no file is written, MSI and command logs
		/// included.
		/// </summary>
		internal LogCoordinator( PathString directory, string suiteBaseName, Level level )
		{
			Directory = directory;
			System.IO.Directory.CreateDirectory( directory.ToString() );
			savedLevel = level;
			enableState = level != Level.Off;

			Configure( MainLogger, suiteBaseName + ".log", level );
			Configure( (Logger)TrackingLog.Logger, "PackageTracking.log", level );
			( (Hierarchy)LogManager.GetRepository() ).Configured = true;

			Trace.Listeners.Add( new Log4NetTraceListener( Log ) );
		}

		private Logger MainLogger => (Logger)Log.Logger;

		private void Configure( Logger logger, string fileName, Level level )
		{
			logger.RemoveAllAppenders();
			logger.Additivity = false;
			logger.Level = level;
			if( enableState )
			{
				PatternLayout layout = new PatternLayout( "%date %-5level %message%newline" );
				layout.ActivateOptions();
				FileAppender appender = new FileAppender
				{
					File = Directory.Add( new PathString( fileName ) ).ToString(),
					AppendToFile = true,
					Layout = layout,
				};
				appender.ActivateOptions();
				logger.AddAppender( appender );
			}
		}
	}
}
