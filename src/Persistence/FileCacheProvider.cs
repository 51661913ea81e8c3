using System;
using System.Configuration;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalneza.Common.Persistence
{
	public class FileCacheProvider : ICacheProvider
	{
		// Enable or disable caching.
		const bool CACHE_ENABLED = true;

		private string CachePath;

		public FileCacheProvider() : this(ConfigurationManager.AppSettings[ "cache.path.default" ]) {}

		public FileCacheProvider(string APath)
		{
			CachePath = APath;

			if (!Directory.Exists(CachePath))
			{
				CachePath = Path.GetTempPath();
			}
		}

		public bool HasExpired(string Name, CachePeriods ACachePeriod)
		{
			if ( File.Exists( CachePath + Name ) )
				return ( DateTime.Now > File.GetLastWriteTime( CachePath + Name ).AddSeconds( (double) ACachePeriod ) );

			else
				return true;
		}

		public void Write(string Name, object Contents)
		{
			Stream CachedData = null;

			try
			{
				CachedData = File.Open(CachePath + Name, FileMode.Create);
				BinaryFormatter Serializer = new BinaryFormatter();
				Serializer.Serialize(CachedData, Contents);
			}

			catch (IOException)
			{
			}

			finally
			{
				if (CachedData != null)
					CachedData.Close();
			}
		}

		public object Read(string Name)
		{
			Stream CachedData = null;
			object CachedContents = null;

			try
			{
				CachedData = File.Open(CachePath + Name, FileMode.Open);

				// Get the contents of the stored object
				BinaryFormatter Serializer = new BinaryFormatter();
				CachedContents = Serializer.Deserialize(CachedData);
			}

			catch (IOException)
			{
			}

			finally
			{
				if (CachedData != null)
				{
					CachedData.Close();
				}
			}

			return CachedContents;
		}

		public object Discard(string Name)
		{
			object ReturnVal = null;
			string Filter = Path.GetFileName( Name );

			try
			{
				foreach ( string CachedFile in Directory.GetFiles( CachePath, Filter ) )
				{
					File.Delete( CachedFile );
				}
			}

			catch (Exception)
			{
			}

			return ReturnVal;
		}
	}
}
