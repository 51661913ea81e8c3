/*
 * Offers the twelve months as a cached collection. Each item's text is the month name in the
 * current culture and its value is the month number 1 to 12.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class MonthCollectionHandler : CollectionHandlerTemplate
    {
        public MonthCollectionHandler(string CollectionId)
            : base(CollectionId)
        {
            CacheName = string.Format("{0}{1}", CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
        }

		#region Methods
        protected override void QueryDataCollection()
        {
            // The fixed year only serves to build a date for the MMMM format.
            for (int i = 1; i <= 12; i++)
                this.AppendItem(string.Format("{0:MMMM}", new DateTime(2000, i, 1)), i.ToString());
        }
        #endregion
    }
}
