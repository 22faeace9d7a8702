/*
 * Small extension helpers for null-aware checks, null filtering and bulk removal on lists and
 * sequences.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Oblatix.ManicTime.Server
{
	public static class EnumerableExtensions
	{
		public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
		{
			return collection == null || collection.Count == 0;
		}

		public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class
		{
			// The null-forgiving operator only silences the nullability warning; the Where filter
			// is what drops the nulls.
			return source.Where(a => a != null)!;
		}

		public static IEnumerable<T> SkipFirst<T>(this IEnumerable<T> source)
		{
			return source.Skip(1);
		}

		public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
		{
			// Each item removes only its first equal occurrence, and items not in the list are
			// ignored.
			foreach (var item in items)
			{
				list.Remove(item);
			}
		}
	}
}
