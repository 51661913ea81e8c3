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
			case "option": return new Option();
			case "role": return new Role();
			case "action": return new Action();
			case "notification": return new Zalneza.Common.WebAppFramework.Mail.Notification();
			case "notificationcategory": return new Zalneza.Common.WebAppFramework.Mail.NotificationCategory();
		}
		return null;
	}

	public static IListHandler AcquireListHandler(string EncodedType)
	{
		switch (Utilities.Decode(EncodedType ?? string.Empty))
		{
			case "module": return new ModuleList();
			case "option": return new OptionList();
			case "role": return new RoleList();
			case "action": return new ActionList();
		}
		return null;
	}
}
