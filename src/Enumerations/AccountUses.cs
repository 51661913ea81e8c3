namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Account uses.
	/// </summary>
	public enum AccountUses
	{
		/// <summary>
		/// Default account.
		/// </summary>
		AU_DEFAULT,

		/// <summary>
		/// Debit only.
		/// </summary>
		AU_DEBIT_ONLY,

		/// <summary>
		/// Billing.
		/// </summary>
		AU_BILLING
	}
}
