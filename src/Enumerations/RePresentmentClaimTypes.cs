namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Available RePresentment claim types.
	/// </summary>
	public enum RePresentmentClaimTypes
	{
		/// <summary>
		/// Payment.
		/// </summary>
		RCT_PAYMENT,

		/// <summary>
		/// Fee.
		/// </summary>
		RCT_FEE
	}
}
