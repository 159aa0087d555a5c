using System;

using System.Collections.Generic;

using System.IO;

using Garletor.Tools.Common;

using NDesk.Options;
using static System.Environment;

namespace Garletor.Tools.Chainer
{
	public class GenericCommandLineReader : ArgumentReader
	{
		public override void Read()
		{
			Read( GetCommandLineArgs() );
		}

		/// <summary>
		/// Splits the text into words and drops quotes around option values, so key="a b" becomes
		/// key=a b. The words are then parsed as a command line.
		/// </summary>
		public void Read( TextReader reader )
		{
			IList<string> arguments = new WordSplitter().Split( reader.ReadToEnd() );
			for( int index = 0; index < arguments.Count; index++ )
			{
				string arg = arguments[ index ];
				// With no '=', IndexOf gives -1 and markIndex becomes 0, so a word wholly in
				// quotes loses them too.
				int markIndex = arg.IndexOf( "=" ) + 1;
				if( ( markIndex >= 0 ) && ( arg.Length > markIndex ) && ( arg[ markIndex ] == '"' ) && ( arg.EndsWith( "\"" ) ) )
				{
					// Remove the quotes around any options.
					arg = arg.Remove( markIndex, 1 );
					arg = arg.Remove( arg.Length - 1 );
					arguments.RemoveAt( index );
					arguments.Insert( index, arg );
				}
			}
			// The first element must be the program name, as with GetCommandLineArgs().
			arguments.Insert( 0, ProgramName );
			Read( arguments );
		}

		/// <summary>
		/// Read the arguments - given as a string array.
		/// </summary>
		/// <param name="args">Command-line arguments.</param>
		private void Read( IList<string> args )
		{
			try
			{
				// Parse returns the words it did not take as options, with the program name first.
				// These replace the previous ArgumentList.
				ArgumentList = OptionSet.Parse( args );
				ArgumentList.RemoveAt( 0 );		// This is the program name - to be consistent with GetCommandLineArgs()
			}
			catch( OptionException e )
			{
				ErrorText = e.Message;
			}

			// Help is checked even after a parse error.
			if( ( OptionMap.ContainsKey( "h" ) ) || ( OptionMap.ContainsKey( "help" ) ) || ( OptionMap.ContainsKey( "?" ) ) )
			{
				WantHelp = true;
			}
		}

		protected override OptionSet OptionSet
		{
			get
			{
				// A fresh set is built on every access. Its handler writes into OptionMap and
				// stores all three aliases under "help".
				return new OptionSet()
				{
					{
						"h|help|?", "Help information",
						v => OptionMap[ "help" ] = v
					}
				};
			}
		}

		public override string HelpMessage
		{
			get
			{
				return "[help mesage for genericcommandlinereader]";
			}
		}
	}
}
