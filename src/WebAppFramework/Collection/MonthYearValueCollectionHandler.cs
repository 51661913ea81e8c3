/*
 * Splits a display date into month and year numbers and exposes them as two items, keyed by the
 * collection id with _month and _year suffixes.
 */
using Zalneza.Common.Persistence;
using System;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class MonthYearValueCollectionHandler : CollectionHandlerTemplate
    {
        private int Month;
        private int Year;

        public MonthYearValueCollectionHandler(string CollectionId, DateTime DisplayDate)
            : base(CollectionId)
        {
            // The MM format gives a zero-padded month such as "03", which parses to 3.
            int.TryParse(string.Format("{0:MM}", DisplayDate), out Month);
            int.TryParse(string.Format("{0:yyyy}", DisplayDate), out Year);
            // Month and year lead the cache name, so each month and year pair is cached
            // separately.
            CacheName = string.Format("{0}~{1}~{2}{3}", Month, Year, base.CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
        }

        #region Methods
        protected override void QueryDataCollection()
        {
            AppendItem(Month.ToString(), string.Format("{0}_month", base.CollectionId));
            AppendItem(Year.ToString(), string.Format("{0}_year", base.CollectionId));
        }
        #endregion
    }    
}
