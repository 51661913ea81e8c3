/*
 * Checks that edits and discards made through the Modules screens appear on the index as undo
 * links, and that following a link restores the record and journals the undo. The constructor
 * signs in and adds one module titled with a random U prefix plus ' Old'. Edit renames that module
 * and returns the index link whose text is the expected undo title, and List filters the Modules
 * list by the prefix. Undone counts the USER:ACTION_UNDONE journal rows whose narrative is that
 * title.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>The UNDO module's links to undo.aspx, followed from the menu as the signed-in administrator.</summary>
    public class UndoTests
    {
        private readonly Site Browser = new Site().SignIn();
        /// <summary>
        /// A 'U' plus eight hex digits of a GUID, so the titles and namespace differ in each test.
        /// </summary>
        private readonly string Prefix = "U" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string ListUrl;

        public UndoTests()
        {
            ListUrl = Site.Link(Browser.Get("index.aspx"), "Modules");
            Browser.Get(Site.Link(Browser.Get(ListUrl), "Add"));
            // A module_id of 0 creates the module; its namespace is the bare prefix.
            Browser.Post(Browser.Url, "module_id", "0", "title", Prefix + " Old", "namespace", Prefix,
                "description", "A module", "page", "page.aspx", "priority", "5", "enabled", "True");
        }

        private string List()
        {
            return Browser.Post(ListUrl, "filter-title", Prefix);
        }

        private static long Undone(string Title)
        {
            return Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM user_action WHERE action_id = 'USER:ACTION_UNDONE' AND narrative = @P0", Title));
        }

        /// <summary>Renames the module to New (or the given suffix); gives the menu's link that undoes it.</summary>
        private string Edit(string Title, string New = " New")
        {
            Browser.Get(Site.Link(List(), Prefix + " Old"));
            // Reads the record's numeric id from the edit form's hidden field and posts it back
            // with the new title and the other fields unchanged.
            Browser.Post(Browser.Url, "module_id", Regex.Match(Browser.Get(Browser.Url), "name=\"module_id\" value=\"(\\d+)\"").Groups[1].Value,
                "title", Prefix + New, "namespace", Prefix, "description", "A module", "page", "page.aspx", "priority", "5", "enabled", "True");
            // Site.Link fails the test if the index has no link with exactly this title.
            return Site.Link(Browser.Get("index.aspx"), Title);
        }

        [Fact]
        public void UndoingAnEditBringsTheOldTitleBackAndJournalsIt()
        {
            // The expected undo link text, built from the new title; for prefix U1234abcd it is
            // 'Rollback modifications to the Title of the U1234abcd New Module.'
            string Title = "Rollback modifications to the Title of the " + Prefix + " New Module.";
            string Link = Edit(Title);
            Assert.Contains("undo.aspx?id=", Link);
            var Index = Browser.Get(Link);
            // After the undo the site redirects to the index, and the link is gone from it.
            Assert.EndsWith("/index.aspx", Browser.Url);
            Assert.DoesNotContain(Title, Index);
            Assert.Equal(1, Undone(Title));
            var Page = List();
            Assert.Contains(">" + Prefix + " Old</a>", Page);
            Assert.DoesNotContain(Prefix + " New", Page);
        }

        [Fact]
        public void AnUndoTheDatabaseRefusesIsOfferedAgainAndThenSucceeds()
        {
            string Title = "Rollback modifications to the Title of the " + Prefix + " New Module.";
            string Link = Edit(Title);
            // The first follow of the link runs inside ModuleTests.Refusing for module UPDATEs.
            // The undo link must still be on the index afterwards, and a second follow restores
            // the old title.
            ModuleTests.Refusing("module", "UPDATE", () => Browser.Get(Link));
            Assert.Contains(Title, Browser.Get("index.aspx"));
            Browser.Get(Link);
            Assert.Contains(">" + Prefix + " Old</a>", List());
        }

        [Fact]
        public void AnEditWhoseNewTitleHoldsASemicolonIsUndone()
        {
            // A semicolon in the new title must not stop the undo; the returned link is followed
            // at once.
            Browser.Get(Edit("Rollback modifications to the Title of the " + Prefix + " A; B Module.", " A; B"));
            Assert.Contains(">" + Prefix + " Old</a>", List());
        }

        [Fact]
        public void UndoingADiscardListsTheModuleAgainOnceOnly()
        {
            string Title = "Restore discarded " + Prefix + " Old module.";
            // The first list row; the filter limits the list to this test's module.
            var Row = Regex.Match(List(), "<tr class=\"row\">.*?</tr>").Value;
            Browser.Get(Site.Link(Row, "Discard"));
            string Link = Site.Link(Browser.Get("index.aspx"), Title);
            Browser.Get(Link);
            Assert.Contains(">" + Prefix + " Old</a>", List());
            // discarded again, the same link restores nothing
            Browser.Get(Site.Link(Regex.Match(List(), "<tr class=\"row\">.*?</tr>").Value, "Discard"));
            // After a second discard, following the used link again leaves the module off the
            // list, and the journal still holds only one undo.
            Browser.Get(Link);
            Assert.DoesNotContain(Prefix + " Old", List());
            Assert.Equal(1, Undone(Title));
        }
    }
}
