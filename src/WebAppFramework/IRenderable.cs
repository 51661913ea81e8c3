/*
 * Defines objects that render to a string, optionally through an ITransform.
 */
namespace Zalneza.Common.WebAppFramework
{
	public interface IRenderable
	{
		string Render();
		string Render( Zalneza.Common.WebAppFramework.Transform.ITransform ATransformer );
	}
}
