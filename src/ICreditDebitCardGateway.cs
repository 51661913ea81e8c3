/*
 * Defines a wrapper for a card payment processor. Each operation takes a payment id plus a
 * merchant id, key and misc value, and reports only a bool. Further detail comes from the Acquire
 * methods: raw response, authorization id, approval code, alternate reference and last error.
 */
using System;

namespace Zalneza.Common
{
	/// <summary>
	/// Common object wrapper for class libraries that interface with credit transaction processors.
	/// </summary>
	public interface ICreditDebitCardGateway : IDisposable
	{
		/// <summary>
		/// Takes full card and billing details; AuthorizeAndSettle takes the same list.
		/// </summary>
		bool AuthorizeOnly(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string CardNumber
			, DateTime ExpiryDate
			, Decimal Amount
			, string CVVCVCCode
			, string CustomerFirstOrCompanyName
			, string CustomerLastName
			, string CustBillAddress
			, string CustBillCity
			, string CustBillState
			, string CustBillZip
			, string Description
			, string InvoiceNumber
			);

		bool AuthorizeAndSettle(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string CardNumber
			, DateTime ExpiryDate
			, Decimal Amount
			, string CVVCVCCode
			, string CustomerFirstOrCompanyName
			, string CustomerLastName
			, string CustBillAddress
			, string CustBillCity
			, string CustBillState
			, string CustBillZip
			, string Description
			, string InvoiceNumber
			);

		/// <summary>
		/// Same details as AuthorizeAndSettle plus TrackIData and TrackIIData.
		/// </summary>
		bool CardPresent(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string TrackIData
			, string TrackIIData
			, string CardNumber
			, DateTime ExpiryDate
			, Decimal Amount
			, string CVVCVCCode
			, string CustomerFirstOrCompanyName
			, string CustomerLastName
			, string CustBillAddress
			, string CustBillCity
			, string CustBillState
			, string CustBillZip
			, string Description
			, string InvoiceNumber
			);

		/// <summary>
		/// Needs no card data; the earlier transaction is named by AuthorizationId, with the Amount
		/// to settle.
		/// </summary>
		bool SettlePriorAuthorizeOnly(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string AuthorizationId
			, Decimal Amount
			);

		/// <summary>
		/// Takes an AuthorizationId supplied by the caller, together with card and billing details
		/// but no CVV or last name.
		/// </summary>
		bool CaptureVoiceAuthorization(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string CardNumber
			, DateTime ExpiryDate
			, Decimal Amount
			, string CustomerFirstOrCompanyName
			, string CustBillAddress
			, string CustBillCity
			, string CustBillState
			, string CustBillZip
			, string AuthorizationId
			);

		/// <summary>
		/// Names the earlier transaction by AuthorizationId and card number, for the given Amount.
		/// </summary>
		bool Refund(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string AuthorizationId
			, string CardNumber
			, Decimal Amount
			);

		/// <summary>
		/// Takes no amount; the transaction is named by AuthorizationId and AlternateReference.
		/// </summary>
		bool Void(
			string PaymentId
			, string MerchantId
			, string MerchantKey
			, string MerchantMisc
			, string AuthorizationId
			, string AlternateReference
			);

		string AcquireRawResponse();
		string AcquireAuthorizationId();
		string AcquireApprovalCode();
		string AcquireAlternateReference();
		string AcquireLastError();
	}
}
