/*
 * Drives the site's action and notification screens over HTTP as a signed-in user, then checks
 * both the rendered pages and the database rows behind them. Each test gets its own Browser
 * session and an eight-character prefix, so the actions, categories and notifications it creates
 * can be told apart from other tests' rows. Submit reposts whatever form the browser last fetched,
 * so every call to it must follow the Get or Post that produced that page. Journal entries are
 * read back through Undo and their undo statements compared as text.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The action screens (list, add, edit, discard) and the notification and notification-category
    /// screens (add from the menu, reopen from the menu's recent items, edit, discard) as the
    /// signed-in administrator.
    /// </summary>
    public class ActionNotificationTests
    {
        private readonly Site Browser = new Site().SignIn();
        /// <summary>
        /// Eight hex digits of a fresh GUID behind a "T"; xUnit builds a new instance for each
        /// test, so every test marks its ids and titles with its own prefix.
        /// </summary>
        private readonly string Prefix = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string ListUrl;

        public ActionNotificationTests()
        {
            // Taken once per instance from the menu's "Actions" link, since every helper below
            // starts from the list.
            ListUrl = Site.Link(Browser.Get("index.aspx"), "Actions");
        }

        /// <summary>Posts the form of the page back as a browser would: the values its inputs and
        /// text areas hold, with the given ones changed.</summary>
        private string Submit(string Page, params string[] NamesAndValues)
        {
            var Fields = new Dictionary<string, string>();
            // Only inputs written with type before name and name before value are collected; other
            // attribute orders, selects and checkboxes are missed, which is why callers pass
            // fields such as "administrative" themselves.
            foreach (Match AMatch in Regex.Matches(Page, "<input type=\"(?:hidden|text)\" name=\"([^\"]*)\"[^>]*? value=\"([^\"]*)\""))
                Fields[AMatch.Groups[1].Value] = WebUtility.HtmlDecode(AMatch.Groups[2].Value);
            foreach (Match AMatch in Regex.Matches(Page, "<textarea name=\"([^\"]*)\"[^>]*>([^<]*)</textarea>"))
                Fields[AMatch.Groups[1].Value] = WebUtility.HtmlDecode(AMatch.Groups[2].Value);
            // Arguments come in name/value pairs; a given name overrides the value read from the
            // page, and an odd count throws on the missing last value.
            for (int i = 0; i < NamesAndValues.Length; i += 2) Fields[NamesAndValues[i]] = NamesAndValues[i + 1];
            var Flat = new List<string>();
            foreach (var Field in Fields) { Flat.Add(Field.Key); Flat.Add(Field.Value); }
            // Posts back to the URL of the page last fetched, which is why callers nest the Get of
            // the form inside the call.
            return Browser.Post(Browser.Url, Flat.ToArray());
        }

        private string AddAction(string ActionId, string Title)
        {
            // Opens the list, follows its Add link and submits; the fixed colour is what the list
            // test later finds in the row's style.
            return Submit(Browser.Get(Site.Link(Browser.Get(ListUrl), "Add")), "action_id", ActionId, "title", Title, "display_color", "#336699");
        }

        /// <summary>The list, filtered to this test's own actions by their title prefix.</summary>
        private string List()
        {
            return Browser.Post(ListUrl, "filter-title", Prefix);
        }

        private static long Count(string Sql, string Value)
        {
            // Sql is everything after FROM, WHERE clause included; only Value is bound, as @P0.
            return Convert.ToInt64(Site.Scalar("SELECT COUNT(*) FROM " + Sql, Value));
        }

        private static string Undo(string ActionId, string Narrative)
        {
            // The journal row is found by its action key and a narrative containing the given
            // text; with no such row or a null column, Convert.ToString yields an empty string,
            // which the refusal tests expect.
            return Convert.ToString(Site.Scalar("SELECT undo_actions FROM user_action WHERE action_id = @P0 AND narrative LIKE @P1", ActionId, "%" + Narrative + "%"));
        }

        /// <summary>The menu's recent item of the given narrative, opened.</summary>
        private string Recent(string Narrative)
        {
            // The recents list is cut out first so that a same-named link elsewhere on the menu is
            // not followed; without RegexOptions.Singleline the list must sit on one line of the
            // page.
            return Browser.Get(Site.Link(Regex.Match(Browser.Get("index.aspx"), "<ul class=\"recents\">.*?</ul>").Value, Narrative));
        }

        [Fact]
        public void AddingTwoActionsShowsBothInTheList()
        {
            AddAction(Prefix + ":ONE", Prefix + " One");
            AddAction(Prefix + ":TWO", Prefix + " Two");
            var Page = List();
            // Ids appear as link text, so the closing anchor pins the match to the whole id.
            Assert.Contains(">" + Prefix + ":ONE</a>", Page);
            Assert.Contains(">" + Prefix + ":TWO</a>", Page);
            Assert.Contains("style=\"color: #336699;\">" + Prefix + " Two<", Page);
        }

        [Theory]
        [InlineData("CONFIG:MODIFIED_ACTION", " Taken", "error-action_id")]
        [InlineData("{0}", " No colon", "error-action_id")]
        [InlineData("{0}:EMPTY", null, "error-title")]
        public void AnActionWithATakenOrMisshapenIdOrAnEmptyTitleIsRefused(string ActionId, string Title, string Error)
        {
            // A pattern without {0}, as in the taken-id case, stays as given; "{0}" alone becomes
            // the bare prefix, which has no colon.
            ActionId = string.Format(ActionId, Prefix);
            // A null title from InlineData becomes an empty one; the others get the prefix so they
            // are unique.
            Title = Title == null ? "" : Prefix + Title;
            // Counted first, since the taken id already exists and must still exist exactly as
            // often after the refusal.
            long Before = Count("action WHERE action_id = @P0", ActionId);
            var Page = AddAction(ActionId, Title);
            Assert.Contains("id=\"" + Error + "\"", Page);
            // A refused post comes back as the form again, not as the list.
            Assert.Contains("<form", Page);
            Assert.Equal(Before, Count("action WHERE action_id = @P0", ActionId));
            // The title <> '' clause keeps empty titles from other rows out of this count; for the
            // empty-title case it is 0 by construction.
            Assert.Equal(0, Count("action WHERE title = @P0 AND title <> ''", Title));
        }

        [Fact]
        public void EditingAndDiscardingAnActionAreJournaledWithTheirUndo()
        {
            AddAction(Prefix + ":EDIT", Prefix + " Old");
            // The edit page is reached through the id's link in the filtered list, and only the
            // title is changed.
            Submit(Browser.Get(Site.Link(List(), Prefix + ":EDIT")), "title", Prefix + " New");
            var Page = List();
            Assert.Contains(">" + Prefix + " New<", Page);
            // The modification's narrative holds the new title, and its undo sets the old one
            // back.
            Assert.Contains("UPDATE action SET title = '" + Prefix + " Old' WHERE action_id = '" + Prefix + ":EDIT'", Undo("CONFIG:MODIFIED_ACTION", Prefix + " New"));
            // The row is isolated first so that its own Discard link is followed, not another
            // row's; the match must stay within one line of the page.
            var Row = Regex.Match(Page, "<tr class=\"row\">.*?" + Prefix + ":EDIT.*?</tr>").Value;
            Browser.Get(Site.Link(Row, "Discard"));
            Assert.DoesNotContain(Prefix + ":EDIT", List());
            Assert.Contains("CALL SP_Restore_Discarded_Action('" + Prefix + ":EDIT')", Undo("CONFIG:DISCARDED_ACTION", Prefix + ":EDIT"));
        }

        [Fact]
        public void AnActionTheDatabaseRefusesToDiscardIsListedAndNotJournaledAsDiscarded()
        {
            AddAction(Prefix + ":KEPT", Prefix + " Kept");
            var Row = Regex.Match(List(), "<tr class=\"row\">.*?" + Prefix + ":KEPT.*?</tr>").Value;
            // The discard request is made inside ModuleTests.Refusing for UPDATE on the action
            // table; afterwards the action must still be listed and no discard journal row exist.
            ModuleTests.Refusing("action", "UPDATE", () => Browser.Get(Site.Link(Row, "Discard")));
            Assert.Contains(">" + Prefix + ":KEPT</a>", List());
            Assert.Equal("", Undo("CONFIG:DISCARDED_ACTION", Prefix + ":KEPT"));
        }

        [Fact]
        public void ACategoryAndANotificationInItAreReopenedFromTheRecentItemsEditedAndDiscarded()
        {
            var Index = Browser.Get("index.aspx");
            Submit(Browser.Get(Site.Link(Index, "Notification categories")), "title", Prefix + " Category", "administrative", "False", "description", "Grouped");
            var Category = Recent(Prefix + " Category");
            // Kept because Browser.Url changes with each later request, and the category is
            // discarded from this page at the end.
            string CategoryUrl = Browser.Url;
            // Digits only, so the id can be concatenated into the Count queries below.
            string CategoryId = Regex.Match(Category, "name=\"notification_category_id\" value=\"(\\d+)\"").Groups[1].Value;
            Submit(Category, "title", Prefix + " Renamed", "administrative", "True");
            Assert.Equal(1, Count("notification_category WHERE notification_category_id = " + CategoryId + " AND title = @P0 AND administrative = 'True'", Prefix + " Renamed"));

            // Category 0 is refused; the returned page keeps the identifier and title, so the
            // resubmit below only changes the category.
            var Refused = Submit(Browser.Get(Site.Link(Index, "Notifications")), "notification_category_id", "0", "identifier", Prefix + ".note", "title", Prefix + " Note");
            Assert.Contains("id=\"error-notification_category_id\"", Refused);
            Submit(Refused, "notification_category_id", CategoryId);
            var Notification = Recent(Prefix + ".note");
            string NotificationUrl = Browser.Url;
            Assert.Contains("name=\"notification_category_id\" id=\"field-notification_category_id\" value=\"" + CategoryId + "\"", Notification);
            Submit(Notification, "identifier", Prefix + ".renamed");
            var NotificationUndo = Undo("CONFIG:MODIFIED_NOTIFICATION", Prefix + ".renamed");
            Assert.Contains("UPDATE notification SET identifier = '" + Prefix + ".note'", NotificationUndo);
            // The category was not changed by this edit, so its undo must not reset it.
            Assert.DoesNotContain("SET category", NotificationUndo);
            Assert.Contains("UPDATE notification_category SET title = '" + Prefix + " Category'", Undo("CONFIG:MODIFIED_NOTIFICATION_CATEGORY", Prefix + " Renamed"));

            // The notification is discarded before its category, each from its own saved edit
            // page.
            Browser.Get(Site.Link(Browser.Get(NotificationUrl), "Discard notification"));
            Browser.Get(Site.Link(Browser.Get(CategoryUrl), "Discard notification category"));
            var Menu = Browser.Get("index.aspx");
            Assert.DoesNotContain(">" + Prefix, Menu);
            // The discarded notification stays in the table, marked deleted, with its category and
            // renamed identifier.
            Assert.Equal(1, Count("notification WHERE deleted = 'True' AND notification_category_id = " + CategoryId + " AND identifier = @P0", Prefix + ".renamed"));
            Assert.Contains("CALL SP_Restore_Discarded_Notification(", Undo("CONFIG:DISCARDED_NOTIFICATION", Prefix + ".renamed"));
            Assert.Contains("CALL SP_Restore_Discarded_Notification_Category('" + CategoryId + "')", Undo("CONFIG:DISCARDED_NOTIFICATION_CATEGORY", Prefix + " Renamed"));
        }

        [Fact]
        public void ACategoryTheDatabaseRefusesToDiscardIsNotJournaledAsDiscarded()
        {
            Submit(Browser.Get(Site.Link(Browser.Get("index.aspx"), "Notification categories")), "title", Prefix + " Kept", "administrative", "False", "description", "Kept");
            var Category = Recent(Prefix + " Kept");
            // As with actions, the discard runs while the database refuses UPDATE on
            // notification_category; the row stays undeleted and unjournaled.
            ModuleTests.Refusing("notification_category", "UPDATE", () => Browser.Get(Site.Link(Category, "Discard notification category")));
            Assert.Equal(1, Count("notification_category WHERE deleted = 'False' AND title = @P0", Prefix + " Kept"));
            Assert.Equal("", Undo("CONFIG:DISCARDED_NOTIFICATION_CATEGORY", Prefix + " Kept"));
        }
    }
}
