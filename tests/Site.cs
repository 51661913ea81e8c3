/*
 * Acts as a minimal browser for the tests. One CookieContainer per instance carries the session
 * across Get and Post, HttpWebRequest follows redirects, and Url records where the last response
 * came from. Post builds a form-encoded body from alternating names and values, Link takes an href
 * out of HTML by its link text, and Scalar runs one parameterised SQL statement on its own
 * connection. The assembly attribute makes all test classes run one after another.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

// Every test signs in as the one administrator, whose preferences file cache each request rewrites
// on Dispose: test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A browser-like client of the started site (./start): a cookie jar, redirects followed.
    /// </summary>
    public class Site
    {
        /// <summary>
        /// Relative paths are appended to this root.
        /// </summary>
        public const string Root = "http://127.0.0.1:8080/";
        public const string ConnectionString = "Server=127.0.0.1,1433;Database=dbo;User Id=webapp;Password=webapp-pass";

        /// <summary>
        /// Each instance has its own cookies, so two Site objects hold two separate sessions.
        /// </summary>
        private readonly CookieContainer Cookies = new CookieContainer();
        /// <summary>
        /// The final URL of the last request after redirects, for example the index after signing
        /// in.
        /// </summary>
        public string Url { get; private set; }

        public string Get(string Path)
        {
            return Send(Path, null);
        }

        public string Post(string Path, params string[] NamesAndValues)
        {
            var Body = new StringBuilder();
            // Names are at even indexes and each value follows its name, both percent-escaped; for
            // example ("a","1","b","x y") gives a=1&b=x%20y.
            for (int i = 0; i < NamesAndValues.Length; i += 2)
                Body.AppendFormat("{0}{1}={2}", i == 0 ? "" : "&", Uri.EscapeDataString(NamesAndValues[i]), Uri.EscapeDataString(NamesAndValues[i + 1]));
            return Send(Path, Body.ToString());
        }

        private string Send(string Path, string Form)
        {
            // Absolute URLs, such as links taken from pages, pass through unchanged; other paths
            // are joined to Root.
            var Request = (HttpWebRequest)WebRequest.Create(Path.StartsWith("http") ? Path : Root + Path);
            Request.CookieContainer = Cookies;
            // Two minutes, in milliseconds.
            Request.Timeout = 120000;
            // A null form means GET; any string, even an empty one, makes a POST.
            if (Form != null)
            {
                Request.Method = "POST";
                Request.ContentType = "application/x-www-form-urlencoded";
                var Bytes = Encoding.UTF8.GetBytes(Form);
                using (var Stream = Request.GetRequestStream()) Stream.Write(Bytes, 0, Bytes.Length);
            }
            // GetResponse throws WebException for error statuses, so a server error fails the
            // test.
            using (var Response = (HttpWebResponse)Request.GetResponse())
            using (var Reader = new StreamReader(Response.GetResponseStream()))
            {
                Url = Response.ResponseUri.AbsoluteUri;
                return Reader.ReadToEnd();
            }
        }

        public Site SignIn()
        {
            Post("default.aspx", "login", "admin", "gatekey", "changeme");
            return this;
        }

        /// <summary>The href of the first link whose text is the given text.</summary>
        public static string Link(string Html, string Text)
        {
            // Whitespace around the link text is allowed and the text is regex-escaped. The href
            // is HTML-decoded, so &amp; becomes & before the URL is requested.
            var AMatch = Regex.Match(Html, "<a [^>]*href=\"([^\"]*)\"[^>]*>\\s*" + Regex.Escape(Text) + "\\s*</a>");
            // Fails the test and names the missing text, rather than returning an empty href.
            Xunit.Assert.True(AMatch.Success, "no link " + Text);
            return WebUtility.HtmlDecode(AMatch.Groups[1].Value);
        }

        public static object Scalar(string Sql, params object[] Values)
        {
            using (var Connection = new SqlConnection(ConnectionString))
            using (var Command = Connection.CreateCommand())
            {
                Connection.Open();
                Command.CommandText = Sql;
                // Values bind to @P0, @P1 and so on, in the order given.
                for (int i = 0; i < Values.Length; i++) Command.Parameters.AddWithValue("@P" + i, Values[i]);
                // Returns the first column of the first row; a statement that returns no rows,
                // such as an UPDATE, gives null.
                return Command.ExecuteScalar();
            }
        }
    }
}
