/*
 * Defines settings grouped in sections: read strings or integers with caller defaults, list a
 * section's pairs, keys or values, and write one key.
 */
using System.Collections;

namespace Zalneza.Common.Persistence
{
	public interface IParameterStore
	{
		string ReadString( string Section, string Key, string Default );
		int ReadInteger( string Section, string Key, int Default );
		ICollection ReadSection( string Section );
		ICollection ReadSectionKeys( string Section );
		ICollection ReadSectionValues( string Section );
		void WriteString( string Section, string Key, string Value );
	}
}
