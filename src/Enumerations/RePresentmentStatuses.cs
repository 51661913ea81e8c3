namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Available RePresentment statuses.
	/// </summary>
	public enum RePresentmentStatuses
	{
		/// <summary>
		/// Active.
		/// </summary>
		RS_ACTIVE,

		/// <summary>
		/// Paid
		/// </summary>
		RS_PAID,

		/// <summary>
		/// Cancelled.
		/// </summary>
		RS_CANCELLED
	}
}
