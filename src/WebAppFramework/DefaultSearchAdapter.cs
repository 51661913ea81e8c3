#region Namespaces
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Web;
using System.Web.SessionState;
using Zalneza.Common.Utils;
#endregion

namespace Zalneza.Common.WebAppFramework {
    /// <summary>
    /// A reference implementation of the Search and Filter concerns layered over a UI page. Allows for the persisting of 
    /// the requested HttpRequest (posted Search and Filter parameters) on a per UI display item basis.
    /// </summary>
    public class DefaultSearchAdapter {
        #region Class Properties
        /// <summary>
        /// Holds the filters for this view; when taken from the session it is the same instance
        /// stored there, so changes to it change the stored filters.
        /// </summary>
        private NameValueCollection CurrentSearch = null;
        private List<String> AllowedSearchItems = null;

        private String CacheKey = null;
        private String Identity = null;
        private String SecondIdentity = null;
        private String ThirdIdentity = null;
        private String FourthIdentity = null;
        private String Type = null;
        private String Namespace = null;

        private HttpRequest Request = null;
        private HttpSessionState Session = null;
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor for the DefaultSearchAdapter.
        /// </summary>
        public DefaultSearchAdapter() : this(null) { }

        /// <summary>
        /// Creates a new instance of DefaultSearchAdapter with the specified list of allowed request search and filter parameters.
        /// Typically called by any UI control that provides search and filtering on post backs.
        /// </summary>
        /// <param name="AllowedSearchItems">The names of the request params that are to be interpreted as search and filter parameters</param>
        public DefaultSearchAdapter(List<String> AllowedSearchItems) {
            // An empty or null list means no posted field is allowed, so a post back then clears
            // the stored filters.
            this.AllowedSearchItems = AllowedSearchItems != null && AllowedSearchItems.Count > 0 ? AllowedSearchItems : new List<string>();
            Initialize();
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Class initializer. Captures reference to related http objects. Acquires the NameValueCollection for the given request search and filter (cacheKey).
        /// Calls the AssembleRequestedSearch method to build the resultant Search and Filter to make for the current request.
        /// </summary>
        private void Initialize() {
            try {
                Request = HttpContext.Current.ApplicationInstance.Request;
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException) {
                throw new HttpException("Problem initializing the DefaultSearchAdapter class. Unable to access the http request and/or session object from the current http context.");
            }

            Identity = Request[ConfigurationManager.AppSettings["request.params.identity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.identity"]]) : null;
            SecondIdentity = Request[ConfigurationManager.AppSettings["request.params.secondidentity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.secondidentity"]]) : null;
            ThirdIdentity = Request[ConfigurationManager.AppSettings["request.params.thirdidentity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.thirdidentity"]]) : null;
            FourthIdentity = Request[ConfigurationManager.AppSettings["request.params.fourthidentity"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.fourthidentity"]]) : null;
            Type = Request[ConfigurationManager.AppSettings["request.params.type"]] != null ? Utilities.Decode(Request[ConfigurationManager.AppSettings["request.params.type"]]) : String.Empty;

            // Text removed from each allowed field name before storing, so a prefixed control name
            // is looked up by its unprefixed key.
            Namespace = ConfigurationManager.AppSettings["request.filter.namespace"] != null ? ConfigurationManager.AppSettings["request.filter.namespace"] : String.Empty;

            // Cache Key identifies the request uniquely
            CacheKey = String.Format("{0}-{1}-{2}-{3}-{4}", Type, Identity, SecondIdentity, ThirdIdentity, FourthIdentity);

            // create the session container for caching filters, if need be
            if (Session[ConfigurationManager.AppSettings["session.filter.store"]] == null) {
                Session[ConfigurationManager.AppSettings["session.filter.store"]] = new Hashtable();
            }

            // check if we can retrieve a cached list of the filters
            CurrentSearch = ((Hashtable)Session[ConfigurationManager.AppSettings["session.filter.store"]])[CacheKey] != null ?
                (NameValueCollection)((Hashtable)Session[ConfigurationManager.AppSettings["session.filter.store"]])[CacheKey] : new NameValueCollection();

            AssembleRequestedSearch();
        }


        /// <summary>
        /// Builds an updated list of the current search and filter parameters. Typically called on a post back.
        /// </summary>
        private void AssembleRequestedSearch() {
            if (Request != null && Request.Form.HasKeys()) {
                // Any post back replaces the whole filter set, so a filter absent from the form is
                // dropped rather than kept.
                CurrentSearch.Clear();

                // cache the posted Search and Filter requests
                foreach (String FilterItem in Request.Form.Keys) {
                    if (AllowedSearchItems.Contains(FilterItem)) {
                        // Replace removes every occurrence of the namespace text, not just a
                        // leading prefix.
                        CurrentSearch[String.IsNullOrEmpty(Namespace) ? FilterItem : FilterItem.Replace(Namespace, String.Empty)] = Request.Form[FilterItem];
                    }
                }
                ((Hashtable)Session[ConfigurationManager.AppSettings["session.filter.store"]])[CacheKey] = CurrentSearch;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Acquires the search and filter value for the specified request key.
        /// </summary>
        /// <param name="Key">The name of the Search or Filter UI control</param>
        /// <returns>The value of the request search or filter parameter if available. Null otherwise.</returns>
        public String AcquireFilterValue(String Key) {
            // Keys must be given without the namespace, as stored above.
            if (CurrentSearch == null || String.IsNullOrEmpty(Key) || CurrentSearch[Key] == null) {
                return null;
            }

            return CurrentSearch[Key];
        }
        #endregion
    }

}
