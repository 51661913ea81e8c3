/*
 * Exercises library calls that need a signed-in request by fetching small test pages installed
 * into the running site's web folder. The constructor copies every file from the pages folder
 * beside this source into web/ (XML templates into web/templates/), and Dispose deletes them
 * again, so each test runs with fresh copies. Each test calls one page through a signed-in Site
 * and compares the trimmed plain-text answer.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;
using Zalneza.Common.Utils;

namespace Tests
{
    /// <summary>
    /// Calls that need a signed-in request and that no page of the site makes, through a caller's page:
    /// each test copies tests/pages/*.aspx into the started site's web/ (and their templates, tests/pages/*.xml,
    /// into web/templates/) and removes them afterwards.
    /// </summary>
    public class CallerPageTests : IDisposable
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the pages are found
        /// next to the source rather than in the build output.
        /// </summary>
        private static readonly string Here = Folder();
        private readonly string[] Pages = Directory.GetFiles(Path.Combine(Here, "pages"), "*.*");
        private readonly Site Browser = new Site().SignIn();
        private readonly string Prefix = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public CallerPageTests()
        {
            foreach (var Page in Pages) File.Copy(Page, InWeb(Page), true);
        }

        public void Dispose()
        {
            foreach (var Page in Pages) File.Delete(InWeb(Page));
        }

        private static string Folder([CallerFilePath] string File = "")
        {
            return Path.GetDirectoryName(File);
        }

        private static string InWeb(string Page)
        {
            // For pages/caller-url.aspx this gives ../web/caller-url.aspx; an .xml file goes to
            // the templates folder, and for other files Path.Combine skips the empty segment.
            return Path.Combine(Here, "..", "web", Page.EndsWith(".xml") ? "templates" : "", Path.GetFileName(Page));
        }

        private static string Preference(Site ABrowser, string Op, string Namespace, string Key, string Value = "")
        {
            // Query values go in unescaped, so callers pass plain tokens; Trim strips whitespace
            // around the page's answer.
            return ABrowser.Get(string.Format("caller-preferences.aspx?op={0}&ns={1}&key={2}&value={3}", Op, Namespace, Key, Value)).Trim();
        }

        private static long Stored(string Namespace)
        {
            return Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM user_preference WHERE user_id = 1 AND namespace = @P0", Namespace));
        }

        [Fact]
        public void APreferenceAssignedInOneRequestIsAcquiredInTheNextAndAfterSigningInAgain()
        {
            Assert.Equal("True", Preference(Browser, "assign", Prefix, "Colour", "Blue"));
            // Namespace and key are given in other letter cases than at assignment and still find
            // the value.
            Assert.Equal("Blue", Preference(Browser, "acquire", Prefix.ToLower(), "colour"));
            // The stored row carries the upper-cased namespace and the lower-cased key.
            Assert.Equal("Blue", Convert.ToString(Site.Scalar("SELECT value FROM user_preference WHERE user_id = 1 AND namespace = @P0 AND [key] = 'colour'", Prefix.ToUpper())));
            Browser.Get("logout.aspx");
            // Removing user 1's cached preferences file makes the next session read the value from
            // the database rather than from the cache.
            File.Delete(Path.Combine(Here, "..", "run", "cache", "1.preferences"));
            Assert.Equal("Blue", Preference(new Site().SignIn(), "acquire", Prefix, "Colour"));
        }

        [Fact]
        public void DiscardRemovesOnePreferenceAndResetOnlyItsNamespace()
        {
            string Other = Prefix + "X";
            Preference(Browser, "assign", Prefix, "a", "1");
            Preference(Browser, "assign", Prefix, "b", "2");
            Preference(Browser, "assign", Other, "c", "3");
            // Discard answers True when it removed something and False once the key is gone.
            Assert.Equal("True", Preference(Browser, "discard", Prefix, "a"));
            Assert.Equal("(none)", Preference(Browser, "acquire", Prefix, "a"));
            Assert.Equal("False", Preference(Browser, "discard", Prefix, "a"));
            // Reset clears the whole namespace but leaves the other one, which differs only by its
            // trailing X.
            Assert.Equal("True", Preference(Browser, "reset", Prefix, ""));
            Assert.Equal("(none)", Preference(Browser, "acquire", Prefix, "b"));
            Assert.Equal("3", Preference(Browser, "acquire", Other, "c"));
            Assert.Equal(0, Stored(Prefix.ToUpper()));
            Assert.Equal(1, Stored(Other.ToUpper()));
        }

        [Fact]
        public void HintsComeBackForTheActiveInputAndItsFilters()
        {
            // The filters hold four entries, yet the expected answer has hints for title and code
            // plus a single error hint; only the active input's hint carries its value as tag.
            var Hints = Browser.Get("caller-hints.aspx?activeinput=title&filters=" + Uri.EscapeDataString("title=ab c|code=12|odd|a=b=c"));
            // The expected link is built with the same Encode call, with an empty type and the
            // first id fixed to 1.
            Func<string, string> Url = Value => Site.Root + "edit.aspx?type=&amp;id=" + Utilities.Encode("1") + "&amp;id2=" + Utilities.Encode(Value);
            Assert.Equal("<hints><hint id=\"title\" tag=\"ab c\" url=\"" + Url("ab c") + "\">ab c</hint>"
                + "<hint id=\"code\" tag=\"\" url=\"" + Url("12") + "\">12</hint>"
                + "<hint id=\"error\" tag=\"\" url=\"-\">DefaultHintProvider::AppendHint(, , ): All arguments must not be empty or null.</hint></hints>", Hints.Trim());
        }

        [Fact]
        public void AnActionUnpacksOnlyWhenItsRowExists()
        {
            Assert.Equal("True", Browser.Get("caller-unpack.aspx?key=CONFIG:MODIFIED_ACTION").Trim());
            // A prefixed key matches no row, so nothing unpacks.
            Assert.Equal("False", Browser.Get("caller-unpack.aspx?key=" + Prefix + ":NONE").Trim());
        }

        [Fact]
        public void TheCurrentUrlComesBackWithoutItsSortPageAndListviewParameters()
        {
            // sort, page and listview are dropped, while type and id keep their order.
            Assert.Equal(Site.Root + "caller-url.aspx?type=x&id=5", Browser.Get("caller-url.aspx?type=x&sort=2&page=3&id=5&listview=1").Trim());
        }

        [Fact]
        public void ValidationPassesOverADatumWithoutRulesAndACommentAmongTheRules()
        {
            // note has no rules at all; code passes with two characters but not with one, and
            // leaving out label fails.
            Assert.Equal("True", Browser.Post("caller-validation.aspx", "note", "A note", "code", "AB", "label", "L").Trim());
            Assert.Equal("False", Browser.Post("caller-validation.aspx", "note", "A note", "code", "A", "label", "L").Trim());
            Assert.Equal("False", Browser.Post("caller-validation.aspx", "note", "A note", "code", "AB").Trim());
        }

        [Fact]
        public void AListsQueryTakesThePostedBeginDateOfAnUnderscoredDateFilter()
        {
            // Only the begin is posted, yet both parameters come from it: midnight and 23:59:59 of
            // the same day.
            Assert.Equal("@CreatedOnBegin=2024-03-04 00:00:00 @CreatedOnEnd=2024-03-04 23:59:59",
                Browser.Post("caller-datefilter.aspx", "filter-created_on_begin", "03/04/2024", "filter-created_on_end", "").Trim());
        }
    }
}
