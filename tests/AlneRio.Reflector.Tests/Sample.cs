/*
 * Items reaching each branch of DocumentationKey, from constructors and an indexer to a generic
 * method in a nested generic type.
 */
using System;
using System.Collections.Generic;

// The items that the tests make active.
namespace Sample
{
	public class Calculator
	{
		public int total;

		static Calculator()
		{
		}

		public Calculator()
		{
		}

		/// <summary>
		/// Explicit accessors leave no backing field named Changed for Select to find instead.
		/// </summary>
		public event EventHandler Changed { add { } remove { } }

		public string this[string key] => key;

		public int Add(int a, int b) => a + b;

		public void Fill(int[] values, out string text) => text = null;
	}

	public class Outer
	{
		public class Inner<T>
		{
			public void Put<U>(T value, U[] values, List<string> names)
			{
			}
		}
	}
}
