/*
 * Renders a loaded template through each transformer type and checks for a fragment of the output,
 * then checks the menu, crumb and context feed transformers on documents built in the test.
 * Template loads the template file from the source tree, relative to the test output directory,
 * and fills it as a record under modification with one list row and fixed encoded ids. The class
 * itself is the feed source handed to ContextFeedTransformer: it records each request it receives
 * in Asked, so the test can check which activities asked for a feed and in what order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;
using Xunit;
using Zalneza.Common.WebAppFramework.Transform;

namespace Tests
{
    /// <summary>The transformers on the module template (web/templates, templates.path.default in app.config).</summary>
    public class TransformTests : ITransformContextFeeds
    {
        public TransformTests() { AppConfig.Keep(); }

        /// <summary>module.xml as the Module handler fills it: a record being modified, one list row.</summary>
        private static XmlDocument Template()
        {
            var Document = new XmlDocument();
            // Goes four levels up from the test output directory, then into web/templates.
            Document.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web/templates/module.xml"));
            // The value and the previous value differ, so the what-changed table shows both.
            Document.SelectSingleNode("//datum[@name='title']/meta-info/value").InnerText = "New title";
            Document.SelectSingleNode("//datum[@name='title']/meta-info/previous-value").InnerText = "Old title";
            Document.SelectSingleNode("/template/meta-info/encoded-type").InnerText = "ENCTYPE";
            ((XmlElement)Document.SelectSingleNode("/template/activities")).SetAttribute("current-activity", "modify");
            foreach (XmlElement Activity in Document.SelectNodes("//activity")) Activity.SetAttribute("permissible", "true");
            foreach (XmlElement Identity in Document.SelectNodes("//identity")) Identity.SetAttribute("datum", "ENCID");
            var List = Document.DocumentElement.AppendChild(Document.CreateElement("list"));
            // The same ENCID text in the identities and in the row's URL lets the expected
            // fragments contain it literally.
            List.InnerXml = "<items><item><datum key=\"title\" value=\"Row title\" url=\"edit.aspx?id=ENCID\" encoded-identity=\"ENCID\"/></item></items>";
            return Document;
        }

        [Theory]
        [InlineData(typeof(HTMLTableTransformer), "<tr><td>Row title</td>")]
        [InlineData(typeof(HTMLNameValueTableTransformer), "<th>Title</th><td>New title</td>")]
        [InlineData(typeof(HTMLWhatChangedTableTransformer), "<th>Title</th><td class=\"previous\">Old title</td><td class=\"new\">New title</td>")]
        [InlineData(typeof(HTMLFormTransformer), "name=\"title\" id=\"field-title\" value=\"New title\"")]
        [InlineData(typeof(HTMLColumnarListTransformer), "<a class=\"modify\" href=\"edit.aspx?id=ENCID\">Row title</a>")]
        [InlineData(typeof(HTMLSearchBoxTransformer), "name=\"filter-title\" id=\"filter-title\" value=\"New title\"")]
        [InlineData(typeof(ActivityPanelTransformer), "href=\"http://127.0.0.1:8080/discard.aspx?type=ENCTYPE&amp;id=ENCID&amp;redirect=")]
        public void EachStylesheetTransformerRendersTheTemplate(Type Transformer, string Expected)
        {
            // Each type is built with its parameterless constructor and disposed after both
            // renders.
            using (var ATransformer = (ITransform)Activator.CreateInstance(Transformer))
            {
                Assert.Contains(Expected, ATransformer.Transform(Template()));
                // the same instance renders again
                Assert.Contains(Expected, ATransformer.Transform(Template()));
            }
        }

        [Fact]
        public void TheMenuAndCrumbTransformersRenderTheirDocuments()
        {
            var Permissions = new XmlDocument();
            // One visible option under one module gives one menu link, built from Root, the
            // option's page and its encoded type.
            Permissions.LoadXml("<permissions><module namespace=\"CONFIG\" page=\"\"><title>Configuration</title><options>"
                + "<option name=\"MODULE_VIEW\" page=\"list.aspx\" encoded-type=\"ENCTYPE\" visible=\"True\"><title>Modules</title></option></options></module></permissions>");
            using (var Menu = new AdminContentTransformer())
            {
                Assert.True(Menu.IsSecurityBased());
                Assert.Contains("href=\"http://127.0.0.1:8080/list.aspx?type=ENCTYPE\">Modules</a>", Menu.Transform(Permissions));
            }
            var Crumbs = new XmlDocument();
            // The crumb with an empty url should render as a span, and the others as links joined
            // by &gt;.
            Crumbs.LoadXml("<crumbs><crumb url=\"list.aspx\">Modules</crumb><crumb url=\"\">Edit module: X</crumb></crumbs>");
            using (var Crumb = new BreadCrumbTransformer())
                Assert.Contains("<a class=\"crumb\" href=\"list.aspx\">Modules</a> &gt; <span class=\"crumb\">Edit module: X</span>", Crumb.Transform(Crumbs));
        }

        [Fact]
        public void TheHeadRendersOnTheListPage()
        {
            // Uses the live site, so the head is checked as it is served on the Modules list.
            var Browser = new Site().SignIn();
            Assert.Contains("<head><title>Module</title><style", Browser.Get(Site.Link(Browser.Get("index.aspx"), "Modules")));
        }

        /// <summary>
        /// Filled by AcquireContextFeedTransformer in call order; it belongs to the instance, so
        /// each test starts with it empty.
        /// </summary>
        private readonly List<string> Asked = new List<string>();

        public ITransform AcquireContextFeedTransformer(string Type, IDbConnection AnIDbConnection)
        {
            // Records the activity key and the connection's state, for example LIST:Open.
            Asked.Add(Type + ":" + AnIDbConnection.State);
            if (Type == "BROKEN") throw new InvalidOperationException();
            // BROKEN throws and NONE returns null, which covers both cases where no feed can be
            // rendered; every other type gets a name-value table.
            return Type == "NONE" ? null : new HTMLNameValueTableTransformer();
        }

        [Fact]
        public void TheContextFeedRendersAFeedForEachHiddenPermissibleListOrFeedActivity()
        {
            var Document = Template();
            var Activities = Document.SelectSingleNode("/template/activities");
            // Each key is key:type:viewable:permissible. Only hidden, permissible activities of
            // type list or feed should ask for a feed; SHOWN, DENIED and EDIT each break one of
            // these conditions.
            foreach (var Key in new[] { "LIST:list:false:true", "FEED:feed:false:true", "NONE:feed:false:true", "BROKEN:list:false:true",
                "SHOWN:list:true:true", "DENIED:feed:false:false", "EDIT:modify:false:true" })
            {
                var Parts = Key.Split(':');
                // Parts is a string array, so it is passed as the params array and fills
                // placeholders 0 to 3.
                Activities.InnerXml += string.Format("<activity key=\"{0}\" type=\"{1}\" viewable=\"{2}\" permissible=\"{3}\" data-type=\"option\"/>", Parts);
            }
            using (var Feeds = new ContextFeedTransformer(this))
            {
                var Output = Feeds.Transform(Document);
                // All four are asked, in document order and with an open connection, including
                // NONE and BROKEN.
                Assert.Equal(new[] { "LIST:Open", "FEED:Open", "NONE:Open", "BROKEN:Open" }, Asked);
                var Table = new HTMLNameValueTableTransformer().Transform(Document);
                // Only LIST and FEED produce output, and each is the same name-value table, so the
                // output is that table twice; the null and throwing feeds add nothing.
                Assert.Equal(Table + Table, Output);
            }
        }
    }
}
