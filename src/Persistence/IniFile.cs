using System;
using System.Collections;
using System.IO;

namespace Zalneza.Common.Persistence
{
	/// <summary>
	/// Implementation of IParameterStore that employs a text file (.ini).
	/// </summary>
	public class IniFile : IParameterStore
	{
		private ArrayList Sections; // Set of all *.ini file's sections.
		private string FileName; // Physical file name to access.

		public IniFile(string FilePath)
		{
			// Constructor...
			FileName = FilePath;
			Sections = new ArrayList();

			// Bootstrap constructor.
			ParseDocument();
		}

		~IniFile()
		{
			// Destructor...
			if (Sections != null)
				Sections.Clear();

			Sections = null;
		}

		public string ReadString(string Section, string Key, string Default)
		{
			return (FindSection(Section).ReadString(Key, Default));
		}

		public int ReadInteger(string Section, string Key, int Default)
		{
			return (FindSection(Section).ReadInteger(Key, Default));
		}

		public ICollection ReadSection(string Section)
		{
			return (FindSection(Section).Params());
		}

		public ICollection ReadSectionKeys(string Section)
		{
			return (FindSection(Section).Keys());
		}

		public ICollection ReadSectionValues(string Section)
		{
			return (FindSection(Section).Values());
		}

		public void WriteString(string Section, string Key, string Value)
		{
			SaveParameter(Section, Key, Value);
			FindSection(Section).WriteString(Key, Value);
		}

		private Section FindSection(string Name)
		{
			IEnumerator AnItemEnumerator = Sections.GetEnumerator();

			while (AnItemEnumerator.MoveNext())
			{
				if (((Section)(AnItemEnumerator.Current)).SectionName == Name)
				{
					return ((Section)(AnItemEnumerator.Current));
				}
			}

			return ((Section)(Sections[Sections.Add(new Section(Name))]));
		}

		private void ParseDocument()
		{
			FileStream aFileStream = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Read);
			StreamReader AStreamReader = new StreamReader(aFileStream);

			string DataLine = "";
			string CurrentSection = "";

			while ((DataLine = AStreamReader.ReadLine()) != null)
			{
				if (!DataLine.StartsWith("#"))
				{
					if (DataLine.StartsWith("[") && DataLine.EndsWith("]"))
					{
						CurrentSection = ParseSection(DataLine);
						Sections.Add(new Section(CurrentSection));
					}
					else if (DataLine.IndexOf("=") > 0)
					{
						ParseNameValue(DataLine, CurrentSection);
					}
				}
			}

			AStreamReader.Close();
			aFileStream.Close();
		}

		private String ParseSection(string Line)
		{
			return (Line.Substring(1, Line.Length - 2));
		}

		private void ParseNameValue(string Line, string Section)
		{
			string[] Tokens = Line.Split(new char[] { '=' }, 2);

			if (Tokens.Length == 2)
			{
				FindSection(Section).WriteString(Tokens[0], Tokens[1]);
			}
		}

		private void SaveParameter(string Section, string Key, string Value)
		{
			string NewBuffer = LoadBuffer();
			int SectionPos;

			if ((SectionPos = NewBuffer.IndexOf("[" + Section + "]")) >= 0)
			{
				int SectionEndPos = ((NewBuffer.IndexOf(']', SectionPos + 1) > 0) ? NewBuffer.IndexOf(']', SectionPos + 1) + 1 : NewBuffer.Length - 1);
				int NextSectionPos = ((NewBuffer.IndexOf('[', SectionPos + 1) > 0) ? NewBuffer.IndexOf('[', SectionPos + 1) + 1 : NewBuffer.Length - 1);

				int KeyPos;

				// The key is matched at the start of its line, so a longer key ending in it is not hit.
				if ((KeyPos = NewBuffer.IndexOf("\n" + Key + "=", SectionPos, NextSectionPos - SectionPos + 1)) > 0)
				{
					KeyPos += 1;
					int LineEndPos = NewBuffer.IndexOf(Environment.NewLine, KeyPos);
					NewBuffer = NewBuffer.Remove(KeyPos, (LineEndPos >= 0 ? LineEndPos : NewBuffer.Length) - KeyPos);
					NewBuffer = NewBuffer.Insert(KeyPos, Key + "=" + Value);
				}
				else
				{
					NewBuffer = NewBuffer.Insert(SectionEndPos, Environment.NewLine + Key + "=" + Value);
				}
			}
			else
			{
				NewBuffer = NewBuffer + Environment.NewLine + "[" + Section + "]" + Environment.NewLine + Key + "=" + Value + Environment.NewLine;
			}

			SaveBuffer(NewBuffer);

			NewBuffer = null;
		}

		private string LoadBuffer()
		{
			FileStream aFileStream = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.Read);
			StreamReader AStreamReader = new StreamReader(aFileStream);

			string RetVal = AStreamReader.ReadToEnd();

			AStreamReader.Close();
			aFileStream.Close();

			return RetVal;
		}

		private void SaveBuffer(string ABuffer)
		{
			FileStream aFileStream = new FileStream(FileName, FileMode.Truncate);
			StreamWriter AStreamWriter = new StreamWriter(aFileStream);

			AStreamWriter.Write(ABuffer);
			AStreamWriter.Close();
			aFileStream.Close();
		}

		/**
		 * Tests if the given AStore object is *.ini file.
		 */
		public static bool IsAnIniFile(object AStore)
		{
			// We'll dissect the input and peel away the beef, ahi?
			string StoreName = AStore.ToString();

			// The easiest way to reject a bogus file is to see if its
			// parental directory exists.  If not, then it matters not wether 
			// the requested file exists as the constructor will be come very
			// ill if the directory doesn't exist.
			string StoreDirectory = Path.GetDirectoryName(StoreName);

			if (Directory.Exists(StoreDirectory))
			{
				// We need to ascertain wether the file exists.  if it does not
				// exist, it doesn't hurt as the constructor will create it.

				if (!File.Exists(StoreName))
				{
					return true;
				}
				else
				{
					return (MeetsRequirements(StoreName)); // File exists.  Take a look.
				}
			}
			else
			{
				return false; // Directory doesn't exist != file cannot exist.
			}
		}

		/**
		 * Checks if an *.ini file is our kind of *.ini file.
		 */
		private static bool MeetsRequirements(string Path)
		{
			bool OK = false;

			FileStream aFileStream = new FileStream(Path, FileMode.OpenOrCreate, FileAccess.Read);
			StreamReader AStreamReader = new StreamReader(aFileStream);

			try
			{
				string Line = "";

				while ((Line = AStreamReader.ReadLine()) != null)
				{
					OK = ((Line.Trim().Length == 0)
						|| ((Line.StartsWith("[") && Line.EndsWith("]")))
						|| (Line.StartsWith("#"))
						|| (Line.IndexOf("=") > 0))
						? true
						: false;

					// Short of the most idiotic test ever conceived, it is
					// difficult to impossible for an emploee of this enterprise
					// to produce a false positive result based on the
					// above-array checks.
					//
					if (!OK)
					{
						break;
					}
				}
			}

			finally
			{
				AStreamReader.Close();
				AStreamReader = null;

				aFileStream.Close();
				aFileStream = null;
			}

			return OK;
		}
	}
}
