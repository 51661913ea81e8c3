/*
 * Builds a cached list of hour choices from a decimal range and step, labeling each value with
 * "hour" or "hours".
 */
using System;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class HourCollectionHandler : CollectionHandlerTemplate
    {
        /// <summary>
        /// Both bounds are inclusive.
        /// </summary>
        private decimal MinInclusiveValue;      
        private decimal MaxInclusiveValue;
        private decimal Step;

        public HourCollectionHandler(string CollectionId, decimal MinInclusiveValue, decimal MaxInclusiveValue)
            : this(CollectionId, MinInclusiveValue, MaxInclusiveValue, 1m)
        {
        }

        public HourCollectionHandler(string CollectionId, decimal MinInclusiveValue, decimal MaxInclusiveValue, decimal Step)
            : base(CollectionId)
        {
            this.MinInclusiveValue = MinInclusiveValue;
            this.MaxInclusiveValue = MaxInclusiveValue;
            this.Step = Step;

            // The cache name is built before validation. It encodes the range, the step and the id
            // without underscores, so each distinct range gets its own entry.
            CacheName = string.Format("{0}~{1}~{2}~{3}{4}", this.MinInclusiveValue, this.MaxInclusiveValue, this.Step, this.CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
            if (this.Step == 0)
                throw new ArgumentException("Step cannot equal 0. Please supply a valid Step argument to the constructor.");
            // The bounds must be in order even for a negative step; the sign of Step alone chooses
            // the direction.
            if (this.MaxInclusiveValue < this.MinInclusiveValue)
                throw new ArgumentException("MaxInclusiveValue cannot be less than MinInclusiveValue. If Step is less than 1 then this collection handler will iterate from MaxInclusiveValue down to MinInclusive value.");
        }

        #region Methods
        protected override void QueryDataCollection()
        {
            string csHours;

            if (Step > 0)
            {
                // Counts up from the minimum, and values past the maximum are never added; with 1
                // to 4 step 2 the items are 1 and 3.
                for (decimal lcValue = MinInclusiveValue; lcValue <= MaxInclusiveValue; lcValue += Step)
                {
                    // Only a value equal to exactly one gets "hour". With 0 to 2 step 0.5 the
                    // third value is 1.0, which still equals one and is shown as "1.0 hour".
                    csHours = (lcValue == 1) ? "hour" : "hours";
                    AppendItem(
                        string.Format("{0} {1}", lcValue, csHours),
                        lcValue.ToString()
                        );
                 }
            }
            else
            {
                // A negative step walks down from the maximum; for example 3 to 1 step -1 gives 3,
                // 2, 1.
                for (decimal lcValue = MaxInclusiveValue; lcValue >= MinInclusiveValue; lcValue += Step)
                {
                    csHours = (lcValue == 1) ? "hour" : "hours";
                    AppendItem(
                        string.Format("{0} {1}", lcValue, csHours),
                        lcValue.ToString()
                        );
                }
            }

        }
        #endregion
    }
}
