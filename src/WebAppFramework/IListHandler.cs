namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// IListHandler is the type by which a page holds a list handler (ListHandlerTemplate).
	/// </summary>
	public interface IListHandler : IRenderable, IWebAware, System.IDisposable
	{
	}
}
