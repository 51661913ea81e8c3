namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Available payment frequencies.
	/// </summary>
	public enum PaymentFrequencies
	{
		/// <summary>
		/// Never.  Used solely by transaction loader and processing.
		/// </summary>
		PF_NEVER,

		/// <summary>
		/// Weekly
		/// </summary>
		PF_WEEKLY,

		/// <summary>
		/// BiWeekly.
		/// </summary>
		PF_BI_WEEKLY,

		/// <summary>
		/// Monthly
		/// </summary>
		PF_MONTHLY,

		/// <summary>
		/// Monthly; Weekday Position
		/// </summary>
		PF_MONTHLY_WEEKDAY_POSITION,

		/// <summary>
		/// Semi-Monthly.
		/// </summary>
		PF_SEMI_MONTHLY,

		/// <summary>
		/// Semi-Monthly; Custom Days
		/// </summary>
		PF_SEMI_MONTHLY_CUSTOM_DAYS,

		/// <summary>
		/// Quarterly.
		/// </summary>
		PF_QUARTERLY,

		/// <summary>
		/// Annually.
		/// </summary>
		PF_ANNUALY,

		/// <summary>
		/// Semi-Annually.
		/// </summary>
		PF_SEMI_ANNUALLY,

		/// <summary>
		/// Thirty Day Fixed
		/// </summary>
		PF_THIRTY_DAY_FIXED

	}
}
