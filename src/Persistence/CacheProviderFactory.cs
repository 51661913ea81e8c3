/*
 * Hands out ICacheProvider objects through one lazily created instance.
 */
using System;

namespace Zalneza.Common.Persistence
{
	/// <summary>
	/// Handler for ICacheProviders.
	/// </summary>
	public sealed class CacheProviderFactory
	{
		static CacheProviderFactory Instance;

		// Cannot instantiate directly.
		CacheProviderFactory() {}

		public static CacheProviderFactory DefaultInstance()
		{
			if (Instance == null)
			{
				Instance = new CacheProviderFactory();
			}

			return Instance;
		}

		public ICacheProvider AcquireCacheProvider()
		{
			return this.AcquireCacheProvider( null );
		}

		public ICacheProvider AcquireCacheProvider(string Type)
		{
			ICacheProvider ACacheProvider = null;

			// Null becomes empty so ToLower below cannot throw.
			Type = ( !string.IsNullOrEmpty( Type ) ? Type : string.Empty );

			// Every value, known or not, reaches the default label, so each call returns a new
			// FileCacheProvider that reads its path from configuration.
			switch (Type.ToLower())
			{
				case "file":
				case "filebasedcacheprovider":
				default:
					ACacheProvider = new FileCacheProvider();
					break;
			}

			if (ACacheProvider == null)
			{
				throw new ArgumentException(String.Format("{0} could not locate an interface based on the type ({1}) specified.", GetType().Name, Type), Type);
			}

			else
				return ACacheProvider;
		}
	}
}
