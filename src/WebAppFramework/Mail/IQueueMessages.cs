/*
 * Declares how to compose a mail message for queuing. It covers setting the originator, subject,
 * contents and content type, adding recipients by address or by notification identities, and
 * setting reply-to and attachments. Enqueue returns a string.
 */
using System;
using System.Collections.Generic;

namespace Zalneza.Common.WebAppFramework.Mail
{
    /// <summary>
    /// Extends IDisposable, so callers should dispose implementations, for example with a using
    /// block.
    /// </summary>
    public interface IQueueMessages : IDisposable
    {
        void Initialize(string Subject, string Contents);
        void Initialize(string Originator, string Subject, string Contents);
        void Initialize(string Originator, string Subject, string Contents, string ContentType);
        int AddRecipients(List<string> EmailAddresses, EmailRecipientTypes Type);
        int AddRecipients(List<string> EmailAddresses, EmailRecipientTypes Type, bool Replace);
        int AddRecipient(string EmailAddresses);
        /// <summary>
        /// Identities is a params array, so callers may list any number of values after the
        /// notification id, including none.
        /// </summary>
        int AddNotificationRecipients(string NotificationId, params object[] Identities);
        int AddNotificationRecipients(string NotificationId, EmailRecipientTypes Type, params object[] Identities);
        bool ReplyTo(string EmailAddress);
        bool AddAttachment(string AbsolutePath);
        string Enqueue();
        void Reset();
    }
}
