namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Any new transaction status should not conflict with any code refereced in ACH tables.  See xref_ach_codes
	/// </summary>
	public enum TransactionStatuses
	{
		/// <summary>
		/// Pending.
		/// </summary>
		TS_PENDING,

		/// <summary>
		/// Submitted to the data processor.
		/// </summary>
		TS_SUBMITTED,

		/// <summary>
		/// Accepted by the data processor.
		/// </summary>
		TS_ACCEPTED,

		/// <summary>
		/// NSF ACH return
		/// </summary>
		TS_NSF,

		/// <summary>
		/// ACH return K.V.S.
		/// </summary>
		TS_INVALID,

		/// <summary>
		/// Deleted.
		/// </summary>
		TS_DELETED,

		/// <summary>
		/// Refunded.
		/// </summary>
		TS_REFUNDED,

		/// <summary>
		/// Voided
		/// </summary>
		TS_VOIDED,

		/// <summary>
		/// Transaction has novel representation in the transaction ledger.
		/// </summary>
		TS_RE_PRESENTED

	}
}
