#region Namespaces
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;
using System.Web.SessionState;
using Zalneza.Common.Utils;
#endregion

namespace Zalneza.Common.WebAppFramework {
    /// <summary>
    /// A reference implementation of the Pagination concern layered over a data table for Web Apps.
    /// Allows for the persisting of the requested page request on a per UI display item basis (on a per view basis).
    /// Works out the correct current page to use given the type of request (i.e AutoPostBack, Search, Paging).
    /// </summary>
    public class DefaultPaginationAdapter {
        #region Constants
        /// <summary>
        /// Fallback page size, used when no positive size is passed and the "pages.items.per"
        /// setting is missing or does not parse as a UInt64.
        /// </summary>
        private const Int32 DEFAULT_ITEMS_PER_PAGE = 9;
        #endregion

        #region Class Properties
        private UInt64 RequestedPage = 0;
        private UInt64 CurrentPage = 1;

        private String CacheKey = null;
        private UInt64 ItemsPerPage = 0;

        private String Identity = null;
        private String SecondIdentity = null;
        private String ThirdIdentity = null;
        private String FourthIdentity = null;
        private String Type = null;

        private HttpRequest Request = null;
        private HttpSessionState Session = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Creates an instance of the DefaultPaginationAdapter with the number of items per page taken from the configuration,
        /// or set to the default value (9).
        /// </summary>
        public DefaultPaginationAdapter() : this(0) { }
        /// <summary>
        /// Creates an instance of the DefaultPaginationAdapter with the specified number of items expected per page.
        /// </summary>
        /// <param name="ItemsPerPage">The number of items the data table list will diplsay per page.</param>
        public DefaultPaginationAdapter(UInt64 ItemsPerPage) {
            try {
                // A zero argument means "use configuration"; a missing setting makes Parse throw,
                // which lands in the catch below and yields 9.
                this.ItemsPerPage = ItemsPerPage > 0 ? ItemsPerPage : UInt64.Parse(ConfigurationManager.AppSettings["pages.items.per"]);
            }
            catch (Exception) {
                this.ItemsPerPage = DEFAULT_ITEMS_PER_PAGE;
            }

            // Runs after ItemsPerPage is set, so the page decision below always sees a final page
            // size, although that decision does not use it.
            Initialize();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Class initializer. Captures reference to related http objects.
        /// </summary>
        private void Initialize() {
            try {
                // HttpContext.Current is null outside a request; that surfaces as a
                // NullReferenceException, not the HttpException caught here.
                Request = HttpContext.Current.ApplicationInstance.Request;
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException) {
                throw new HttpException("Problem initializing the DefaultPaginationAdapter class. Unable to access the http request and/or session object from the current http context.");
            }

            // Each identity is read from form, query string, cookies or server variables through
            // the HttpRequest indexer; an absent parameter stays null and formats as an empty
            // segment in the cache key.
            Identity = Request[ConfigurationManager.AppSettings["request.params.identity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.identity"]]) : null;
            SecondIdentity = Request[ConfigurationManager.AppSettings["request.params.secondidentity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.secondidentity"]]) : null;
            ThirdIdentity = Request[ConfigurationManager.AppSettings["request.params.thirdidentity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.thirdidentity"]]) : null;
            FourthIdentity = Request[ConfigurationManager.AppSettings["request.params.fourthidentity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.fourthidentity"]]) : null;
            // Type defaults to empty, unlike the identities, so a request with no type and no
            // identities gets the key "----".
            Type = Request[ConfigurationManager.AppSettings["request.params.type"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.type"]]) : String.Empty;

            // cache key identifieds the request uniquely (at a cache key level) for persistence
            CacheKey = String.Format("{0}-{1}-{2}-{3}-{4}", Type, Identity, SecondIdentity, ThirdIdentity, FourthIdentity);

            // create the session container for caching pages, if need be
            if (Session[ConfigurationManager.AppSettings["session.page.store"]] == null) {
                // One collection per session holds the last page for every view, keyed by
                // CacheKey, so paging in one list does not disturb another.
                Session[ConfigurationManager.AppSettings["session.page.store"]] = new NameValueCollection();
            }

            // Any form field at all counts as a post back, so every submitted form sends the list
            // back to page 1.
            Boolean IsPostBack = Request != null ? Request.Form.HasKeys() : false;
            // The mere presence of the sort parameter resets to page 1, whatever its value.
            Boolean HasSortParameter = Request != null ? Request[ConfigurationManager.AppSettings["request.params.sort"]] != null : false;

            UInt64 PageParameter = 0;
            if (Request.QueryString[ConfigurationManager.AppSettings["request.params.page"]] != null) {
                // A non-numeric or negative page value fails TryParse and leaves 0, which falls
                // through to the cached page.
                UInt64.TryParse(Request.QueryString[ConfigurationManager.AppSettings["request.params.page"]], out PageParameter);
            }

            // check if we can retrieve a cached pagination page
            UInt64 CachedPage = 0;
            // The stored page is kept as a string; an unparsable entry leaves CachedPage at 0 and
            // so yields page 1.
            if (((NameValueCollection)Session[ConfigurationManager.AppSettings["session.page.store"]])[CacheKey] != null) {
                UInt64.TryParse(((NameValueCollection)Session[ConfigurationManager.AppSettings["session.page.store"]])[CacheKey], out CachedPage);
            }

            // works out the actual requested page to use. A sort request or a post back resets to the first page,
            // otherwise the explicitly requested page is used. Without an explicit requested page, we revert back to the cache-ed page
            RequestedPage = HasSortParameter || IsPostBack ? 1 : PageParameter > 0 ? PageParameter : CachedPage > 0 ? CachedPage : 1;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Evaluates the actual current page to render given the current requested page, the current number of items per page 
        /// and the cached pagination page for the given identity (e.g UserID - or the IDs of the entities that pagination is based on).
        /// Persists the current page by the given request identity.
        /// </summary>
        /// <returns>The current page to render.</returns>
        public UInt64 AcquireCurrentPage() {
            // RequestedPage is unsigned, so this only catches 0; the initializer already never
            // leaves it below 1.
            RequestedPage = RequestedPage <= 0 ? 1 : RequestedPage;
            CurrentPage = RequestedPage;

            // cache persist the current page
            try {
                ((NameValueCollection)Session[ConfigurationManager.AppSettings["session.page.store"]])[CacheKey] = CurrentPage.ToString();
            }catch(Exception){ }

            // The page is not checked against the item count here, so a cached page past the end
            // of a shrunk list is returned as is.
            return CurrentPage;
        }
        #endregion
    }
}
