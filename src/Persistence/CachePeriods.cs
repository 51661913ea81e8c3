namespace Zalneza.Common.Persistence
{
	/// <summary>
	/// Available cache periods expressed in seconds.
	/// </summary>
	public enum CachePeriods
	{
		/// <summary>
		/// No caching.
		/// </summary>
		NOT_CACHED			= (0)				/* Not Cached */,

		/// <summary>
		/// Three (3) minutes.
		/// </summary>
		TINY_CACHE_PERIOD	= ( 3 * 60 ),	/* Three Minutes */

		/// <summary>
		/// Eleven (11) minutes.
		/// </summary>
		SHORT_CACHE_PERIOD	= ( 11 * 60 ),	/* Eleven Minutes */

		/// <summary>
		/// Twenty one (21) minutes.
		/// </summary>
		MEDIUM_CACHE_PERIOD = ( 21 * 60 ),	/* Twenty One Minutes */

		/// <summary>
		/// Forty seven (47) minutes.
		/// </summary>
		LONG_CACHE_PERIOD	= ( 47 * 60 ),	/* Forty Seven Minutes */

		/// <summary>
		/// One (1) day.
		/// </summary>
		EXTRA_LONG_CACHE_PERIOD = ( 24 * 60 * 60 ),	/* One Day */

		/// <summary>
		/// One (1) week.
		/// </summary>
		WEEK_LONG_CACHE_PERIOD	= ( 7 * 24 * 60 * 60 ),	/* One Week */

		/// <summary>
		/// One (1) month.
		/// </summary>
		MONTH_LONG_CACHE_PERIOD = ( 30 * 24 * 60 * 60 ),	/* One Month */

		/// <summary>
		/// One (1) year.
		/// </summary>
		YEAR_LONG_CACHE_PERIOD	= ( 365 * 24 * 60 * 60 )	/* One Year */
	}
}
