using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework;

/// <summary>
/// The one place where the site's pages turn the request's encoded type parameter into the
/// library's handler for it.
/// </summary>
public static class Handlers
{
	public static IDataHandler AcquireDataHandler(string EncodedType)
	{
		switch (Utilities.Decode(EncodedType ?? string.Empty))
		{
			case "module": return new Module();
		}
		return null;
	}

	public static IListHandler AcquireListHandler(string EncodedType)
	{
		switch (Utilities.Decode(EncodedType ?? string.Empty))
		{
			case "module": return new ModuleList();
		}
		return null;
	}
}
