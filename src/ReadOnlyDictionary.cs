using System.Collections.Generic;

using Wintellect.PowerCollections;

namespace Garletor.Tools.Chainer
{
	/// <summary>
	/// Read-only view over another dictionary, without copying, so later changes to the wrapped
	/// dictionary show through. Only lookup, count and enumeration are forwarded, and the base
	/// class builds the rest on these.
	/// </summary>
	public class ReadOnlyDictionary<KeyType, ValueType> : ReadOnlyDictionaryBase<KeyType, ValueType>
	{
		/// <summary>
		/// Constructor that wraps a given mutable dictionary to provide
		/// read only access.
		/// </summary>
		/// <param name="dict">Mutable dictionary being wrapped.</param>
		public ReadOnlyDictionary( IDictionary<KeyType, ValueType> dict )
		{
			wrapped = dict;
		}

		public override bool TryGetValue( KeyType key, out ValueType value )
		{
			return wrapped.TryGetValue( key, out value );
		}

		public override int Count
		{
			get
			{
				return wrapped.Count;
			}
		}

		public override IEnumerator<KeyValuePair<KeyType, ValueType>> GetEnumerator()
		{
			return wrapped.GetEnumerator();
		}

		readonly IDictionary<KeyType, ValueType> wrapped;
	}
}
