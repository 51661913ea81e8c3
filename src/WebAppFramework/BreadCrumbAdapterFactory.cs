using System;

namespace Zalneza.Common.WebAppFramework
{
    /// <summary>
    /// This class provides a repository of instantiation methods that eliminates the 
    /// need to instantiate a concrete object of the specified type. This is often handy when having a 
    /// global container checks multiple ACL providers, but only the default provider is available.
    /// </summary>
    public sealed class BreadCrumbAdapterFactory
    {
        /// <summary>
        /// The singleton instance of the breadcrumb adapter class to be maintained in the instance.
        /// </summary>
        private static BreadCrumbAdapterFactory Instance = null;

        /// <summary>
        /// Private Constructor to prevent instantiation of this class from outside.
        /// </summary>
        private BreadCrumbAdapterFactory() { }

        /// <summary>
        /// Singleton method of the breadcrumb adapter factory class such that the user only has to
        /// acquire an instance of this class.
        /// </summary>
        /// <returns>A instance of the breadcrumb adapter factory.</returns>
        public static BreadCrumbAdapterFactory DefaultInstance()
        {
            // The instance is created lazily without a lock, so simultaneous first calls may
            // create more than one instance.
            if (Instance == null) Instance = new BreadCrumbAdapterFactory();
            return Instance;
        }

        /// <summary>
        /// Performs the instanatiation operations needed to acquire an bread crumb adapter implementation.
        /// </summary>
        /// <returns>An <c>IBreadCrumbAdapter</c>.</returns>
        public IBreadCrumbAdapter AcquireBreadCrumbAdapter(string Type)
        {
            // Attempt to locate a BreadCrumbAdapter
            IBreadCrumbAdapter ABreadCrumbAdapter = null;

            // Type is normalised but not used; a DefaultCrumbAdapter is always returned.
            Type = (!String.IsNullOrEmpty(Type)) ? Type : string.Empty;
            Type.ToLower();

            ABreadCrumbAdapter = new DefaultCrumbAdapter();

            if (ABreadCrumbAdapter == null)
                throw new ArgumentException(
                    string.Format(
                        "{0} could not locate an interface based on the type ({1}) specified.",
                        GetType().Name, Type),
                    Type);

            return ABreadCrumbAdapter;
        }
    }
}
