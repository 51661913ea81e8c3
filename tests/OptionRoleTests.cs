/*
 * Drives the option and role screens through a signed-in Site session and checks the pages, the
 * option, option_group and user_action tables, and the menu another user sees. Each test gets its
 * own prefix and reads the Options and Roles links once from the menu. AddOption and SaveRole post
 * forms, Id, OptionId and Journal read the database through Site.Scalar, and Checked reads which
 * option boxes a role form has ticked. The refusal tests borrow ModuleTests.Refusing to make one
 * table refuse writes while a step runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using Zalneza.Common.Utils;

namespace Tests
{
    /// <summary>The option and role screens (list, filter, add, edit, discard, a role's options) as the signed-in administrator.</summary>
    public class OptionRoleTests
    {
        /// <summary>
        /// A new instance per test means a fresh sign-in and a fresh prefix for each test.
        /// </summary>
        private readonly Site Browser = new Site().SignIn();
        private readonly string Prefix = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string OptionsUrl, RolesUrl;

        public OptionRoleTests()
        {
            // Both list URLs come from one load of the menu page.
            var Menu = Browser.Get("index.aspx");
            OptionsUrl = Site.Link(Menu, "Options");
            RolesUrl = Site.Link(Menu, "Roles");
        }

        /// <summary>
        /// Opens the add form through the options list's Add link and posts a new option (option_id
        /// 0) named Name in module ModuleId. The title is set to Name plus " title", and the edit
        /// test's expected undo statement relies on that.
        /// </summary>
        private string AddOption(string Name, object ModuleId)
        {
            Browser.Get(Site.Link(Browser.Get(OptionsUrl), "Add"));
            return Browser.Post(Browser.Url, "option_id", "0", "module_id", ModuleId.ToString(), "name", Name, "title", Name + " title",
                "description", "An option", "page", "list.aspx", "data_type", "module", "locator_field", "module_id", "priority", "5", "visible", "True");
        }

        /// <summary>
        /// Runs a scalar query and converts its result to long, for ids and counts alike.
        /// </summary>
        private static long Id(string Sql, params object[] Values)
        {
            return Convert.ToInt64(Site.Scalar(Sql, Values));
        }

        /// <summary>
        /// Returns the highest option_id with this name in this module. COALESCE gives 0 when there
        /// is none, so a removed option reads as 0.
        /// </summary>
        private static long OptionId(string Name, object ModuleId)
        {
            return Id("SELECT COALESCE(MAX(option_id), 0) FROM [option] WHERE name = @P0 AND module_id = @P1", Name, ModuleId);
        }

        /// <summary>
        /// Column is pasted into the SQL text and names the journal column to return.
        /// Convert.ToString turns a null or DBNull result into "", which the refusal tests compare
        /// against.
        /// </summary>
        private static string Journal(string Column, string ActionId, string Text)
        {
            return Convert.ToString(Site.Scalar("SELECT " + Column + " FROM user_action WHERE action_id = @P0 AND narrative LIKE @P1", ActionId, "%" + Text + "%"));
        }

        /// <summary>
        /// Loads the role form, then posts to the same URL; option_group_id 0 saves a new role and
        /// an existing id updates it. Fields is a flat list of name and value pairs, and each
        /// ticked option adds one, so options 12 and 15 add options-values:12=12 and
        /// options-values:15=15. An option left out isn't posted at all, as with an unticked box.
        /// </summary>
        private string SaveRole(string Url, long RoleId, params long[] Options)
        {
            Browser.Get(Url);
            var Fields = new List<string> { "option_group_id", RoleId.ToString(), "name", Prefix + " role",
                "description", "A role", "echelon", "10", "administrative", "False" };
            foreach (var Option in Options) Fields.AddRange(new[] { "options-values:" + Option, Option.ToString() });
            return Browser.Post(Url, Fields.ToArray());
        }

        /// <summary>
        /// Collects, in page order, the ids of option boxes whose tag has checked after its name
        /// attribute; [^&gt;]* keeps the search inside one tag. Two ticked boxes, 12 and 15, give
        /// "12,15".
        /// </summary>
        private static string Checked(string Form)
        {
            return string.Join(",", Regex.Matches(Form, "name=\"options-values:(\\d+)\"[^>]*checked").Cast<Match>().Select(AMatch => AMatch.Groups[1].Value));
        }

        [Fact]
        public void TwoOptionsAddedToAModuleAreListedAndTheListFiltersToThatModule()
        {
            // Makes a module of its own through the Modules add form, so the module filter has a
            // module holding only this test's options.
            Browser.Get(Site.Link(Browser.Get(Site.Link(Browser.Get("index.aspx"), "Modules")), "Add"));
            Browser.Post(Browser.Url, "module_id", "0", "title", Prefix, "namespace", Prefix, "page", "index.aspx", "priority", "5", "enabled", "True");
            var ModuleId = Id("SELECT module_id FROM module WHERE namespace = @P0", Prefix);
            AddOption(Prefix + "_ONE", ModuleId);
            AddOption(Prefix + "_TWO", ModuleId);
            var Page = Browser.Post(OptionsUrl, "filter-name", Prefix);
            Assert.Contains(">" + Prefix + "_ONE</a>", Page);
            Assert.Contains(">" + Prefix + "_TWO</a>", Page);
            // the new module is offered by the module filter, which gives its two options only
            Assert.Contains("<option value=\"" + ModuleId + "\">" + Prefix + "</option>", Page);
            // Filtering by that module with an empty name filter gives exactly the two rows.
            Assert.Equal(2, Regex.Matches(Browser.Post(OptionsUrl, "filter-module_id", ModuleId.ToString(), "filter-name", ""), "<tr class=\"row\">").Count);
            // the list's identity fixes the module; a posted filter of another module does not break it
            var ModuleList = OptionsUrl + "&id=" + Utilities.Encode(ModuleId.ToString());
            Assert.Equal(2, Regex.Matches(Browser.Get(ModuleList), "<tr class=\"row\">").Count);
            // A posted filter for module 1 still gives the same two rows.
            Assert.Equal(2, Regex.Matches(Browser.Post(ModuleList, "filter-module_id", "1"), "<tr class=\"row\">").Count);
        }

        [Theory]
        [InlineData("", 1, true)]
        [InlineData("_TAKEN", 1, true)]
        [InlineData("_TAKEN", 3, false)]
        public void AnOptionWithAnEmptyNameOrANameTakenInItsModuleIsRefused(string Suffix, int ModuleId, bool Refused)
        {
            // The cases are an empty name in module 1, a name already in module 1, and that same
            // name in module 3. The last is accepted because the name is taken only in module 1.
            string Name = Suffix == "" ? "" : Prefix + Suffix;
            // Every case first adds the taken name to module 1, so the second and third cases meet
            // an existing option.
            AddOption(Prefix + "_TAKEN", 1);
            // The count spans all modules, so the accepted case raises it by exactly one.
            long Before = Id("SELECT COUNT(*) FROM [option] WHERE name = @P0", Name);
            var Page = AddOption(Name, ModuleId);
            Assert.Equal(Refused, Page.Contains("id=\"error-name\""));
            Assert.Equal(Before + (Refused ? 0 : 1), Id("SELECT COUNT(*) FROM [option] WHERE name = @P0", Name));
        }

        [Fact]
        public void EditingAndDiscardingAnOptionAreJournaled()
        {
            AddOption(Prefix + "_EDIT", 1);
            // This local string shadows the Id method inside this test.
            var Id = OptionId(Prefix + "_EDIT", 1).ToString();
            Browser.Get(Site.Link(Browser.Post(OptionsUrl, "filter-name", Prefix), Prefix + "_EDIT"));
            Browser.Post(Browser.Url, "option_id", Id, "module_id", "1", "name", Prefix + "_EDIT", "title", Prefix + " new title",
                "description", "An option", "page", "list.aspx", "data_type", "module", "locator_field", "module_id", "priority", "5", "visible", "True");
            Assert.Contains(">" + Prefix + " new title<", Browser.Post(OptionsUrl, "filter-name", Prefix));
            // The undo statement puts back the old title, the name plus " title", and only matches
            // while the row still carries the new title.
            Assert.Equal("UPDATE [option] SET title = '" + Prefix + "_EDIT title' WHERE option_id = '" + Id + "' AND title = '" + Prefix + " new title'",
                Journal("undo_actions", "CONFIG:MODIFIED_OPTION", Prefix + " new title"));
            var Row = Regex.Match(Browser.Post(OptionsUrl, "filter-name", Prefix), "<tr class=\"row\">.*?" + Prefix + "_EDIT.*?</tr>").Value;
            // The page the discard answers with no longer lists the option.
            Assert.DoesNotContain(Prefix + "_EDIT", Browser.Get(Site.Link(Row, "Discard")));
            Assert.NotEqual("", Journal("action_id", "CONFIG:DISCARDED_OPTION", Prefix + "_EDIT"));
            // OptionId reads 0, so the option row is gone from the table, not just hidden.
            Assert.Equal(0, OptionId(Prefix + "_EDIT", 1));
        }

        [Fact]
        public void ARoleKeepsItsOptionsSelectedChangesThemAndIsDiscarded()
        {
            // The add form is loaded before the options exist and again after, to show that it
            // lists the options current at each load.
            var AddUrl = Site.Link(Browser.Get(RolesUrl), "Add");
            Browser.Get(AddUrl);
            AddOption(Prefix + "_A", 1);
            AddOption(Prefix + "_B", 1);
            // ACTION_VIEW in module 1 is an option the test expects to exist already.
            long A = OptionId(Prefix + "_A", 1), B = OptionId(Prefix + "_B", 1), Actions = OptionId("ACTION_VIEW", 1);
            // options added after the role form was first shown are offered by it
            Assert.Contains("name=\"options-values:" + B + "\"", Browser.Get(AddUrl));
            SaveRole(AddUrl, 0, A, B);
            var RoleId = Id("SELECT option_group_id FROM option_group WHERE name = @P0", Prefix + " role");
            var EditUrl = Site.Link(Browser.Post(RolesUrl, "filter-name", Prefix), Prefix + " role");
            // The expected strings follow the order in which the form shows the boxes.
            Assert.Equal(A + "," + B, Checked(Browser.Get(EditUrl)));
            // Saving B and ACTION_VIEW drops A and adds ACTION_VIEW.
            SaveRole(EditUrl, RoleId, B, Actions);
            Assert.Equal(B + "," + Actions, Checked(Browser.Get(EditUrl)));
            var Row = Regex.Match(Browser.Post(RolesUrl, "filter-name", Prefix), "<tr class=\"row\">.*?</tr>").Value;
            Assert.DoesNotContain(Prefix + " role", Browser.Get(Site.Link(Row, "Discard")));
            // The role's undo calls a restore procedure with the role id quoted.
            Assert.Equal("CALL SP_Restore_Discarded_Role('" + RoleId + "')", Journal("undo_actions", "CONFIG:DISCARDED_OPTION_GROUP", Prefix + " role"));
        }

        [Fact]
        public void AnOptionOrARoleTheDatabaseRefusesToDiscardIsNotJournaledAsDiscarded()
        {
            AddOption(Prefix + "_KEPT", 1);
            // A role saved with no options, which the test then tries to discard.
            SaveRole(Site.Link(Browser.Get(RolesUrl), "Add"), 0);
            // The option discard is refused through DELETE on [option] and the role discard
            // through UPDATE on option_group. The two Refusing calls run one after the other, so
            // each drops its trigger before the next creates one.
            ModuleTests.Refusing("[option]", "DELETE", () => Browser.Get(Site.Link(Regex.Match(Browser.Post(OptionsUrl, "filter-name", Prefix), "<tr class=\"row\">.*?</tr>").Value, "Discard")));
            ModuleTests.Refusing("option_group", "UPDATE", () => Browser.Get(Site.Link(Regex.Match(Browser.Post(RolesUrl, "filter-name", Prefix), "<tr class=\"row\">.*?</tr>").Value, "Discard")));
            // Neither refused discard writes a journal entry.
            Assert.Equal("", Journal("action_id", "CONFIG:DISCARDED_OPTION", Prefix + "_KEPT"));
            Assert.Equal("", Journal("action_id", "CONFIG:DISCARDED_OPTION_GROUP", Prefix + " role"));
        }

        [Fact]
        public void ARoleSaveThatFailsKeepsTheRolesOptions()
        {
            AddOption(Prefix + "_A", 1);
            AddOption(Prefix + "_GONE", 1);
            long A = OptionId(Prefix + "_A", 1), Gone = OptionId(Prefix + "_GONE", 1), Actions = OptionId("ACTION_VIEW", 1);
            SaveRole(Site.Link(Browser.Get(RolesUrl), "Add"), 0, A);
            var RoleId = Id("SELECT option_group_id FROM option_group WHERE name = @P0", Prefix + " role");
            var EditUrl = Site.Link(Browser.Post(RolesUrl, "filter-name", Prefix), Prefix + " role");
            // With option_group updates refused the save fails, and the role still has only A
            // ticked, so the switch to ACTION_VIEW isn't kept.
            ModuleTests.Refusing("option_group", "UPDATE", () => SaveRole(EditUrl, RoleId, Actions));
            Assert.Equal(A.ToString(), Checked(Browser.Get(EditUrl)));
            // an option discarded while the form was open fails its insert
            Site.Scalar("DELETE FROM [option] WHERE option_id = @P0", Gone);
            // Saving ACTION_VIEW together with the deleted option fails, and the role again keeps
            // only A, so ACTION_VIEW from the same save isn't kept either.
            SaveRole(EditUrl, RoleId, Actions, Gone);
            Assert.Equal(A.ToString(), Checked(Browser.Get(EditUrl)));
        }

        [Fact]
        public void AChangeToTheOptionsOfAUsersRoleShowsInTheirMenuAtTheNextSignIn()
        {
            var AddUrl = Site.Link(Browser.Get(RolesUrl), "Add");
            SaveRole(AddUrl, 0, OptionId("MODULE_VIEW", 1));
            var RoleId = Id("SELECT option_group_id FROM option_group WHERE name = @P0", Prefix + " role");
            // Creates a user whose login is the prefix and copies the administrator's gatekey, so
            // the password changeme posted below signs them in.
            Site.Scalar("INSERT INTO user (client_id, login, gatekey, first_name, last_name) SELECT 1, @P0, u.gatekey, 'Test', 'User' FROM user u WHERE u.login = 'admin'", Prefix);
            // Gives that user the new role, which holds only MODULE_VIEW.
            Site.Scalar("INSERT INTO user_option_group (user_id, option_group_id) SELECT u.user_id, @P1 FROM user u WHERE u.login = @P0", Prefix, RoleId);
            // A separate Site that isn't signed in, so the new user's session stays apart from the
            // administrator's.
            var User = new Site();
            var Menu = User.Post("default.aspx", "login", Prefix, "gatekey", "changeme");
            Assert.Contains(">Modules</a>", Menu);
            Assert.DoesNotContain(">Actions</a>", Menu);
            // The administrator switches the role to only ACTION_VIEW while the user is still
            // signed in.
            SaveRole(Site.Link(Browser.Post(RolesUrl, "filter-name", Prefix), Prefix + " role"), RoleId, OptionId("ACTION_VIEW", 1));
            // The menu is checked after signing out and in again, which is when the change is
            // expected to show.
            User.Get("logout.aspx");
            Menu = User.Post("default.aspx", "login", Prefix, "gatekey", "changeme");
            Assert.Contains(">Actions</a>", Menu);
            Assert.DoesNotContain(">Modules</a>", Menu);
        }
    }
}
