/*
 * Layers case-insensitive symbol frames so that reads search from the newest pushed frame down to
 * the main frame, and an inner key shadows an outer one. Writes update the frame already holding
 * the key, and new keys always go into the main frame, not the top one. PushFrame and PopFrame
 * bracket local scopes, and the main frame cannot be popped while it is on top. A frame can mark
 * keys hidden so that ToString leaves them out.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Garletor.Tools.Chainer.Customisation;

using Wintellect.PowerCollections;

namespace Garletor.Tools.Chainer
{
	class SymbolTableStack : SymbolTable
	{
		readonly SymbolTableFrame mainFrame;
		const string REPORT_CANT_POP_MAIN_DATA = "There are no local symbol tables to remove.";
		const string REPORT_NO_KEY = "Data item '{0}' not found in symbol tables.";
		const string REPORT_TYPE_MISMATCH = "Datastore type mismatch: replacing item {0} of value '{1}' and type {2} with new value '{3}' of type {4}.";

		/// <summary>
		/// Two is only the starting capacity, and the stack grows as frames are pushed.
		/// </summary>
		Stack<SymbolTableFrame> frames = new Stack<SymbolTableFrame>( 2 );
		
		internal SymbolTableStack( SymbolTableFrame initialFrame )
		{
			mainFrame = initialFrame;
			PushFrame( mainFrame );
		}

		public object this[ string key ]
		{
			get
			{
				if( key == null )
				{
					throw new ArgumentNullException( "key" );
				}

				SymbolTableFrame table = FindContainingFrame( key );
				if( table == null )
				{
					throw new KeyNotFoundException( String.Format( REPORT_NO_KEY, key ) );
				}

				return table[ key ];
			}

			set
			{
				if( key == null )
				{
					throw new ArgumentNullException( "key" );
				}
				// An empty key is refused only on write. A read of "" simply searches and throws
				// if nothing holds it.
				if( key == "" )
				{
					throw new KeyNotFoundException( String.Format( REPORT_NO_KEY, key ) );
				}

				SymbolTableFrame table = FindContainingFrame( key );
				if( table == null )
				{
					// Key not found. Add to and use the main frame.
					mainFrame[ key ] = value;
				}
				else
				{
					// Key found. Check type.
					object current = table[ key ];
					// A change of type only raises a warning, and the new value still replaces the
					// old one. Null has no type, so it is never a change of type.
					if( current != null && value != null && current.GetType() != value.GetType() )
					{
						Program.Logger.Log.Warn( String.Format( REPORT_TYPE_MISMATCH, key, current, current.GetType().FullName, value, value.GetType().FullName ) );
					}
					table[ key ] = value;
				}
			}
		}

		public bool ContainsKey( string key )
		{
			if( key == null )
			{
				throw new ArgumentNullException( "key" );
			}

			return FindContainingFrame( key ) != null;
		}

		internal void PushFrame( SymbolTableFrame frame )
		{
			if( frame == null )
			{
				throw new ArgumentNullException( "table" );
			}

			frames.Push( frame );
		}

		internal bool IsTopFrame( SymbolTableFrame frame )
		{
			// The constructor pushes the main frame and PopFrame won't remove it, so Peek always
			// has a frame to return.
			return( frames.Peek() == frame );
		}

		internal void PopFrame()
		{
			if( frames.Peek() == mainFrame )
			{
				throw new InvalidOperationException( REPORT_CANT_POP_MAIN_DATA );
			}
			frames.Pop();
		}

		public override string ToString()
		{
			StringBuilder result = new StringBuilder();

			result.AppendLine( GetType().FullName );
			// The stack enumerates from top to bottom, so inner frames print first, and a shadowed
			// key prints once for each frame that holds it.
			foreach( SymbolTableFrame frame in frames )
			{
				foreach( var item in frame )
				{
					if( !frame.IsHidden( item.Key ) )
					{
						result.AppendLine( item.ToString() );
					}
				}
			}

			return result.ToString().Trim();
		}

		private SymbolTableFrame FindContainingFrame( string key )
		{
			// Returns the innermost frame holding the key. For example, if main has X=1 and a
			// pushed frame has X=2, reading X gives 2 and writing X changes only the pushed frame.
			foreach( SymbolTableFrame frame in frames )
			{
				if( frame.ContainsKey( key ) )
				{
					return frame;
				}
			}
			return null;
		}
	}

	class SymbolTableFrame : Dictionary<string, object>, SymbolTable
	{
		const string REPORT_NO_KEY = "Data item '{0}' not found in symbol table.";
		const string REPORT_BLANK_KEY = "Data item name cannot be blank.";

		/// <summary>
		/// Uses the same case-insensitive comparer as the dictionary, so hiding "Name" also hides
		/// "NAME".
		/// </summary>
		readonly ICollection<string> hiddenItems = new HashSet<string>( StringComparer.CurrentCultureIgnoreCase );

		public SymbolTableFrame()
			: base( StringComparer.CurrentCultureIgnoreCase )
		{ }

		internal bool IsHidden( string key )
		{
			if( key == null )
			{
				throw new ArgumentNullException( "key" );
			}
			if( key == "" )
			{
				throw new ArgumentException( REPORT_BLANK_KEY, "key" );
			}

			// Only keys held in this frame can be queried. Any other key throws here rather than
			// returning false.
			if( !ContainsKey( key ) )
			{
				throw new KeyNotFoundException( String.Format( REPORT_NO_KEY, key ) );
			}

			return hiddenItems.Contains( key );
		}

		internal void Hide( string key )
		{
			if( key == null )
			{
				throw new ArgumentNullException( "key" );
			}
			if( key == "" )
			{
				throw new ArgumentException( REPORT_BLANK_KEY, "key" );
			}

			if( !ContainsKey( key ) )
			{
				throw new KeyNotFoundException( String.Format( REPORT_NO_KEY, key ) );
			}

			if( !IsHidden( key ) )
			{
				hiddenItems.Add( key );
			}
		}
	}
}
