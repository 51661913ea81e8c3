/*
 * Calls the library's mail, URL shortening, HTTP post, download, remote content and thumbnail
 * helpers against local services and the running site, then checks what arrives or comes back.
 * Mail is read back from the maildir's files, so each test marks its messages with GUID-based text
 * of its own. The error cases use missing.aspx for a 404 answer and Nowhere for a refused
 * connection.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using Xunit;
using Zalneza.Common.Utils;

namespace Tests
{
    /// <summary>
    /// Mail, URL shortening, HTTP post and download, remote content and thumbnails, against the services
    /// ./start runs: aiosmtpd on 127.0.0.1:2525 (maildir run/mail/), stubs/UrlShortener on 127.0.0.1:8090, the site.
    /// </summary>
    public class OutsideServicesTests
    {
        private const string Shortener = "http://127.0.0.1:8090/";
        private const string Nowhere = "http://127.0.0.1:9/";   // nothing listens there

        public OutsideServicesTests() { AppConfig.Keep(); }

        /// <summary>The text of the one message in run/mail/ that contains the given text, or null.</summary>
        private static string Mail(string Text)
        {
            // The maildir is found from the test binaries' folder, four levels up, and its new
            // folder holds delivered messages.
            var MailDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run/mail/new");
            // SingleOrDefault gives null when no file contains Text and throws when more than one
            // does, so each marker must be unique.
            return Directory.GetFiles(MailDir).Select(File.ReadAllText).SingleOrDefault(AMail => AMail.Contains(Text));
        }

        private static string Unique(string Prefix)
        {
            // Appends 12 hex digits of a new GUID, so each marker matches only its own message or
            // URL.
            return Prefix + Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        [Fact]
        public void ASentMessageAndAnErrorMailArriveWithTheirSubjectSenderAndRecipients()
        {
            var Subject = Unique("subject ");
            // Both recipients in the comma-separated string are listed in the stored message's
            // X-RcptTo header. The maildir is read right after this call, so the message must
            // already be stored when SendMessage returns.
            Utilities.SendMessage(new MailMessage("sender@localhost", "first@localhost,second@localhost", Subject, "a body"));
            var Sent = Mail("Subject: " + Subject);
            Assert.NotNull(Sent);
            Assert.Contains("From: sender@localhost", Sent);
            Assert.Contains("X-RcptTo: first@localhost, second@localhost", Sent);

            var Body = Unique("an error ");
            // DispatchErrorEmail is given only a body, so the subject, sender and recipient
            // checked below come from the method itself.
            Utilities.DispatchErrorEmail(Body);
            var Error = Mail(Body);
            Assert.NotNull(Error);
            Assert.Contains("Subject: General System Error", Error);
            Assert.Contains("From: admin@localhost", Error);
            Assert.Contains("X-RcptTo: admin@localhost", Error);

            // a message with an empty body is not sent
            var Empty = Unique("empty ");
            Utilities.SendMessage(new MailMessage("sender@localhost", "first@localhost", Empty, ""));
            Assert.Null(Mail(Empty));
        }

        [Fact]
        public void EachNewUrlGetsItsOwnShortUrlAndTheSameOneAgain()
        {
            // A unique query string makes a URL the service hasn't seen, so the first call gets a
            // new short URL.
            var First = "http://example.org/" + Unique("a?b=");
            var FirstShort = Utilities.ShortenUrl(First);
            var SecondShort = Utilities.ShortenUrl("http://example.org/" + Unique("a?b="));
            Assert.StartsWith(Shortener, FirstShort);
            Assert.StartsWith(Shortener, SecondShort);
            Assert.NotEqual(FirstShort, SecondShort);
            // Shortening the same long URL again gives the same short URL.
            Assert.Equal(FirstShort, Utilities.ShortenUrl(First));
            // already short (the service refuses its own short URLs) or invalid: unchanged
            Assert.Equal(FirstShort, Utilities.ShortenUrl(FirstShort));
            Assert.Equal("http://bit.ly/abc", Utilities.ShortenUrl("http://bit.ly/abc"));
            Assert.Equal("not a url", Utilities.ShortenUrl("not a url"));
        }

        [Fact]
        public void APostReachesItsServerWithItsParameters()
        {
            var Long = "http://example.org/" + Unique("posted-");
            // Posts straight to the stub's v3/shorten with format txt, which answers with the
            // short URL as text. Trim drops the whitespace around it before the comparison with
            // ShortenUrl's result for the same URL.
            var Adapter = new HttpPostAdapter(Shortener + "v3/shorten");
            Adapter.AppendPostParameter("longUrl", Long);
            Adapter.AppendPostParameter("format", "txt");
            // AcquirePostParameter reads back a parameter that was appended.
            Assert.Equal(Long, Adapter.AcquirePostParameter("longUrl"));
            var Response = Adapter.Post();
            Assert.Equal(string.Empty, Adapter.AccquireLastError());
            Assert.Equal(Utilities.ShortenUrl(Long), Response.Trim());
            // an adapter that ignores certificate errors leaves other requests' checks alone
            Assert.Contains("<h1>Sign in</h1>", new HttpPostAdapter(Site.Root + "default.aspx", true).Post());
            // ServerCertificateValidationCallback is a process-wide setting, so finding it null
            // shows the adapter didn't leave a callback installed there.
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }

        [Fact]
        public void AnErrorAnswerOrNoServerGivesTheErrorResults()
        {
            var NotFound = new HttpPostAdapter(Site.Root + "missing.aspx");
            // A 404 answer gives a null result and an error naming the status NotFound.
            Assert.Null(NotFound.Post());
            Assert.StartsWith("HttpPostAdapter->Post->GetResponse(): NotFound - ", NotFound.AccquireLastError());

            // Nothing listens on port 9, so the request fails before any response arrives and the
            // error has the plain Post() prefix.
            var Refused = new HttpPostAdapter(Nowhere);
            Refused.AppendPostParameter("a", "b");
            Assert.Null(Refused.Post());
            Assert.StartsWith("HttpPostAdapter->Post(): ", Refused.AccquireLastError());

            // On failure, DownloadFile returns the exception's message instead of throwing.
            Assert.Equal("The remote server returned an error: (404) Not Found.",
                Utilities.DownloadFile(Site.Root + "missing.aspx", Path.GetTempFileName(), null, null));
            // A failed fetch gives back this fixed text.
            Assert.Equal("No zalneza events found for display.", WebUtilities.QueryRemoteContent(Nowhere));
        }

        [Fact]
        public void ADownloadWritesTheFile()
        {
            var FileName = Path.GetTempFileName();
            // On success, DownloadFile returns this fixed text and the file holds the fetched
            // page.
            Assert.Equal("Downloaded file success", Utilities.DownloadFile(Site.Root + "default.aspx", FileName, null, null));
            Assert.Contains("<h1>Sign in</h1>", File.ReadAllText(FileName));
        }

        [Fact]
        public void RemoteContentComesBack()
        {
            Assert.Contains("<h1>Sign in</h1>", WebUtilities.QueryRemoteContent(Site.Root + "default.aspx"));
        }

        [Fact]
        public void AThumbKeepsItsProportionsWithinTheMaximumAndASmallerImageStaysAsItIs()
        {
            Image Large = new Bitmap(400, 200), Small = new Bitmap(80, 40);
            // The 400 by 200 image is scaled by the smaller ratio, min(100/400, 100/200) = 0.25,
            // which gives 100 by 50.
            Assert.Equal(new Size(100, 50), WebUtilities.AssembleThumbImage(ref Large, new Size(100, 100)).Size);
            // An 80 by 40 image already fits, so the same instance comes back.
            Assert.Same(Small, WebUtilities.AssembleThumbImage(ref Small, new Size(100, 100)));
        }
    }
}
