/*
 * Defines preferences stored by namespace and key: assign, read, discard, and reset one namespace
 * or all.
 */
using System;

namespace Zalneza.Common.WebAppFramework
{
	public interface IPreferenceHandler : IDisposable
	{
		bool Assign(
			string Namespace,
			string Key,
			object Value
			);

		object Acquire(
			string Namespace,
			string Key
			);

		bool Discard(
			string Namespace,
			string Key
			);

		bool Reset();

		bool Reset(
			string Namespace
			);
	}
}
