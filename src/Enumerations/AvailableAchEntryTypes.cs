namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Available ACH entry types.
	/// </summary>
	public enum AvailableAchEntryTypes
	{
		/// <summary>
		/// Prearranged payment.
		/// </summary>
		AET_PREARRANGED_PAYMENT,

		/// <summary>
		/// Web-initiated.
		/// </summary>
		AET_WEB_INITIATED,

		/// <summary>
		/// Telephone-initiated.
		/// </summary>
		AET_TELEPHONE_INITIATED,

		/// <summary>
		/// Corporate.
		/// </summary>
		AET_CORPORATE,

		/// <summary>
		/// Back-office conversion.
		/// </summary>
		AET_BACK_OFFICE_CONVERSION
	}
}
