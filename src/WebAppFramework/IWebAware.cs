/*
 * Supplies HTML head markup, optionally through an ITransform, and acts on an IBreadCrumbAdapter
 * via AdornCrumb.
 */
namespace Zalneza.Common.WebAppFramework
{
	public interface IWebAware
	{
		string AcquireHTMLHead();
		string AcquireHTMLHead( Zalneza.Common.WebAppFramework.Transform.ITransform ATransformer );
		void AdornCrumb(IBreadCrumbAdapter AnIBreadCrumbAdapter);
	}
}
