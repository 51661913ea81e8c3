using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.Web.SessionState;
using System.Web;

namespace Zalneza.Common.WebAppFramework
{

    /// <summary>
    /// This class handles the sortable items for a given web page. This object relies
    /// upon two preferences to be set locally and one in the web.config file.
    /// </summary>
    /// 
    /// Application.Config (Settings.config): 
    /// 
    /// <!-- OrderBy configuration -->
    /// <add key="orderby.bit.length" value="7"/>
    /// 
    /// 
    /// UserPreferences.config:
    /// 
    /// <sort>
    ///		<sortable desc="Sort preferences." gridsort="true">
    ///			<preference desc="Default Sort" xpath="default" key="default.sort" default=""/>
    ///		</sortable>
    /// </sort>
    /// 
    public class DefaultSortAdapter
    {
        #region Private/Protected Constant Members

        private const string ASCENDING_SORT_DIRECTION = "ASC";
        private const string DESCENDING_SORT_DIRECTION = "DESC";

        #endregion
        #region Private/Protected Members

        private uint OrderByMostSignificantBit;
        private NameValueCollection CurrentSort;
        private NameValueCollection PreferredSort;
        private string RequestedSort;
        private List<string> AllowedSortItems;
        private string CacheKey;
        private IPreferenceHandler APreferenceHandler;

        private string Identity;
        private string SecondIdentity;
        private string ThirdIdentity;
        private string FourthIdentity;
        private string Type;
        private HttpRequest Request;
        private HttpSessionState Session;

        #endregion
        #region Constructor(s)

        /// <summary>
        /// Default Constructor. This constructor will presume that preferences
        /// will be disabled for sorting.
        /// </summary>
        public DefaultSortAdapter() : this(null, null)
        { }

        /// <summary>
        /// This constructor will use preferences for sorting.
        /// </summary>
        /// <param name="AllowedSortItems"></param>
        /// <param name="APreferenceHandler"></param>
        public DefaultSortAdapter(List<string> AllowedSortItems, IPreferenceHandler APreferenceHandler)
        {
            // A null or empty list is replaced by an empty one, so later lookups never see null
            // and no field is ever treated as sortable.
            this.AllowedSortItems = AllowedSortItems != null && AllowedSortItems.Count > 0 ? AllowedSortItems : new List<string>();
            this.APreferenceHandler = APreferenceHandler;
            Initialize();
        }

        #endregion
        #region Initialization

