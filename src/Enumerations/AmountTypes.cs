namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Amount types.
	/// </summary>
	public enum AmountTypes
	{
		/// <summary>
		/// Credit.
		/// </summary>
		AMTT_CREDIT,

		/// <summary>
		/// Debit.
		/// </summary>
		AMTT_DEBIT
	}
}
