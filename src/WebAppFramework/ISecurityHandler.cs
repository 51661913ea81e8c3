/*
 * Renderable that also answers whether a named action is authorized.
 */
namespace Zalneza.Common.WebAppFramework
{
	public interface ISecurityHandler : IRenderable
	{
		bool IsAuthorized(string RequestedAction);
	}
}
