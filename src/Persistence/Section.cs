/*
 * Holds one ini section's key/value pairs in a Hashtable; IniFile fills it while parsing and
 * updates it on writes.
 */
using System;
using System.Collections;

namespace Zalneza.Common.Persistence
{
	/// <summary>
	/// Abstraction of an *.ini file section.
	/// </summary>
	public class Section
	{
		public string SectionName;
		private Hashtable KeysAndValues;

		public Section(string Name)
		{
			SectionName = Name;
			KeysAndValues = new Hashtable();
		}

		/// <summary>
		/// Returns the live table, so changes the caller makes alter the section.
		/// </summary>
		public Hashtable Params()
		{
			return KeysAndValues;
		}

		public ICollection Keys()
		{
			return KeysAndValues.Keys;
		}

		public ICollection Values()
		{
			return KeysAndValues.Values;
		}

		public string ReadString(string Name, string Default)
		{
			if (!KeysAndValues.ContainsKey(Name))
			{
				return Default;
			}

			return KeysAndValues[Name].ToString();
		}

		public int ReadInteger(string Name, int Default)
		{
			if (!KeysAndValues.ContainsKey(Name))
			{
				return Default;
			}

			// The default applies only to a missing key; stored text that is not a number, such as
			// "abc", makes Convert.ToInt32 throw FormatException.
			return (Convert.ToInt32(ReadString(Name, Default.ToString())));
		}

		public void WriteString(string Name, string Value)
		{
			// Adds or replaces, so a duplicate key keeps the last value; keys compare
			// case-sensitively.
			if (KeysAndValues.ContainsKey(Name))
			{
				KeysAndValues[Name] = Value;
			}
			else
			{
				KeysAndValues.Add(Name, Value);
			}
		}

		public override string ToString()
		{
			string Buffer = "[" + SectionName + "]" + Environment.NewLine;
			IEnumerator KeyIterator = Keys().GetEnumerator();

			while (KeyIterator.MoveNext())
			{
				// Pairs come out in Hashtable order, not the order they were written.
				Buffer = Buffer + KeyIterator.Current.ToString() + "=" + KeysAndValues[KeyIterator.Current.ToString()] + Environment.NewLine;
			}

			return Buffer;
		}
	}
}
