/*
 * Supplies a non-cached collection of two items holding the begin and end of a date range. The
 * dates are formatted with the input.date.format setting and keyed by the collection id under the
 * request.filter.namespace prefix.
 */
using Zalneza.Common.Persistence;
using System;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class FilterDateCollectionHandler : CollectionHandlerTemplate
    {
        private string FilterNamespace = null;
        private DateTime Begin;
        private DateTime End;

        public FilterDateCollectionHandler(string CollectionId, DateTime Begin, DateTime End)
            : base(CollectionId)
        {
            this.Begin = Begin;
            this.End = End;
            // An end before the begin is raised to the begin, so the range is never reversed.
            if (this.End < this.Begin)
                this.End = this.Begin;

            FilterNamespace = System.Configuration.ConfigurationManager.AppSettings["request.filter.namespace"];
            // The prefix is added only once, and an id that already starts with it is kept; for
            // example, namespace "ns." turns "date" into "ns.date". A missing setting makes
            // StartsWith throw.
            if (!base.CollectionId.StartsWith(FilterNamespace))
                base.CollectionId = string.Format("{0}{1}", FilterNamespace, base.CollectionId);

            base.CacheName = string.Empty;
            CachePeriod = CachePeriods.NOT_CACHED;
        }

        #region Methods
        protected override void QueryDataCollection()
        {
            string DefaultDateFormat = System.Configuration.ConfigurationManager.AppSettings["input.date.format"];

            // Each item takes the formatted date first and the suffixed id, such as
            // "ns.date_begin", second.
            AppendItem(string.Format(DefaultDateFormat, Begin), string.Format("{0}_begin", base.CollectionId));
            AppendItem(string.Format(DefaultDateFormat, End), string.Format("{0}_end", base.CollectionId));
        }
        #endregion
    }
}
