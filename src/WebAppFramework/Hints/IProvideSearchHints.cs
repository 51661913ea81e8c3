/*
 * Disposable provider whose AcquireHints returns search hints as one string.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Hints
{
	public interface IProvideSearchHints : IDisposable
	{
		string AcquireHints();
	}
}
