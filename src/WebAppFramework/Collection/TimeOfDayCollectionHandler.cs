/*
 * Lists times of day between a start and end time at a fixed minute step, as a cached collection.
 * Both times are moved onto one fixed day with seconds dropped. Each item shows the time in
 * 12-hour form and carries the full date and 24-hour time as its value.
 */
using System;

namespace Zalneza.Common.WebAppFramework.Collection
{
    public class TimeOfDayCollectionHandler : CollectionHandlerTemplate
    {
        private DateTime StartTime;      
        private DateTime EndTime;
        private int MinuteStep;   

        public TimeOfDayCollectionHandler(string CollectionId, DateTime StartTime, DateTime EndTime, int MinuteStep)
            : base(CollectionId)
        {
            // Only hours and minutes survive; seconds and the original day are discarded.
            DateTime.TryParse(string.Format("2001-01-01 {0:HH:mm}:00", StartTime), out this.StartTime);
            DateTime.TryParse(string.Format("2001-01-01 {0:HH:mm}:00", EndTime), out this.EndTime);
            this.MinuteStep = MinuteStep;
            
            if (this.MinuteStep == 0)
                throw new ArgumentException(string.Format("Minute step is zero. A non-zero value is required."));
            if (this.StartTime > this.EndTime)
                throw new ArgumentException(string.Format("Start time should not be greater than end time. If the MinuteStep is negative this collection handler will iterate down from EndTime to StartTime."));
            // The cache name uses HHmm; for example 09:00 to 17:30 step 15 gives "0900~1730~15~"
            // followed by the id and suffix.
            CacheName = string.Format("{0:HHmm}~{1:HHmm}~{2}~{3}{4}", this.StartTime, this.EndTime, this.MinuteStep, this.CollectionId.Replace("_", string.Empty), DEFAULT_CACHE_SUFFIX);
        }

        #region Methods
        protected override void QueryDataCollection()
        {
            if (MinuteStep > 0)
            {
                // Counts up; for example 09:00 to 10:00 step 30 gives 09:00 AM, 09:30 AM and 10:00
                // AM.
                for (; StartTime <= EndTime; StartTime = StartTime.AddMinutes(MinuteStep))
                {
                    AppendItem(
                        string.Format("{0:hh:mm tt}", StartTime),
                        string.Format("{0:MM/dd/yyyy HH:mm}", StartTime)
                        );
                }
            }
            else
            {
                // A negative step counts down from the end time, moving EndTime until it passes
                // StartTime.
                for (; StartTime <= EndTime; EndTime = EndTime.AddMinutes(MinuteStep))
                {

                    AppendItem(
                        string.Format("{0:hh:mm tt}", EndTime),
                        string.Format("{0:MM/dd/yyyy HH:mm}", EndTime)
                        );
                }
            }

        }
        #endregion
    }
}
