using System;
using System.Configuration;
using System.Reflection;

namespace Tests
{
    /// <summary>
    /// Under Mono, System.Web's first HttpUtility.UrlEncode in the test AppDomain swaps the process's
    /// configuration system for its web one, which holds none of app.config's settings. Test classes
    /// that call the library in-process call Keep() first: the client configuration system is put back, once.
    /// </summary>
    public static class AppConfig
    {
        static AppConfig()
        {
            System.Web.HttpUtility.UrlEncode(" ");
            var Field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var Client = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            if (Field != null && Client != null) Field.SetValue(null, Activator.CreateInstance(Client, true));
        }

        public static void Keep() { }
    }
}
