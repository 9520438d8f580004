/*
 * Shortens an array to its first count elements.
 */
using System;

namespace System.Linq {
	internal static class EnumerableExtensions {
		public static T[] Take<T>(this T[] source, int count) {
			if (count >= source.Length) {
				// Returns the caller's own array, not a copy.
				return source;
			}
			T[] c = new T[count];
			Array.Copy(source, c, count);
			return c;
		}
	}
}
