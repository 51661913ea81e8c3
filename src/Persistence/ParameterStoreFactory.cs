namespace Zalneza.Common.Persistence
{
	public sealed class ParameterStoreFactory
	{
		static ParameterStoreFactory Instance;

		// Cannot instantiate directly.
		ParameterStoreFactory() {}

		public static ParameterStoreFactory DefaultInstance()
		{
			if (Instance == null)
			{
				Instance = new ParameterStoreFactory();
			}

			return Instance;
		}

		/**
		 * Locates an applicable IParameterStore based on the given source.
		 */
		public IParameterStore GetStore(object AStore)
		{
			if (IniFile.IsAnIniFile(AStore))
			{
				return new IniFile(AStore.ToString());
			}

			return null;
		}
	}
}
