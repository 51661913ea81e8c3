namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Financial institution account types.
	/// </summary>
	public enum AccountTypes
	{
		/// <summary>
		/// Checking account.
		/// </summary>
		AT_CHECKING,

		/// <summary>
		/// Savings account.
		/// </summary>
		AT_SAVINGS,

		/// <summary>
		/// Prepaid debit card.
		/// </summary>
		AT_PREPAID_DEBIT_CARD,

		/// <summary>
		/// Credit card.
		/// </summary>
		AT_CREDIT_CARD,

		/// <summary>
		/// Debit card.
		/// </summary>
		AT_DEBIT_CARD
	}
}
