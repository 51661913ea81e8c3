/*
 * Disposable handler whose Acquire returns an XmlDocument, with a Discard.
 */
using System;
using System.Xml;

namespace Zalneza.Common.WebAppFramework.Collection
{
	public interface ICollectionHandler : IDisposable
	{
		XmlDocument Acquire();
		void Discard();
	}
}
