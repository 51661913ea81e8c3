/*
 * Caches serializable objects as one binary file per name, in a directory taken from the
 * cache.path.default app setting or the system temp path. HasExpired judges age by the file's last
 * write time. Write replaces the file, Read deserializes it through a binder limited to cached
 * types, and Discard deletes matching files.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Zalneza.Common.Persistence
{
	public class FileCacheProvider : ICacheProvider
	{
		private string CachePath;

		public FileCacheProvider() : this(ConfigurationManager.AppSettings[ "cache.path.default" ]) {}

		public FileCacheProvider(string APath)
		{
			// Names are appended to CachePath with no separator, so a configured path needs a
			// trailing one; Path.GetTempPath supplies it.
			CachePath = APath;

			// A missing setting or a missing directory falls back to the temp path.
			if (!Directory.Exists(CachePath))
			{
				CachePath = Path.GetTempPath();
			}
		}

		public bool HasExpired(string Name, CachePeriods ACachePeriod)
		{
			// Example: SHORT_CACHE_PERIOD is 660 seconds, so a file written at 10:00 expires after
			// 10:11; a missing file always counts as expired.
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
				// FileMode.Create overwrites the previous entry; only IOException is swallowed, so
				// contents that cannot be serialized still throw.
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
				// A missing file gives null, since its exception is an IOException; a refused type
				// throws SerializationException.
				CachedData = File.Open(CachePath + Name, FileMode.Open);

				// Get the contents of the stored object; only the types the cache writes are read back
				BinaryFormatter Serializer = new BinaryFormatter();
				Serializer.Binder = new CachedTypesBinder();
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
			// Only the file-name part is used, as a search pattern, so wildcards remove several
			// entries; any failure is ignored and null is always returned.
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

		/// <summary>
		/// Binds only what the library writes to the cache: strings, primitives, lists and arrays of
		/// them, and the library's own serializable types. Any other type in a cache file is refused.
		/// </summary>
		private sealed class CachedTypesBinder : SerializationBinder
		{
			public override Type BindToType(string AssemblyName, string TypeName)
			{
				Type CachedType = Type.GetType(TypeName + ", " + AssemblyName);

				if (!IsCachedType(CachedType))
					throw new SerializationException("The cache file holds a type the cache does not write: " + TypeName);

				return CachedType;
			}

			private static bool IsCachedType(Type AType)
			{
				if (AType == null)
					return false;

				if (AType.IsArray)
					return IsCachedType(AType.GetElementType());

				if (AType.IsGenericType && AType.GetGenericTypeDefinition() == typeof(List<>))
					return IsCachedType(AType.GetGenericArguments()[0]);

				// Example: List<int> and string[] pass, while decimal, DateTime and Dictionary
				// types are refused, since none is primitive, string, a list, an array or from
				// this assembly.
				return AType.IsPrimitive || AType == typeof(string) || AType.Assembly == typeof(FileCacheProvider).Assembly;
			}
		}
	}
}
