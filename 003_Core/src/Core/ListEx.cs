/*
 * Search helpers for List<T> that accept a null list and treat it as empty: FindIndex then returns
 * -1, FindAll returns a new empty list, and Find returns default(T).
 */
using System;
using System.Collections.Generic;

namespace Core
{
	public static class ListEx
	{
		public static int FindIndex<T>(List<T> list, Predicate<T> match)
		{
			if (list != null)
			{
				for (int i = 0; i < list.Count; i++)
				{
					if (match(list[i]))
					{
						return i;
					}
				}
			}
			return -1;
		}

		public static List<T> FindAll<T>(List<T> list, Predicate<T> match)
		{
			List<T> result = new List<T>();
			if (list != null)
			{
				foreach (T current in list)
				{
					if (match(current))
					{
						result.Add(current);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// A match on an element equal to default(T) returns the same value as no match at all.
		/// </summary>
		public static T Find<T>(List<T> list, Predicate<T> match)
		{
			if (list != null)
			{
                foreach (T t in list)
                {
                    if (match(t))
                    {
                        return t;
                    }
                }
			}
			return default(T);
		}
	}
}
