/*
 * Adds AddRange helpers that append each item of a sequence, in order, to an ObservableCollection
 * or a WPF ItemCollection, using one Add call per item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace PhotoCollector
{
	public static class Extensions
	{
		public static void AddRange<T>(this ObservableCollection<T> list, IEnumerable<T> addition)
		{
			// If either argument is null, this throws NullReferenceException before anything is
			// added.
			if (list == null || addition == null)
			{
				throw new NullReferenceException();
			}
			
			foreach (var t in addition)
			{
				list.Add(t);
			}
		}

		public static void AddRange<T>(this ItemCollection list, IEnumerable<T> addition)
		{
			if (list == null || addition == null)
			{
				throw new NullReferenceException();
			}
			
			foreach (var t in addition)
			{
				list.Add(t);
			}
		}
	}
}
