/*
 * Provides the shared flow for XML collections backed by a cache. Acquire either reparses a cached
 * document or builds a fresh one, and during a fresh build the subclass's QueryDataCollection adds
 * rows through the AppendItem overloads. The root node and the item helpers share the
 * XmlResponseDoc and ParentNode fields, so AppendItem only works while Acquire is building.
 * Discard removes the cache entry under the same colon-free name that Acquire reads and writes.
 */
namespace Zalneza.Common.WebAppFramework.Collection {
   using System;
   using System.Configuration;
   using System.Security.Authentication;
   using System.Web.UI;
   using System.Xml;
   using Zalneza.Common.Persistence;
   using Zalneza.Common.Utils;

   public abstract class CollectionHandlerTemplate : ICollectionHandler, IDisposable {
      protected const string DEFAULT_CACHE_SUFFIX = ".collect.cache";
      /// <summary>
      /// Reset by each Acquire call. ParentNode is set only during a fresh build, so AppendItem
      /// returns null outside one.
      /// </summary>
      private XmlDocument XmlResponseDoc = null;
      private XmlNode ParentNode = null;
      protected ICacheProvider ACacheProvider = null;
      protected string CacheName = string.Empty;
      /// <summary>
      /// Passed to HasExpired to decide whether the cached XML can still be used.
      /// </summary>
      protected CachePeriods CachePeriod = CachePeriods.YEAR_LONG_CACHE_PERIOD;
      protected string CollectionId = string.Empty;
      public CollectionHandlerTemplate(string ACollectionId) : base() {
         if (!string.IsNullOrEmpty(ACollectionId)) {
            this.CollectionId = ACollectionId;
         } else {
            throw new ArgumentException("CollectionId cannot be null or empty. Please supply a valid CollectionId argument.");
         }
         // The provider comes from the default factory with a null argument. If none is returned,
         // Acquire skips the cache and queries every time.
         this.ACacheProvider = CacheProviderFactory.DefaultInstance().AcquireCacheProvider(null);
      }
      #region IDisposable Members

      public void Dispose() {
      }

      #endregion

      protected abstract void QueryDataCollection();

      public XmlDocument Acquire() {
         this.XmlResponseDoc = null;
         this.ParentNode = null;
         this.XmlResponseDoc = new XmlDocument();
         // Colons become dashes before the name is used, so "a:b.collect.cache" becomes
         // "a-b.collect.cache".
         this.CacheName = this.CacheName.Replace(':', '-');
         if (ACacheProvider != null && !string.IsNullOrEmpty(this.CacheName) && !this.ACacheProvider.HasExpired(this.CacheName, this.CachePeriod)) {
            // On a cache hit the stored string is parsed back and QueryDataCollection is not
            // called.
            this.XmlResponseDoc.LoadXml(this.ACacheProvider.Read(this.CacheName).ToString());
         } else {
            InitializeResponseDocument();
            // The root has to exist before the query runs, because AppendItem attaches items to
            // ParentNode.
            QueryDataCollection();
            if (this.ACacheProvider != null && !string.IsNullOrEmpty(this.CacheName)) {
               // InnerXml includes the cached attribute, so later cache hits report the time the
               // document was first built.
               this.ACacheProvider.Write(this.CacheName, XmlResponseDoc.InnerXml);
            }
         }
         return this.XmlResponseDoc;
      }

      private void InitializeResponseDocument() {
         this.ParentNode = this.XmlResponseDoc.AppendChild(this.XmlResponseDoc.CreateElement("collection"));
         XmlAttribute Id = this.XmlResponseDoc.CreateAttribute("id");
         XmlAttribute CachedOn = this.XmlResponseDoc.CreateAttribute("cached");
         this.ParentNode.Attributes.Append(Id);
         this.ParentNode.Attributes.Append(CachedOn);
         Id.AppendChild(this.XmlResponseDoc.CreateTextNode(this.CollectionId));
         // Local time when the document is built, written as year-month-day and 24-hour time.
         CachedOn.AppendChild(this.XmlResponseDoc.CreateTextNode(string.Format("{0:yyyy-MM-dd HH:mm:ss}", System.DateTime.Now)));
      }
      protected XmlNode AppendItem(string Narrative, string Value) {
         return AppendItem(Narrative, Value, string.Empty, string.Empty);
      }
      protected XmlNode AppendItem(string Narrative, string Value, string Style) {
         return AppendItem(Narrative, Value, Style, string.Empty);
      }
      protected XmlNode AppendItem(string Narrative, string Value, string Style, string EncodedValue) {
         // An item whose narrative or value is empty, or that is added outside a fresh build, is
         // dropped and null is returned.
         if (this.XmlResponseDoc != null && this.ParentNode != null && !string.IsNullOrEmpty(Narrative) && !string.IsNullOrEmpty(Value)) {
            XmlNode ItemNode = this.XmlResponseDoc.CreateElement("item");
            XmlAttribute ValueAtt = this.XmlResponseDoc.CreateAttribute("value");
            XmlAttribute EncodedValueAtt = this.XmlResponseDoc.CreateAttribute("encoded-value");
            XmlAttribute StyleAtt = this.XmlResponseDoc.CreateAttribute("style");
            ItemNode.Attributes.Append(ValueAtt);
            ItemNode.Attributes.Append(EncodedValueAtt);
            ItemNode.Attributes.Append(StyleAtt);
            ValueAtt.AppendChild(this.XmlResponseDoc.CreateTextNode(Value));
            if (!string.IsNullOrEmpty(EncodedValue)) {
               EncodedValueAtt.AppendChild(this.XmlResponseDoc.CreateTextNode(EncodedValue));
            } else {
               // The encoded-value and style attributes are present on every item, left empty when
               // no value is given.
               EncodedValueAtt.AppendChild(this.XmlResponseDoc.CreateTextNode(string.Empty));
            }
            if (!string.IsNullOrEmpty(Style)) {
               StyleAtt.AppendChild(this.XmlResponseDoc.CreateTextNode(Style));
            } else {
               StyleAtt.AppendChild(this.XmlResponseDoc.CreateTextNode(string.Empty));
            }
            XmlNode Memo = this.XmlResponseDoc.CreateElement("memo");
            XmlAttribute LangChoice = XmlResponseDoc.CreateAttribute("xml:lang");
            Memo.Attributes.Append(LangChoice);
            Memo.AppendChild(this.XmlResponseDoc.CreateTextNode(Narrative));
            // The memo's xml:lang takes the templates.default.language app setting.
            LangChoice.AppendChild(this.XmlResponseDoc.CreateTextNode(ConfigurationManager.AppSettings["templates.default.language"]));
            ItemNode.AppendChild(Memo);
            return this.ParentNode.AppendChild(ItemNode);
         }
         return null;
      }

      #region ICollectionHandler Members


      public virtual void Discard() {
         if (this.ACacheProvider != null && !string.IsNullOrEmpty(this.CacheName)) {
            // The name is made colon-free here too, so that Discard targets the entry Acquire
            // would write.
            this.CacheName = this.CacheName.Replace(':', '-');
            this.ACacheProvider.Discard(this.CacheName);
         }
      }

      #endregion
   }
}
