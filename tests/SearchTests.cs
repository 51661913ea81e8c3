/*
 * Drives the Modules list's search box and an edit screen's activity panel over HTTP through one
 * signed-in Site per test instance. Each instance adds its own modules titled with a random
 * prefix, so filters match only that test's rows. Add follows the list's Add link and posts the
 * module form, and Rows counts the rendered list rows. Tests then check the page returned by a
 * filter post, the page from a later plain GET, and the database through Site.Scalar.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The list screens' search box and the edit screens' activity panel, as the signed-in administrator.</summary>
    public class SearchTests
    {
        private readonly Site Browser = new Site().SignIn();
        /// <summary>
        /// An 'S' plus the first eight hex digits of a fresh GUID, such as S1a2b3c4d; xUnit builds
        /// a new instance for each test, so each test's records get different titles.
        /// </summary>
        private readonly string Prefix = "S" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string ListUrl;

        public SearchTests()
        {
            // Taken from the index's menu link rather than built by hand, so the encoded type in
            // the query comes from the site itself.
            ListUrl = Site.Link(Browser.Get("index.aspx"), "Modules");
        }

        private void Add(string Title)
        {
            Browser.Get(Site.Link(Browser.Get(ListUrl), "Add"));
            // A module_id of 0 posts a new record, and the namespace is the title with its spaces
            // removed.
            Browser.Post(Browser.Url, "module_id", "0", "title", Title, "namespace", Title.Replace(" ", ""),
                "description", "A module", "page", "page.aspx", "priority", "5", "enabled", "True");
        }

        private static int Rows(string Page)
        {
            // Matches only opening tags with exactly this class attribute, so rows without it are
            // not counted.
            return Regex.Matches(Page, "<tr class=\"row\">").Count;
        }

        [Fact]
        public void FilteringModulesByPartOfATitleKeepsTheFilterUntilItIsCleared()
        {
            Add(Prefix + " Apple");
            Add(Prefix + " Banana");
            Assert.Contains("<form method=\"post\" action=\"\" class=\"search\">", Browser.Get(ListUrl));
            // The filter drops the prefix's first letter and adds ' App', so it matches only part
            // of a title; only the Apple module should remain.
            var Page = Browser.Post(ListUrl, "filter-title", Prefix.Substring(1) + " App");
            Assert.Equal(1, Rows(Page));
            Assert.Contains(">" + Prefix + " Apple</a>", Page);
            // A plain GET still shows one row and the same value in the box, which shows the
            // filter is kept between requests.
            Page = Browser.Get(ListUrl);
            Assert.Equal(1, Rows(Page));
            Assert.Contains("id=\"filter-title\" value=\"" + Prefix.Substring(1) + " App\"", Page);
            // Posting an empty filter clears it; five rows and a paging link show the full list,
            // paged at five rows.
            Page = Browser.Post(ListUrl, "filter-title", "");
            Assert.Contains("id=\"filter-title\" value=\"\"", Page);
            Assert.Equal(5, Rows(Page));
            Assert.Contains("<a class=\"page\"", Page);
        }

        [Fact]
        public void FilteringOptionsByModuleShowsOnlyThatModulesOptions()
        {
            var Url = Site.Link(Browser.Get("index.aspx"), "Options");
            var Page = Browser.Get(Url);
            Assert.Equal(5, Rows(Page));
            // Reads the numeric id of the option labelled Undo from the module filter's select.
            // Without RegexOptions.Singleline the dot does not cross line breaks, so the select
            // and that option must be on one line.
            var Undo = Regex.Match(Page, "<select name=\"filter-module_id\".*?<option value=\"(\\d+)\">Undo</option>").Groups[1].Value;
            Page = Browser.Post(Url, "filter-module_id", Undo);
            Assert.Contains(">UNDO_VIEW</a>", Page);
            Assert.Contains("<option value=\"" + Undo + "\" selected", Page);
            // The row count must equal the database count for that module, so the filter neither
            // drops nor adds options.
            Assert.Equal(Convert.ToInt32(Site.Scalar("SELECT COUNT(*) FROM `option` WHERE module_id = @P0", Undo)), Rows(Page));
        }

        [Fact]
        public void AnEditScreensPanelLinksToTheListAndDiscardsThatRecord()
        {
            Add(Prefix + " Panel");
            // Filtering by the prefix brings the new module onto the list's first page before its
            // link is looked up.
            var Edit = Site.Link(Browser.Post(ListUrl, "filter-title", Prefix), Prefix + " Panel");
            var Panel = Regex.Match(Browser.Get(Edit), "<ul class=\"activities\">.*?</ul>").Value;
            Assert.Contains("list.aspx?type=", Site.Link(Panel, "Modules"));
            Assert.DoesNotContain("Edit module", Panel);
            var Discard = Site.Link(Panel, "Discard module");
            Assert.StartsWith(Site.Root + "discard.aspx?type=", Discard);
            // The id from the edit URL must appear as a middle query parameter of the discard
            // link, which ties the discard to this record.
            Assert.Contains("&id=" + Regex.Match(Edit, "[?&]id=([^&]+)").Groups[1].Value + "&", Discard);
            Browser.Get(Discard);
            // After the link is followed, no undeleted module has that title; deleted is compared
            // as the text 'False'.
            Assert.Equal(0L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM module WHERE deleted = 'False' AND title = @P0", Prefix + " Panel")));
        }
    }
}
