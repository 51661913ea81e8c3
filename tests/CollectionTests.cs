/*
 * Runs the collection handlers in-process and compares their XML items flattened to value=text
 * strings. The constructor calls AppConfig.Keep, whose static constructor restores the client
 * configuration once before any handler reads settings. Items discards a handler's cached document
 * before acquiring, so each check sees a fresh build. The database handlers use connections from
 * the default factory against the running database.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml;
using Xunit;
using Zalneza.Common.Database;
using Zalneza.Common.WebAppFramework.Collection;

namespace Tests
{
    /// <summary>The collection handlers in-process (the database ones against the started stand-in).</summary>
    public class CollectionTests
    {
        public CollectionTests() { AppConfig.Keep(); }

        /// <summary>"value=memo" of each item, the cached copy discarded first.</summary>
        private static string Items(ICollectionHandler Handler)
        {
            Handler.Discard();
            var Document = Handler.Acquire();
            // Only /collection/item elements count; an empty collection gives an empty string.
            return string.Join(";", Document.SelectNodes("/collection/item").Cast<XmlElement>().Select(i => i.GetAttribute("value") + "=" + i.InnerText));
        }

        private static string Query(IDbConnection Connection, string Sql)
        {
            using (var Command = Connection.CreateCommand())
            {
                Command.CommandText = Sql;
                return Convert.ToString(Command.ExecuteScalar());
            }
        }

        [Fact]
        public void TheCountedCollectionsGiveTheirItemsUpAndDown()
        {
            // Step 5 from 0 to 10 gives 0, 5 and 10; a negative step walks the same range from the
            // top.
            Assert.Equal("0=0;5=5;10=10", Items(new NumericCollectionHandler("n", 0, 10, 5)));
            Assert.Equal("10=10;5=5;0=0", Items(new NumericCollectionHandler("n", 0, 10, -5)));
            // The memo says "hour" for 1 and "hours" otherwise.
            Assert.Equal("1=1 hour;2=2 hours", Items(new HourCollectionHandler("h", 1, 2)));
            Assert.Equal("3=3 hours;2=2 hours;1=1 hour", Items(new HourCollectionHandler("h", 1, 3, -1)));
            // A 30-minute step from 09:00 stops at 09:30 because 10:00 passes the 09:40 end;
            // values take a fixed date part, and memos are 12-hour times.
            Assert.Equal("01/01/2001 09:00=09:00 AM;01/01/2001 09:30=09:30 AM", Items(new TimeOfDayCollectionHandler("t", DateTime.Parse("2024-05-05 09:00"), DateTime.Parse("2024-05-05 09:40"), 30)));
            Assert.Equal("01/01/2001 13:00=01:00 PM;01/01/2001 12:30=12:30 PM", Items(new TimeOfDayCollectionHandler("t", DateTime.Parse("2001-01-01 12:30"), DateTime.Parse("2001-01-01 13:00"), -30)));
            // A zero step, and a beginning after the end, are refused at construction.
            Assert.Throws<ArgumentException>(() => new NumericCollectionHandler("n", 0, 10, 0));
            Assert.Throws<ArgumentException>(() => new HourCollectionHandler("h", 5, 1, -1));
            Assert.Throws<ArgumentException>(() => new TimeOfDayCollectionHandler("t", DateTime.Parse("2001-01-01 10:00"), DateTime.Parse("2001-01-01 09:00"), -30));
        }

        [Fact]
        public void TheDateCollectionsGiveTheirItems()
        {
            var Months = Items(new MonthCollectionHandler("m")).Split(';');
            Assert.Equal(12, Months.Length);
            Assert.Equal("1=January", Months[0]);
            Assert.Equal("12=December", Months[11]);
            // The id gets _month and _year suffixes for the two parts of the given date.
            Assert.Equal("my_month=3;my_year=2024", Items(new MonthYearValueCollectionHandler("my", new DateTime(2024, 3, 5))));
            // the id gets the filter namespace; an end before the beginning is the beginning
            var Filter = new FilterDateCollectionHandler("created", new DateTime(2024, 3, 5), new DateTime(2024, 1, 1));
            Assert.Equal("filter-created_begin=03/05/2024;filter-created_end=03/05/2024", Items(Filter));
            Assert.Equal("filter-created", Filter.Acquire().DocumentElement.GetAttribute("id"));
            // Memos are tagged with xml:lang EN.
            Assert.Equal("EN", ((XmlElement)new MonthCollectionHandler("m").Acquire().SelectSingleNode("//memo")).GetAttribute("xml:lang"));
        }

        [Fact]
        public void TheDatabaseCollectionsGiveTheirItems()
        {
            using (var Connection = DbConnectionFactory.DefaultInstance().AcquireDbConnection())
            {
                // other tests add their own rows at the same time: the seeded ones are looked for
                var Modules = Items(new ModuleCollectionHandler(Connection)).Split(';');
                // Only items whose value is one digit from 1 to 4 are kept; they come in name
                // order, so Configuration, System, Undo and User give 1, 3, 4 and 2.
                Assert.Equal(new[] { "1=Configuration", "3=System", "4=Undo", "2=User" }, Modules.Where(i => "1234".Contains(i[0]) && i[1] == '='));
                var Options = Items(new OptionCollectionHandler(Connection, false)).Split(';');
                Assert.Contains("1=Modules", Options);
                // Without modules, no "_" header items appear.
                Assert.DoesNotContain(Options, i => i.StartsWith("_="));
                // with modules, a header item "_" before each module's options
                var WithModules = Items(new OptionCollectionHandler(Connection)).Split(';').ToList();
                // The last header before the Modules option belongs to that option's module,
                // Configuration.
                Assert.Equal("_=Configuration", WithModules.Take(WithModules.IndexOf("1=Modules")).Last(i => i.StartsWith("_=")));
                Assert.Contains("_=Undo", WithModules);
                Assert.Contains("1=Administrators", Items(new RoleCollectionHandler(Connection)).Split(';'));
                Assert.Equal("1=Administrators", Items(new UserRoleCollectionHandler(Connection, 1)));
                // User 0 has no roles, so the collection is empty.
                Assert.Equal("", Items(new UserRoleCollectionHandler(Connection, 0)));
                var RoleOptions = Items(new RoleOptionsCollectionHandler(Connection, 1)).Split(';');
                // Each option of role 1's group gives exactly one item.
                Assert.Equal(Query(Connection, "SELECT COUNT(*) FROM option_group_option WHERE option_group_id = 1"), RoleOptions.Length.ToString());
                Assert.Contains("1=Modules", RoleOptions);
                var Actions = new ActionCollectionHandler(Connection);
                Actions.Discard();
                var First = (XmlElement)Actions.Acquire().SelectSingleNode("/collection/item");
                // The first item is the lowest undeleted action id, and each item carries its
                // colour as a style.
                Assert.Equal(Query(Connection, "SELECT action_id FROM action WHERE deleted = 'False' ORDER BY action_id LIMIT 1"), First.GetAttribute("value"));
                Assert.StartsWith("color: #", First.GetAttribute("style"));
            }
        }

        [Fact]
        public void AFailedQueryThrowsAndCachesNothing()
        {
            var Closed = DbConnectionFactory.DefaultInstance().AcquireDbConnection();
            Closed.Close();
            // On a closed connection, each handler's query throws an InvalidOperationException or
            // an exception derived from it.
            foreach (var Handler in new ICollectionHandler[] { new ModuleCollectionHandler(Closed), new UserRoleCollectionHandler(Closed, 1), new ActionCollectionHandler(Closed) })
                Assert.ThrowsAny<InvalidOperationException>(() => Items(Handler));
            Closed.Dispose();
            using (var Connection = DbConnectionFactory.DefaultInstance().AcquireDbConnection())
                Assert.Contains("1=Configuration", string.Join(";", new ModuleCollectionHandler(Connection).Acquire().SelectNodes("/collection/item").Cast<XmlElement>().Select(i => i.GetAttribute("value") + "=" + i.InnerText)));
        }
    }
}
