namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Account sources.
	/// </summary>
	public enum AccountSources
	{
		/// <summary>
		/// Organic.
		/// </summary>
		AS_ORGANIC,

		/// <summary>
		/// PayMaxx Pay.
		/// </summary>
		AS_PAYMAXX_PAY
	}
}
