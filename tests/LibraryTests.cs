/*
 * Checks the library's calls in-process: validators by type name, the settings store, the file
 * cache, a data view, connection failure and the message queue. The constructor calls
 * AppConfig.Keep so that configuration is read from app.config. Tests that create files or a
 * separate AppDomain remove them in finally blocks or with Discard. Database results are read back
 * through Site.Scalar to see what the library actually stored, and fresh GUIDs keep rows and names
 * from colliding with other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;
using Zalneza.Common.Database;
using Zalneza.Common.Persistence;
using Zalneza.Common.WebAppFramework.Mail;
using Zalneza.Common.WebAppFramework.Validate;

namespace Tests
{
    /// <summary>The library's own calls in-process: validators, settings files, the file cache,
    /// the data view and the message queue (the last two against the started stand-in).</summary>
    public class LibraryTests
    {
        public LibraryTests() { AppConfig.Keep(); }

        /// <summary>
        /// Datum is the validator's parameter: a named pattern or a raw regex for expression, a
        /// length or bound, or a low,high pair for ranges; named patterns are found in any case, as
        /// vre_email shows. For min-value 5, the value 5 passes, but the exclusive form fails 5 and
        /// passes 5.1. With ranged-length-exclusive 2,4, three characters pass and four fail. A
        /// non-number fails a value range, and for bool and boolean the value is checked against
        /// the datum.
        /// </summary>
        [Theory]
        [InlineData("expression", "VRE_EMAIL", "a.b@c.com", true)]
        [InlineData("expression", "vre_email", "a.b@c", false)]
        [InlineData("expression", "VRE_HTML_HEX_COLOR", "#a0B", true)]
        [InlineData("expression", "VRE_HTML_HEX_COLOR", "#a0B0c0", true)]
        [InlineData("expression", "VRE_HTML_HEX_COLOR", "#abcxyz", false)]
        [InlineData("expression", "VRE_HTML_HEX_COLOR", "zz123456", false)]
        [InlineData("expression", "VRE_INTEGER", "-12,345,6789,", true)]
        [InlineData("expression", "VRE_INTEGER", "1,,2", false)]
        [InlineData("expression", "VRE_UNSIGNED_FLOAT", "1,234.5", true)]
        [InlineData("expression", "VRE_ALPHA_NUMERIC_OR_LIST", "ab||c|", true)]
        [InlineData("expression", "VRE_ALPHA_NUMERIC_OR_LIST", "|ab", false)]
        [InlineData("expression", "^a+$", "aa", true)]
        [InlineData("expression", "^a+$", "ab", false)]
        [InlineData("required", "1", "a", true)]
        [InlineData("min-length", "3", "ab", false)]
        [InlineData("max-length", "3", "abc", true)]
        [InlineData("max-length", "3", "abcd", false)]
        [InlineData("min-value", "5", "5", true)]
        [InlineData("min-value-inclusive", "5", "4.9", false)]
        [InlineData("min-value-exclusive", "5", "5.1", true)]
        [InlineData("min-value-exclusive", "5", "5", false)]
        [InlineData("max-value", "5", "5", true)]
        [InlineData("max-value-inclusive", "5", "5.1", false)]
        [InlineData("max-value-exclusive", "5", "4.9", true)]
        [InlineData("max-value-exclusive", "5", "5", false)]
        [InlineData("ranged-length", "2,4", "abcd", true)]
        [InlineData("ranged-length-inclusive", "2,4", "a", false)]
        [InlineData("ranged-length-exclusive", "2,4", "abc", true)]
        [InlineData("ranged-length-exclusive", "2,4", "abcd", false)]
        [InlineData("ranged-value", "1,10", "10", true)]
        [InlineData("ranged-value-inclusive", "1,10", "x", false)]
        [InlineData("ranged-value-exclusive", "1,10", "9.9", true)]
        [InlineData("ranged-value-exclusive", "1,10", "10", false)]
        [InlineData("date", "", "02/29/2024", true)]
        [InlineData("datetime", "", "2023-02-29", false)]
        [InlineData("bool", "true", "True", true)]
        [InlineData("boolean", "false", "True", false)]
        public void EachValidatorPassesAndFails(string Type, string Datum, string Value, bool Expected)
        {
            Assert.Equal(Expected, ValidatorFactory.DefaultInstance().AcquireValidator(Type).IsValid(Datum, Value));
        }

        [Fact]
        public void ALongNumberOrListWithABadEndIsRefusedAtOnce()
        {
            var Validator = ValidatorFactory.DefaultInstance().AcquireValidator("expression");
            // Each value is long and ends with one character its pattern cannot take; pattern name
            // and value are split at the single colon.
            foreach (var Case in new[] { "VRE_INTEGER:" + new string('1', 28) + "x", "VRE_FLOAT:" + new string('1', 26) + "x", "VRE_ALPHA_NUMERIC_OR_LIST:" + new string('a', 24) + "!" })
            {
                var Check = System.Threading.Tasks.Task.Run(() => Validator.IsValid(Case.Split(':')[0], Case.Split(':')[1]));
                // The check runs on a task and must finish within two seconds, then answer false.
                Assert.True(Check.Wait(2000), Case);
                Assert.False(Check.Result);
            }
        }

        [Fact]
        public void AnUnknownValidatorTypeIsRefusedByName()
        {
            var Problem = Assert.Throws<ArgumentException>(() => ValidatorFactory.DefaultInstance().AcquireValidator("nope"));
            // The message names the unknown type.
            Assert.StartsWith("ValidatorFactory could not locate an interface based on the type (nope) specified.", Problem.Message);
        }

        [Fact]
        public void AnIniFileReadsAndWritesSectionsAndKeys()
        {
            var FileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            // Three sections; the web section has a value holding "=" and a key, name, that ends
            // another key, username.
            File.WriteAllText(FileName, "# settings\n[db]\nhost=localhost\nport=3306\n[mail]\nsender=a@b.c\n[web]\nusername=u\nname=n\nurl=x?a=b\n");
            try
            {
                var Store = ParameterStoreFactory.DefaultInstance().GetStore(FileName);
                // The factory picks IniFile for this content.
                Assert.IsType<IniFile>(Store);
                Assert.Equal("localhost", Store.ReadString("db", "host", "x"));
                Assert.Equal(3306, Store.ReadInteger("db", "port", 0));
                // A missing key returns the given default.
                Assert.Equal("x", Store.ReadString("db", "user", "x"));
                Assert.Equal(new[] { "host", "port" }, Store.ReadSectionKeys("db").Cast<string>().OrderBy(k => k));
                Store.WriteString("db", "host", "db.local");
                Store.WriteString("db", "user", "web");
                // These writes change a key, add a key to an existing section and create a new
                // section.
                Store.WriteString("new", "k", "v");
                // a value holding "=", and a key that ends another key's name
                Assert.Equal("x?a=b", Store.ReadString("web", "url", ""));
                Store.WriteString("web", "name", "m");
                // A second store on the same file shows the writes were saved.
                var Again = ParameterStoreFactory.DefaultInstance().GetStore(FileName);
                Assert.Equal("db.local|web|3306|a@b.c|v", string.Join("|", Again.ReadString("db", "host", ""), Again.ReadString("db", "user", ""),
                    Again.ReadInteger("db", "port", 0), Again.ReadString("mail", "sender", ""), Again.ReadString("new", "k", "")));
                // Writing name left username as it was.
                Assert.Equal("u|m", Again.ReadString("web", "username", "") + "|" + Again.ReadString("web", "name", ""));
                // not our kind of file, or a folder that doesn't exist
                File.WriteAllText(FileName, "just text\n");
                // Content without sections gives no store, and so does a path in a folder that
                // doesn't exist.
                Assert.Null(ParameterStoreFactory.DefaultInstance().GetStore(FileName));
                Assert.Null(ParameterStoreFactory.DefaultInstance().GetStore("/no/such/folder/x.ini"));
            }
            finally
            {
                File.Delete(FileName);
            }
        }

        [Fact]
        public void TheFileCacheWritesReadsExpiresByPeriodAndDiscards()
        {
            var Cache = CacheProviderFactory.DefaultInstance().AcquireCacheProvider("file");
            var Name = Guid.NewGuid().ToString("N") + ".cache";
            // A name never written counts as expired, even for the year-long period.
            Assert.True(Cache.HasExpired(Name, CachePeriods.YEAR_LONG_CACHE_PERIOD));
            Cache.Write(Name, new List<string> { "a", "b" });
            Assert.False(Cache.HasExpired(Name, CachePeriods.TINY_CACHE_PERIOD));
            Assert.Equal(new List<string> { "a", "b" }, Cache.Read(Name));
            // written four minutes ago: past the tiny period (3 min), within the short one (11 min)
            File.SetLastWriteTime(Path.GetTempPath() + Name, DateTime.Now.AddMinutes(-4));
            Assert.True(Cache.HasExpired(Name, CachePeriods.TINY_CACHE_PERIOD));
            Assert.False(Cache.HasExpired(Name, CachePeriods.SHORT_CACHE_PERIOD));
            Cache.Discard(Name);
            // After Discard, Read returns null rather than throwing.
            Assert.Null(Cache.Read(Name));
            // a cache file that holds a type the cache never writes is not read back
            using (var Stream = File.Create(Path.GetTempPath() + Name))
                new BinaryFormatter().Serialize(Stream, new System.Collections.Hashtable { { "a", "b" } });
            Assert.Throws<SerializationException>(() => Cache.Read(Name));
            // Discarded again so the hand-written file does not stay in the temp folder.
            Cache.Discard(Name);
        }

        [Fact]
        public void NoConnectionStringGivesNoConnection()
        {
            var Config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
            File.WriteAllText(Config, "<?xml version=\"1.0\"?><configuration />");
            // The separate AppDomain gets a configuration file with no settings but shares this
            // domain's base directory, so the library still loads there.
            var Domain = AppDomain.CreateDomain("no-settings", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Config });
            try
            {
                // The callback runs inside that domain and hands its result back through SetData
                // and GetData.
                Domain.DoCallBack(AcquireWithoutSettings);
                Assert.Equal(true, Domain.GetData("no-connection"));
            }
            finally
            {
                AppDomain.Unload(Domain);
                File.Delete(Config);
            }
        }

        private static void AcquireWithoutSettings()
        {
            // Static, so DoCallBack needs no instance of the test class in the other domain; true
            // means the factory returned no connection.
            AppDomain.CurrentDomain.SetData("no-connection", DbConnectionFactory.DefaultInstance().AcquireDbConnection() == null);
        }

        [Fact]
        public void TheMSSQLDataViewQueriesAndExecutes()
        {
            using (var View = DataViewFactory.DefaultInstance().AcquireDataView("MSSQL", Site.ConnectionString))
            {
                Assert.IsType<MSSQLDataView>(View);
                var Namespaces = new List<string>();
                // Namespaces are read in module_id order; the first four are the seeded modules.
                using (var Reader = View.Query("SELECT namespace FROM module ORDER BY module_id"))
                    while (Reader.Read()) Namespaces.Add(Reader.GetString(0));
                Assert.Equal(new[] { "CONFIG", "USER", "SYSTEM", "UNDO" }, Namespaces.Take(4));
                Assert.Equal(1, View.Execute("INSERT INTO message_queue (subject, content, recipients) VALUES ('view', 'by the data view', 'a@b.c')"));
                // The id of the row just inserted, used to find it and then delete it.
                var Id = View.LastInsertId();
                Assert.Equal("view", Site.Scalar("SELECT subject FROM message_queue WHERE message_id = @P0", Id));
                Assert.Equal(1, View.Execute("DELETE FROM message_queue WHERE message_id = " + Id));
                // After a DELETE, LastInsertId reports 0.
                Assert.Equal(0, View.LastInsertId());
                // A statement against a missing table throws a SystemException.
                Assert.Throws<SystemException>(() => View.Execute("DELETE FROM no_such_table"));
            }
        }

        [Fact]
        public void ARefusedConnectionGivesNoDataViewAndSendsTheDistressMail()
        {
            var Login = "nobody" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The server refuses a login made unique by a GUID, so the factory returns null
            // instead of a view.
            Assert.Null(DataViewFactory.DefaultInstance().AcquireDataView("MSSQL", "Server=127.0.0.1,1433;Database=dbo;User Id=" + Login + ";Password=x"));
            // the local SMTP server's maildir (./start)
            var Mail = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run/mail/new"))
                .Select(File.ReadAllText).Single(m => m.Contains(Login));
            // Single requires exactly one mail mentioning the login, so the failure sent exactly
            // one message.
            Assert.Contains("Subject: ACH Database Connectivity Issue", Mail);
            Assert.Contains("To: admin@localhost", Mail);
        }

        [Fact]
        public void TheMessageQueueStoresAMessageWithItsRecipients()
        {
            using (var Connection = DbConnectionFactory.DefaultInstance().AcquireDbConnection())
            using (var Queue = MessageQueueFactory.DefaultInstance().AcquireMessageQueue("any", Connection))
            {
                var Subject = "Q" + Guid.NewGuid().ToString("N");
                // Three arguments: the originator, the subject and HTML content.
                Queue.Initialize("from@x.com", Subject, "<html><body>Hi</body></html>");
                // Four entries give 2: the entry that is not an address and the repeat of the
                // first are skipped.
                Assert.Equal(2, Queue.AddRecipient("to@x.com,not an address,to2@x.com,to@x.com"));
                // A repeated carbon-copy address is counted once.
                Assert.Equal(1, Queue.AddRecipients(new List<string> { "cc@x.com", "cc@x.com" }, EmailRecipientTypes.ERT_CARBON_COPY));
                Assert.Equal(1, Queue.AddRecipients(new List<string> { "bcc@x.com" }, EmailRecipientTypes.ERT_BLIND_CARBON_COPY));
                // The final true replaces the earlier carbon-copy list, since only the cc2 address
                // is stored below.
                Assert.Equal(1, Queue.AddRecipients(new List<string> { "cc2@x.com" }, EmailRecipientTypes.ERT_CARBON_COPY, true));
                // A reply address must be a valid address.
                Assert.False(Queue.ReplyTo("nobody"));
                Assert.True(Queue.ReplyTo("reply@x.com"));
                var Attachment = typeof(LibraryTests).Assembly.Location;
                Assert.True(Queue.AddAttachment(Attachment));
                // The same file a second time is refused, and so is a missing one.
                Assert.False(Queue.AddAttachment(Attachment));
                Assert.False(Queue.AddAttachment("/no/such/file"));
                var Id = Queue.Enqueue();
                Assert.NotNull(Id);
                // The stored columns are joined by '|'; HTML content gives the text/html type, and
                // the recipients keep their order without the skipped entries.
                Assert.Equal(string.Join("|", "from@x.com", Subject, "<html><body>Hi</body></html>", "text/html", "to@x.com,to2@x.com", "cc2@x.com", "bcc@x.com", "reply@x.com", Attachment),
                    Site.Scalar("SELECT CONCAT_WS('|', originator, subject, content, content_type, recipients, carbon_recipients, blind_carbon_recipients, reply_to, attachments) FROM message_queue WHERE message_id = @P0", Id));

                // Initialize drops the recipients: a message without one is not queued
                Queue.Initialize(Subject + "-none", "plain text");
                // With no recipients, Enqueue returns null and writes no row.
                Assert.Null(Queue.Enqueue());
                Assert.Equal(0L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM message_queue WHERE subject = @P0", Subject + "-none")));
            }
        }
    }
}
