/*
 * Defines an action journal: PostEntry records an action id and narrative, optionally with a
 * Severity. Affected fields with values and DbTypes, and undo instructions, can be attached, plus
 * Reset.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Define a enterprise actions journal API endpoint.
	/// </summary>
	public interface IActionJournal
	{
		bool PostEntry(
			string ActionId,
			string Narrative
			);

		bool PostEntry(
			string ActionId,
			string Narrative,
			Severity EntrySeverity
			);

		void AppendAffectedItem(
			string FieldName,
			Object Value,
			DbType Type
			);

		void AssignUndoable(
			string Narrative,
			List<string> Instructions
			);

		void Reset();
	}
}
