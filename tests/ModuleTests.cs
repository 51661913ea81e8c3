/*
 * Drives the module screens through a signed-in Site session and checks both the returned HTML and
 * the database. Each test instance signs in, finds the Modules link on the menu and makes its own
 * prefix, so the titles and namespaces it creates don't clash with other tests' rows and List can
 * filter to them. Adding, listing, editing and discarding go through the pages, while Count and
 * Undo read the module and user_action tables directly through Site.Scalar. Refusing wraps a step
 * in a trigger that makes one table refuse writes, so a test can see how a failed write is
 * handled.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The module screens (list, add, edit, discard) as the signed-in administrator.</summary>
    public class ModuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test signs in afresh and gets its
        /// own session.
        /// </summary>
        private readonly Site Browser = new Site().SignIn();
        /// <summary>
        /// The prefix is "T" plus eight hex digits of a new GUID, and every title and namespace a
        /// test creates starts with it.
        /// </summary>
        private readonly string Prefix = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string ListUrl;

        public ModuleTests()
        {
            // Every later list page is reached from this URL, taken from the Modules link on the
            // menu page.
            ListUrl = Site.Link(Browser.Get("index.aspx"), "Modules");
        }

        /// <summary>
        /// Opens the add form through the list's Add link, then posts a full set of fields to the
        /// form's URL. A module_id of 0 is posted for a new module, where the edit test posts the
        /// existing id. Returns the answering page, which holds the form and its error markers when
        /// the module is refused.
        /// </summary>
        private string Add(string Title, string Namespace)
        {
            Browser.Get(Site.Link(Browser.Get(ListUrl), "Add"));
            return Browser.Post(Browser.Url, "module_id", "0", "title", Title, "namespace", Namespace,
                "description", "A module", "page", "page.aspx", "priority", "5", "enabled", "True");
        }

        /// <summary>The list, filtered to this test's own modules by their title prefix.</summary>
        private string List()
        {
            return Browser.Post(ListUrl, "filter-title", Prefix);
        }

        private static long Count(string Column, string Value)
        {
            return Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM module WHERE deleted = 'False' AND " + Column + " = @P0", Value));
        }

        /// <summary>
        /// Returns the undo_actions of the journal entry with this action id whose narrative
        /// contains Title. Convert.ToString turns a null or DBNull result into "", which the
        /// refusal test compares against.
        /// </summary>
        private static string Undo(string ActionId, string Title)
        {
            return Convert.ToString(Site.Scalar("SELECT undo_actions FROM user_action WHERE action_id = @P0 AND narrative LIKE @P1", ActionId, "%" + Title + "%"));
        }

        /// <summary>Runs Body while a trigger refuses each Event (UPDATE, DELETE) on Table, as a constraint would.</summary>
        internal static void Refusing(string Table, string Event, Action Body)
        {
            // SIGNAL makes every matching statement fail. The trigger always has the name
            // refusing, so it must be dropped before another Refusing call can create it. The
            // finally drops it even when Body throws, so later steps aren't refused.
            Site.Scalar("CREATE TRIGGER refusing BEFORE " + Event + " ON " + Table + " FOR EACH ROW SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Refused'");
            try { Body(); }
            finally { Site.Scalar("DROP TRIGGER refusing"); }
        }

        [Fact]
        public void AddingTwoModulesShowsBothInTheList()
        {
            Add(Prefix + " One", Prefix + "A");
            Add(Prefix + " Two", Prefix + "B");
            var Page = List();
            Assert.Contains(">" + Prefix + " One</a>", Page);
            Assert.Contains(">" + Prefix + " Two</a>", Page);
        }

        [Theory]
        [InlineData(false, "error-title")]
        [InlineData(true, "error-namespace")]
        public void AModuleWithAnEmptyTitleOrATakenNamespaceIsRefused(bool TakenNamespace, string Error)
        {
            // When TakenNamespace is false, the title is empty and the namespace is fresh, so only
            // the title can be refused. When it is true, the title is fresh and the namespace is
            // CONFIG, which the test expects to belong to a module already.
            string Title = TakenNamespace ? Prefix + " Taken" : "";
            string Namespace = TakenNamespace ? "CONFIG" : Prefix;
            long Before = Count("namespace", Namespace);
            var Page = Add(Title, Namespace);
            // A refused post answers with the form again, carrying the error element for the field
            // at fault, and the namespace count stays as it was.
            Assert.Contains("id=\"" + Error + "\"", Page);
            Assert.Contains("<form", Page);
            Assert.Equal(Before, Count("namespace", Namespace));
            Assert.Equal(0, Count("title", Title));
        }

        [Fact]
        public void EditingAModuleShowsTheNewTitleAndJournalsAnUndoableUpdate()
        {
            Add(Prefix + " Old", Prefix);
            Browser.Get(Site.Link(List(), Prefix + " Old"));
            // The module id comes from the edit form's module_id field, where Groups[1] holds the
            // captured digits. Posting that id instead of 0 makes this save an update.
            Browser.Post(Browser.Url, "module_id", Regex.Match(Browser.Get(Browser.Url), "name=\"module_id\" value=\"(\\d+)\"").Groups[1].Value,
                "title", Prefix + " New", "namespace", Prefix, "description", "A module", "page", "page.aspx", "priority", "5", "enabled", "True");
            var Page = List();
            Assert.Contains(">" + Prefix + " New</a>", Page);
            Assert.DoesNotContain(">" + Prefix + " Old</a>", Page);
            // The journal entry is found by the new title in its narrative, and its undo action is
            // an UPDATE of the title.
            Assert.Contains("UPDATE module SET title", Undo("CONFIG:MODIFIED_MODULE", Prefix + " New"));
        }

        [Fact]
        public void TheListSortsByTitleAscendingThenDescendingAndPages()
        {
            // Six modules, A to F, are added. The list shows five rows per page, so a page link
            // appears and F, sixth in the default order, lands on page 2.
            foreach (var Letter in "ABCDEF") Add(Prefix + " " + Letter, Prefix + Letter);
            var Page = List();
            Assert.Contains("<a class=\"page\"", Page);
            Assert.Equal(5, Regex.Matches(Page, "<tr class=\"row\">").Count);
            Assert.Contains(">" + Prefix + " F</a>", Browser.Get(Site.Link(Page, "2")));
            // Both sort clicks follow the same Title link from the same first page. The switch
            // from ascending to descending on the second click therefore comes from state the site
            // keeps between requests, not from the link.
            var Ascending = Browser.Get(Site.Link(Page, "Title"));
            // In ascending order, A comes before B and F is pushed off the first page. The "<"
            // after each title stops a match inside a longer title.
            Assert.True(Ascending.IndexOf(Prefix + " A<") < Ascending.IndexOf(Prefix + " B<"));
            Assert.DoesNotContain(Prefix + " F<", Ascending);
            var Descending = Browser.Get(Site.Link(Page, "Title"));
            Assert.True(Descending.IndexOf(Prefix + " F<") < Descending.IndexOf(Prefix + " E<"));
            Assert.DoesNotContain(Prefix + " A<", Descending);
        }

        [Fact]
        public void DiscardingAModuleRemovesItFromTheListAndJournalsItsUndoable()
        {
            Add(Prefix + " Gone", Prefix);
            // Without RegexOptions.Singleline the dot doesn't match a line break, so the row is
            // found only when its HTML sits on one line. The lazy .*? keeps the match to the one
            // row holding the title.
            var Row = Regex.Match(List(), "<tr class=\"row\">.*?" + Prefix + " Gone.*?</tr>").Value;
            Browser.Get(Site.Link(Row, "Discard"));
            Assert.DoesNotContain(Prefix + " Gone", List());
            Assert.Contains("CALL SP_Restore_Discarded_Module", Undo("CONFIG:DISCARDED_MODULE", Prefix + " Gone"));
        }

        [Fact]
        public void DiscardingAModuleLeavesAnotherUsersRecentOfIt()
        {
            Add(Prefix + " Shared", Prefix);
            // This is the shared tail of the user_recent queries, with the user id appended: 1 for
            // the signed-in administrator and 999 for another user.
            string Recents = "FROM user_recent WHERE narrative LIKE @P0 AND user_id = ";
            // Copies the administrator's recents of this module to user 999, so both users hold
            // one before the discard.
            Site.Scalar("INSERT INTO user_recent (user_id, namespace, data_type, identity, narrative) SELECT 999, namespace, data_type, identity, narrative " + Recents + "1", "%" + Prefix + " Shared%");
            Browser.Get(Site.Link(Regex.Match(List(), "<tr class=\"row\">.*?" + Prefix + " Shared.*?</tr>").Value, "Discard"));
            // The discard removes only the discarding user's recent and leaves user 999's copy.
            Assert.Equal(0L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) " + Recents + "1", "%" + Prefix + " Shared%")));
            Assert.Equal(1L, Convert.ToInt64(Site.Scalar("SELECT COUNT(*) " + Recents + "999", "%" + Prefix + " Shared%")));
        }

        [Fact]
        public void AModuleTheDatabaseRefusesToDiscardIsListedAndNotJournaledAsDiscarded()
        {
            Add(Prefix + " Kept", Prefix);
            // The list is filtered to this test's prefix, so its first row is the module just
            // added.
            var Row = Regex.Match(List(), "<tr class=\"row\">.*?</tr>").Value;
            // The trigger refuses UPDATE on module rows while the discard runs, which the test
            // expects to make the discard fail.
            Refusing("module", "UPDATE", () => Browser.Get(Site.Link(Row, "Discard")));
            Assert.Contains(">" + Prefix + " Kept</a>", List());
            // The refused discard leaves no journal row, so the undo lookup returns "".
            Assert.Equal("", Undo("CONFIG:DISCARDED_MODULE", Prefix + " Kept"));
        }
    }
}
