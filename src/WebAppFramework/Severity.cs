/*
 * Four severity levels, 0 to 3, that IActionJournal.PostEntry can take.
 */
namespace Zalneza.Common.WebAppFramework
{
	public enum Severity
	{
		None = 0,
		Informational = 1,
		Warning = 2,
		Error = 3
	}
}
