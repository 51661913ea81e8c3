namespace Zalneza.Common.Enumerations
{
	/// <summary>
	/// Available transaction types.
	/// </summary>
	public enum TransactionTypes
	{
		/// <summary>
		/// Normal Zalneza consumer loan payment.
		/// </summary>
		TT_SCHEDULED,

		/// <summary>
		/// Final payment.
		/// </summary>
		TT_FINAL_PAYMENT,

		/// <summary>
		/// ACH business partner pays one . . . other time loan payment.
		/// </summary>
		TT_ONE_TIME,

		/// <summary>
		/// ACH business partner pays us . . . other time loan payment.
		/// </summary>
		TT_CLIENT_ONE_TIME,

		/// <summary>
		/// ACH we pay a business partner . . . other time loan payment.
		/// </summary>
		TT_ENTITY_ONE_TIME,

		/// <summary>
		/// Invoiced fee.
		/// </summary>
		TT_INVOICED_FEES,

		/// <summary>
		/// Early termination fee.
		/// </summary>
		TT_EARLY_TERMINATION_FEE,

		/// <summary>
		/// Disbursement
		/// </summary>
		TT_DISBURSEMENT,

		/// <summary>
		/// Returns Disbursement.
		/// </summary>
		TT_RETURNS_DISBURSEMENT,

		/// <summary>
		/// Instantaneous payment. (Used by automatic scheduled payers)
		/// </summary>
		TT_INSTANTANEOUS,

		/// <summary>
		/// WebPay Payment.
		/// </summary>
		TT_WEB_PAY,

		/// <summary>
		/// Card Swipe.
		/// </summary>
		TT_CARD_SWIPE,

		/// <summary>
		/// PayMaxx Pay.
		/// </summary>
		TT_PAYMAXX_PAY,

		/// <summary>
		/// Interactive Voice Response Pay.
		/// </summary>
		TT_PHONE_PAY,

		/// <summary>
		/// Text Pay.
		/// </summary>
		TT_SMS_PAY,

		/// <summary>
		/// Return fee.
		/// </summary>
		TT_RETURN_FEE
	}
}