        /// <summary>
        /// This method will setup the current sorting session variables.
        /// </summary>
        private void Initialize()
        {
            //Attempt to get the HttpRequest and HttpSession objects from the current context.
            try
            {
                Request = HttpContext.Current.ApplicationInstance.Request;
                Session = HttpContext.Current.ApplicationInstance.Session;
            }
            catch (HttpException)
            {
                throw new HttpException("Problem initializing the DefaultSortAdapter class. Unable to access the http request and/or session object from the current http context.");
            }

            //Get the variables/parameters needed.
            Identity = Request[System.Configuration.ConfigurationManager.AppSettings["request.params.identity"]] != null ? Common.Utils.Utilities.Decode(Request[System.Configuration.ConfigurationManager.AppSettings["request.params.identity"]]) : null;
            SecondIdentity = Request[System.Configuration.ConfigurationManager.AppSettings["request.params.secondidentity"]] != null ? Common.Utils.Utilities.Decode(Request[System.Configuration.ConfigurationManager.AppSettings["request.params.secondidentity"]]) : null;
            ThirdIdentity = Request[System.Configuration.ConfigurationManager.AppSettings["request.params.thirdidentity"]] != null ? Common.Utils.Utilities.Decode(Request[System.Configuration.ConfigurationManager.AppSettings["request.params.thirdidentity"]]) : null;
            FourthIdentity = Request[System.Configuration.ConfigurationManager.AppSettings["request.params.fourthidentity"]] != null ? Common.Utils.Utilities.Decode(Request[System.Configuration.ConfigurationManager.AppSettings["request.params.fourthidentity"]]) : null;
            Type = Request[System.Configuration.ConfigurationManager.AppSettings["request.params.type"]] != null ? Common.Utils.Utilities.Decode(Request[System.Configuration.ConfigurationManager.AppSettings["request.params.type"]]) : string.Empty;
            // Sort state is kept per page and set of identities; for example type "A" with only
            // the first identity "5" gives "A-5----".
            CacheKey = string.Format("{0}-{1}-{2}-{3}-{4}", Type, Identity, SecondIdentity, ThirdIdentity, FourthIdentity);

            //Ensure that we have an area in session to work with that supports sorting.
            if (Session[System.Configuration.ConfigurationManager.AppSettings["session.sort.store"]] == null)
            {
                // The session store is created on first use so the lookup below can always cast it
                // to a Hashtable.
                Session[System.Configuration.ConfigurationManager.AppSettings["session.sort.store"]] = new Hashtable();
            }

            //Get the current sort object out of session.
            CurrentSort = ((Hashtable)Session[System.Configuration.ConfigurationManager.AppSettings["session.sort.store"]])[CacheKey] != null ? (NameValueCollection)((Hashtable)Session[System.Configuration.ConfigurationManager.AppSettings["session.sort.store"]])[CacheKey] : new NameValueCollection();
            ((Hashtable)Session[System.Configuration.ConfigurationManager.AppSettings["session.sort.store"]])[CacheKey] = CurrentSort;

            //Get the sort param value (consumer gets only one sort param per request).
            RequestedSort = Request.QueryString[System.Configuration.ConfigurationManager.AppSettings["request.params.sort"]] != null ? Request.QueryString[System.Configuration.ConfigurationManager.AppSettings["request.params.sort"]] : string.Empty;

            //Attempt to acquire the preferred sort for the given page.
            PreferredSort = APreferenceHandler != null ? (NameValueCollection)APreferenceHandler.Acquire(Type, "default.sort") : null;

            try
            {
                //Attempt to get the OrderBy MSB from the application settings. If
                //anything goes wrong in the attempt of getting or casting the
                //setting from the configuration file we will default to a 1000 0000 (bit form).
                OrderByMostSignificantBit = System.Configuration.ConfigurationManager.AppSettings["orderby.bit.length"] != null ? (uint)(1 << (ushort.Parse(System.Configuration.ConfigurationManager.AppSettings["orderby.bit.length"])-1)) : 128;
            }
            catch (Exception)
            {
                // A setting that is not a number also falls back to 128.
                OrderByMostSignificantBit = 128;
            }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// This method will assemble the OrderByBitFlag fields for stored procedure calls.
        /// OrderBy values allowed are 1 => whatever bits are holded in configuration orderby.bit.length.
        /// 
        /// Example: orderby.bit.length = 16, therefore OrderBy range = 1 ... 65,536
        /// Example: orderby.bit.length = 20, therefore OrderBy range = 1 ... 1,048,576
        /// Example: orderby.bit.length = 8, therefore OrderBy range = 1 ... 256
        /// 
        /// If you assign the value 1 to a field, then when you do an OrderBy on that field, the results come back and are sorted by the field named = '{FieldName} ASC'.
        /// If you assign the value 1001 to a field, then when you do an OrderBy on that field, the results come back and are sorted by the field named = '{FieldName} DESC'.
        /// 
        /// The ASC/DESC cannot be overridden, this is by design by the method.
        /// 
        /// </summary>
        /// <param name="ACommand"></param>
        public void AssembleOrderByClause(IDbCommand ACommand)
        {
            AssembleOrderByClause(ACommand, null);
        }

        /// <summary>
        /// Assembles the OrderByClause for a find and/or query operation.
        /// 
        /// If the DefaultSort parameter passed to this class is not null AND
        /// we do not detect a 'Sort' query string param AND NO sort is assigned
        /// in the session object, this method will return the DefaultSort (if
        /// one was passed by the caller through the constructor) OR assemble
        /// no OrderBy clause in the DB Command.
        /// 
        /// </summary>
        /// <param name="ACommand"></param>
        /// <param name="DefaultSort"></param>
        public void AssembleOrderByClause(IDbCommand ACommand, NameValueCollection DefaultSort)
        {
            //Is there a sort query string param for this operation?
            if (string.IsNullOrEmpty(RequestedSort) == false && AllowedSortItems != null && AllowedSortItems.Contains(RequestedSort))
	        {
                //Yes, therefore we will over-ride anything that we
                //already have for the given field name.
                string CurrentSortForItem = null;

                // A clicked column cycles through ascending, then descending, then removed, before
                // it starts again at ascending.
                if (CurrentSort != null && CurrentSort.HasKeys())
                {
                    CurrentSortForItem = CurrentSort[RequestedSort] != null ? CurrentSort[RequestedSort] : null;
                }

                //Do we already have a sort for the given item?
                if (string.IsNullOrEmpty(CurrentSortForItem) == false && CurrentSortForItem == DESCENDING_SORT_DIRECTION)
	            {
                    //Yes, a sort direction of DESC will remove the field from
                    //the CurrentSort NameValueCollection object.
                    CurrentSort.Remove(RequestedSort);
	            }
                else
                {
                    //No, we don't have a current sort for the requested,
                    //therefore we will set it to the inverse sort,
                    //if NOTHING is in session we default to ASC.
                    CurrentSort[RequestedSort] = string.IsNullOrEmpty(CurrentSortForItem) == false ? (CurrentSortForItem == ASCENDING_SORT_DIRECTION ? DESCENDING_SORT_DIRECTION : ASCENDING_SORT_DIRECTION) : ASCENDING_SORT_DIRECTION;
                }
	        }
            else 
            {
                //No, we do not have a sort param for this request.
                //Ensure that we do not have a sort in session.
                if (CurrentSort == null || CurrentSort.HasKeys() == false)
                {
                    //Use the preference if it was passed.
                    if (PreferredSort != null && PreferredSort.HasKeys())
                    {
                        // When nothing is stored in session, the saved preference comes first,
                        // then the caller's default sort, then the first allowed field in
                        // ascending order.
                        CurrentSort = PreferredSort;
                    }
                    else if (DefaultSort != null && DefaultSort.HasKeys()) 
                    { 
                        //Use the default sort.
                        CurrentSort = DefaultSort;
                    }
                    else if (AllowedSortItems != null && AllowedSortItems.Count > 0)
                    {
                        //No preference and no default sort. Choose
                        //the first allowed sort field and set it to
                        //ASCENDING.
                        CurrentSort[AllowedSortItems[0]] = ASCENDING_SORT_DIRECTION;
                    }
                }
            }

            // The bit flags are built before the preference is saved, so a failure while saving
            // cannot change the query parameters.
            AssembleOrderByUsingCurrentSort(ACommand);

            //Ensure that the current sort is assigned to the users preferences if
            //it is different from the current preferences.
            PreferredSort = CurrentSort;
            if (PreferredSort != null)
            {
                try
                {
                    // With no preference handler this call throws, and the catch ignores it, so
                    // sorting still works without preferences.
                    APreferenceHandler.Assign(Type, "default.sort", PreferredSort);
                }
                catch (Exception)
                {
                    //do nothing
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// This method assumes that the NameValueCollection object, CurrentSort, that
        /// is currently in the session object is the SORT that we will use to assemble
        /// the OrderByBitFlag based upon our protocol.
        /// </summary>
        /// <param name="ACommand"></param>
        private void AssembleOrderByUsingCurrentSort(IDbCommand ACommand)
        {
	        if (CurrentSort != null && CurrentSort.HasKeys())
	        {
                //Asemble the gigantic OrderBy BitFlag.
                ushort OrderByParamNumber = 1;
		        uint CurrentOrderByFlag = 0;
		        int BitPosition = -1;
		        // Each sorted field gets its own parameter in the order of the collection keys:
		        // OrderBy1BitFlag, then OrderBy2BitFlag, and so on.
		        foreach (string AField in CurrentSort.Keys)
		        {
                    // Fields not in the allowed list are skipped and do not use up a parameter
                    // number.
                    BitPosition = AllowedSortItems.IndexOf(AField);
			        if (BitPosition >= 0)
			        {
				        //We found a field that matched a valid Sort field.
                        //FYI: The BitPosition is similar to the OrderBy bit holder in an ORDERBY sql clause. The OrderByMostSignificantBit is similar to the OrderBy direction holder in an ORDERBY sql clause where the default incoming OrderBy Bit ordering is 0 => ASC and 1 => DESC.
                        //For equal probabilities, the intent of the OrderByParamNumber, CurrentOrderByFlag, BitPosition, and the OrderByMostSignificantBit are to emulate the ORDERBY MSB behavior of bits where a value of 0 at a bit position is equal to the query param ASC and a value of 1 is equal to DESC.
				        CurrentOrderByFlag = CurrentSort[AField] == ASCENDING_SORT_DIRECTION ? 0 : OrderByMostSignificantBit;
                        // The value is 2 raised to the field's allowed index, plus the most
                        // significant bit when descending; for example index 2 gives 4 ascending,
                        // or 68 descending when the bit is 64.
                        Common.Utils.Utilities.AttachParam(ACommand, string.Format("OrderBy{0:0}BitFlag", OrderByParamNumber), CurrentOrderByFlag+System.Math.Pow(2, BitPosition), DbType.UInt32);
				        OrderByParamNumber++;
			        }
		        }
	        }
        }

        #endregion
    }
}
