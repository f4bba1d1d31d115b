using System;
using System.Collections.Generic;
using System.Linq;

namespace DortaRa.StdEx
{
	public static class Extensions
	{
		/// <summary>
		/// Writes items over the list from index on, appending what runs past its end; the items
		/// written over go into replaced.
		/// </summary>
		public static void ReplaceRange<T>( this List<T> list, int index, IEnumerable<T> items, ref PooledList<T> replaced )
		{
			replaced ??= ListPool<T>.Shared.Rent();
			foreach( var it in items.ToList() )
			{
				if( index < list.Count )
				{
					replaced.Add( list[index] );
					list[index] = it;
				}
				else list.Add( it );
				index++;
			}
		}

		public static T Pop<T>( this List<T> list )
		{
			var last = list[list.Count - 1];
			list.RemoveAt( list.Count - 1 );
			return last;
		}

		/// <summary>
		/// The type's name as written in C#, generic arguments included: List&lt;Int32&gt;.
		/// </summary>
		public static string GetFriendlyName( this Type type )
		{
			if( !type.IsGenericType ) return type.Name;
			var name = type.Name.Substring( 0, type.Name.IndexOf( '`' ) );
			return $"{name}<{string.Join( ", ", type.GetGenericArguments().Select( GetFriendlyName ) )}>";
		}

		public static V GetOrAddNew<K, V>( this IDictionary<K, V> dict, K key ) where V : new()
		{
			if( !dict.TryGetValue( key, out var value ) ) dict[key] = value = new V();
			return value;
		}
	}
}
