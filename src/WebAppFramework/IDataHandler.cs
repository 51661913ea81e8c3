namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// IDataHandler is the type by which a page holds an edit handler (DataHandlerTemplate).
	/// </summary>
	public interface IDataHandler : IPersistent, IRenderable, IWebAware, System.IDisposable
	{
	}
}
