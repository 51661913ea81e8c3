/*
 * Builds one mail message in memory and writes it to a database queue through the SP_Queue_Message
 * stored procedure on the connection passed to the constructor. Callers first set subject, body,
 * sender and content type with Initialize. They then add recipients, a reply-to address and
 * attachments, and call Enqueue, which returns the procedure's scalar result as a string or null.
 * Initialize clears every recipient and attachment first, so it must come before the Add calls.
 * Addresses are checked with the "expression" validator's VRE_EMAIL rule, and rejected ones are
 * not counted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text.RegularExpressions;

using Zalneza;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Validate;

namespace Zalneza.Common.WebAppFramework.Mail
{
	public class MessageQueueAdapter : IQueueMessages
	{
		#region Private and internal fields declarations. 

		private const string DEFAULT_CONTENT_TYPE = "text/plain";
		private const string HTML_CONTENT_TYPE = "text/html";
		/// <summary>
		/// Splits the string given to AddRecipient; Enqueue joins every list with a literal comma
		/// instead.
		/// </summary>
		private const char EMAIL_ADDRESS_SEPARATOR = ',';

		private string Originator;
		private string Subject;
		private string Contents;
		private string ContentType;
		private List<string> ToRecipients;
		private List<string> CcRecipients;
		private List<string> BccRecipients;
		private string ReplyToAddress;
		private List<string> Attachments;

		/// <summary>
		/// The connection belongs to the caller: nothing here opens, closes or disposes it, and
		/// Enqueue does nothing while it is null.
		/// </summary>
		private IDbConnection ADataView;

		#endregion

		#region Construction and Disposal methods.

		public MessageQueueAdapter(IDbConnection ADataView)
		{
			this.ADataView = ADataView;

			// Reset allocates the recipient and attachment lists, so later methods can rely on
			// them being non-null.
			this.Reset();
		}

		public void Dispose()
		{
			this.Reset();
		}

		#endregion

		#region Public member methods.

		public void Initialize(string Subject, string Contents)
		{
			this.Initialize(null, Subject, Contents, null);
		}

		public void Initialize(string Originator, string Subject, string Contents)
		{
			this.Initialize(Originator, Subject, Contents, null);
		}

		public void Initialize(string Originator, string Subject, string Contents, string ContentType)
		{
			this.Reset();

			this.Originator = Originator;
			this.Subject = Subject;
			this.Contents = Contents;
			// A null or empty type is inferred from the body, so Contents must be assigned before
			// this line.
			this.ContentType = !string.IsNullOrEmpty(ContentType) ? ContentType : this.DetermineContentType();
		}

		private string DetermineContentType()
		{
			// Matches an opening or closing html, head, title or body tag in any case. For example
			// "<p>Hi</p>" gives text/plain, while "<BODY>Hi" or "</html>" gives text/html.
			return (string.IsNullOrEmpty(this.Contents) || Regex.Matches(this.Contents, "</?(html|head|title|body)\\b", RegexOptions.IgnoreCase).Count <= 0 ? MessageQueueAdapter.DEFAULT_CONTENT_TYPE : MessageQueueAdapter.HTML_CONTENT_TYPE);
		}

		public int AddRecipients(List<string> EmailAddresses, EmailRecipientTypes Type)
		{
			return(this.AddRecipients(EmailAddresses, Type, false));
		}

		public int AddRecipients(List<string> EmailAddresses, EmailRecipientTypes Type, bool Replace)
		{
			int count = 0;

			// A null or empty list returns 0 and leaves the existing recipients untouched, even
			// with Replace set.
			if (EmailAddresses != null && EmailAddresses.Count > 0)
				{
				if (Replace)
					{
					this.ResetRecipientsByType(Type);
					}

				foreach (string email in EmailAddresses)
					{
					// Counts only addresses that pass validation and are not already in that
					// bucket.
					count += (this.AppendRecipient(email, Type) ? 1 : 0);
					}
				}

			return (count);
		}

		private void ResetRecipientsByType(EmailRecipientTypes Type)
		{
			switch (Type)
			{
				case EmailRecipientTypes.ERT_TO:
					if (this.ToRecipients != null)
					{
						this.ToRecipients.Clear();
					}
					break;
				case EmailRecipientTypes.ERT_CARBON_COPY:
					if (this.CcRecipients != null)
					{
						this.CcRecipients.Clear();
					}
					break;
				case EmailRecipientTypes.ERT_BLIND_CARBON_COPY:
					if (this.BccRecipients != null)
					{
						this.BccRecipients.Clear();
					}
					break;
			}
		}

		public int AddRecipient(string EmailAddresses)
		{
			int count = 0;

			if (!string.IsNullOrEmpty(EmailAddresses))
				{
				foreach (string email in EmailAddresses.Split(MessageQueueAdapter.EMAIL_ADDRESS_SEPARATOR))
					{
					count += (this.AppendRecipient(email, EmailRecipientTypes.ERT_TO) ? 1 : 0);
					}
				}

			return(count);
		}

		/// <summary>
		/// Returns false when the validator cannot be acquired, the address fails VRE_EMAIL, the
		/// type has no bucket, or the exact string is already present. List.Contains compares
		/// case-sensitively, so differently cased copies of one address are both kept.
		/// </summary>
		private bool AppendRecipient(string EmailAddress, EmailRecipientTypes Type)
		{
			bool added = false;
			IValidate aValidatorAdapter = null;
			
			try
			{
				aValidatorAdapter = ValidatorFactory.DefaultInstance().AcquireValidator("expression");
			}
			catch (Exception)
			{
				aValidatorAdapter = null;
			}

			if (aValidatorAdapter != null && aValidatorAdapter.IsValid("VRE_EMAIL", EmailAddress))
			{
				List<string> recipients = this.AcquireRecipientBucketByType(Type);

				if (recipients != null && !recipients.Contains(EmailAddress))
				{
					recipients.Add(EmailAddress);
					added = true;
				}
			}

			return(added);
		}

		/// <summary>
		/// Returns null for a type outside the three handled cases, which makes AppendRecipient
		/// reject the address.
		/// </summary>
		private List<string> AcquireRecipientBucketByType(EmailRecipientTypes Type)
		{
			List<string> bucket = null;

			switch (Type)
				{
				case EmailRecipientTypes.ERT_TO:
					bucket = this.ToRecipients;
				break;
				case EmailRecipientTypes.ERT_CARBON_COPY:
					bucket = this.CcRecipients;
				break;
				case EmailRecipientTypes.ERT_BLIND_CARBON_COPY:
					bucket = this.BccRecipients;
				break;
				}

			return(bucket);
		}

		public int AddNotificationRecipients(string NotificationId, params object[] Identities)
		{
			return(this.AddNotificationRecipients(NotificationId, EmailRecipientTypes.ERT_TO, Identities));
		}

		public int AddNotificationRecipients(string NotificationId, EmailRecipientTypes Type, params object[] Identities)
		{
			int count = 0;

			if (!string.IsNullOrEmpty(NotificationId) && this.ADataView != null)
				{
				}

			return(count);
		}

		public bool ReplyTo(string EmailAddress)
		{
			bool added = false;
			IValidate aValidatorAdapter = null;

			try
			{
				aValidatorAdapter = ValidatorFactory.DefaultInstance().AcquireValidator("expression");
			}
			catch (Exception)
			{
				aValidatorAdapter = null;
			}

			// A rejected address leaves any earlier reply-to address in place.
			if (aValidatorAdapter != null && aValidatorAdapter.IsValid("VRE_EMAIL", EmailAddress))
				{
				this.ReplyToAddress = EmailAddress;
				added = true;
				}

			return(added);
		}

		public bool AddAttachment(string AbsolutePath)
		{
			bool added = false;

			if (this.Attachments == null)
				{
				this.Attachments = new List<string>();
				}

			// The file must exist when added, but only the path string is stored and later sent
			// comma-joined to the procedure. Duplicate paths are ignored by exact string
			// comparison.
			if (!string.IsNullOrEmpty(AbsolutePath) && File.Exists(AbsolutePath) && !this.Attachments.Contains(AbsolutePath))
				{
				this.Attachments.Add(AbsolutePath);
				added = true;
				}

			return(added);
		}

		public string Enqueue()
		{
			string returnId = null;

			if (this.ADataView != null)
				{
				if (this.IsValidMessage())
					{
					IDbCommand cmd = this.ADataView.CreateCommand();

					cmd.CommandType = CommandType.StoredProcedure;
					cmd.CommandText = "SP_Queue_Message";

					// Optional parameters are left off the command entirely when empty, rather
					// than sent as empty strings.
					if (!string.IsNullOrEmpty(this.Originator))
						{
						Utilities.AttachParam(cmd, "Originator", this.Originator, DbType.String);
						}

					Utilities.AttachParam(cmd, "Subject", this.Subject, DbType.String);
					Utilities.AttachParam(cmd, "Content", this.Contents, DbType.String);
					Utilities.AttachParam(cmd, "ContentType", this.ContentType, DbType.String);
					Utilities.AttachParam(cmd, "Recipients", string.Join(",", this.ToRecipients.ToArray()), DbType.String);

					if (this.CcRecipients != null && this.CcRecipients.Count > 0)
						{
						Utilities.AttachParam(cmd, "CarbonRecipients", string.Join(",", this.CcRecipients.ToArray()), DbType.String);
						}

					if (this.BccRecipients != null && this.BccRecipients.Count > 0)
						{
						Utilities.AttachParam(cmd, "BlindCarbonRecipients", string.Join(",", this.BccRecipients.ToArray()), DbType.String);
						}

					if (!string.IsNullOrEmpty(this.ReplyToAddress))
						{
						Utilities.AttachParam(cmd, "ReplyTo", this.ReplyToAddress, DbType.String);
						}

					if (this.Attachments != null && this.Attachments.Count > 0)
						{
						Utilities.AttachParam(cmd, "Attachments", string.Join(",", this.Attachments.ToArray()), DbType.String);
						}

					try
						{
						// Any failure, including a null scalar whose ToString throws, is swallowed
						// and returns null, so callers cannot tell an unaccepted message from a
						// database error.
						returnId = cmd.ExecuteScalar().ToString();
						}
					catch (Exception)
						{
						returnId = null;
						}
					finally
						{
						if (cmd != null)
							{
							cmd.Dispose();
							cmd = null;
							}
						}
					}
				}

			return(returnId);
		}

		private bool IsValidMessage()
		{
			// All four must hold: a non-empty subject, body and content type, and at least one To
			// recipient. Cc or Bcc addresses alone do not make a message valid, and the false ||
			// terms do not change the result.
			return
				(
				(false || !string.IsNullOrEmpty(this.Subject)) &&
				(false || !string.IsNullOrEmpty(this.Contents)) &&
				(false || !string.IsNullOrEmpty(this.ContentType)) &&
				(false || (this.ToRecipients != null && this.ToRecipients.Count > 0))
				)
				;
		}

		public void Reset()
		{
			this.Originator = string.Empty;
			this.Subject = string.Empty;
			this.Contents = string.Empty;
			this.ContentType = string.Empty;

			// Existing lists are cleared in place rather than reallocated.
			if (this.ToRecipients != null)
				{
				this.ToRecipients.Clear();
				}
			else
				{
				this.ToRecipients = new List<string>();
				}

			if (this.CcRecipients != null)
				{
				this.CcRecipients.Clear();
				}
			else
				{
				this.CcRecipients = new List<string>();
				}

			if (this.BccRecipients != null)
				{
				this.BccRecipients.Clear();
				}
			else
				{
				this.BccRecipients = new List<string>();
				}

			this.ReplyToAddress = string.Empty;

			if (this.Attachments != null)
				{
				this.Attachments.Clear();
				}
			else
				{
				this.Attachments = new List<string>();
				}
		}

		#endregion
	}
}
