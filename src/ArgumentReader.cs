/*
 * Base for command-line readers. A subclass's Read fills the protected OptionMap, ArgumentList,
 * WantHelp and ErrorText, and the public properties then expose them read-only. ToString dumps
 * that state for diagnostics.
 */
using System;
using System.Text;

using System.Collections.ObjectModel;
using System.Collections.Generic;

using System.IO;

using Garletor.Tools.Common;

using NDesk.Options;
using static System.Environment;

namespace Garletor.Tools.Chainer
{
	public abstract class ArgumentReader
	{
		public string ErrorMessage
		{
			get { return ErrorText; }
		}

		public bool HelpRequested
		{
			get { return WantHelp; }
		}

		public string ProgramName
		{
			// Takes the first command-line element, which is the executable path, and reduces it
			// to the file name without its extension.
			get { return Path.GetFileNameWithoutExtension( GetCommandLineArgs()[ 0 ] ); }
		}

		public ReadOnlyCollection<string> Arguments
		{
			get { return new ReadOnlyCollection<string>( ArgumentList ); }
		}

		public ReadOnlyDictionary<string, string> Options
		{
			// Each call builds a new read-only wrapper over the live map, so later changes to
			// OptionMap show through it.
			get { return new ReadOnlyDictionary<string, string>( OptionMap ); }
		}

		public override string ToString()
		{
			const string OPTION_PAIR = "  {0}\r\n";
			const string ARGUMENTS = "  {0}\r\n";

			StringBuilder result = new StringBuilder();

			result.AppendLine( GetType().FullName );
			result.AppendFormat( "Help switch present: {0}\r\n", WantHelp );
			result.AppendFormat( "Error text: {0}\r\n", ErrorText );

			result.AppendLine( "Options:" );
			foreach( KeyValuePair<string, string> item in OptionMap )
			{
				// The pair is formatted through KeyValuePair's own ToString, as "[key, value]".
				result.AppendFormat( OPTION_PAIR, item );
			}

			result.AppendLine( "Arguments:" );
			foreach( string argument in ArgumentList )
			{
				result.AppendFormat( ARGUMENTS, argument );
			}

			return result.ToString();
		}

		public abstract void Read();

		public abstract string HelpMessage { get; }

		protected ArgumentReader()
		{ }

		protected abstract OptionSet OptionSet { get; }

		protected bool WantHelp { get; set; }

		/// <summary>
		/// Stays null unless a subclass records a parse failure.
		/// </summary>
		protected string ErrorText { get; set; } = null;

		protected IDictionary<string, string> OptionMap { get; set; } = new Dictionary<string, string>();

		protected IList<string> ArgumentList { get; set; } = new List<string>();
	}
}
