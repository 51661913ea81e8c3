/*
 * Renderable breadcrumb trail built with Add, optionally marking a root crumb or URL.
 */
using System;

namespace Zalneza.Common.WebAppFramework
{
	public interface IBreadCrumbAdapter : IRenderable, IDisposable
	{
		void Add(string Narrative);
		void Add(string Narrative, bool IsRootCrumb);
		void Add(string Narrative, bool IsRootCrumb, string AUrl);
		string Root();
		void Discard();
	}
}
