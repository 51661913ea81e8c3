/*
 * Defines posting a message, optionally tagged with an originator and an error flag.
 */
namespace Zalneza.Common
{
	public interface ITranscribe
	{
		void PostEntry(string Message, string Originator, bool IsError);
		void PostEntry(string Message, string Originator);
		void PostEntry(string Message, bool IsError);
		void PostEntry(string Message);
	}
}
