/*
 * Hands out security handlers from a single factory instance that is created lazily on first use.
 * Whatever type name is passed, null included, the type is lowered and a DefaultSecurityHandler
 * built on the given connection is returned.
 */
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework
{
    public sealed class SecurityHandlerFactory
    {
        private static SecurityHandlerFactory Instance;

        private SecurityHandlerFactory()
        { }

        public static SecurityHandlerFactory DefaultInstance()
        {
            if (SecurityHandlerFactory.Instance == null)
            {
                SecurityHandlerFactory.Instance = new SecurityHandlerFactory();
            }
            return SecurityHandlerFactory.Instance;
        }

        public ISecurityHandler AcquireSecurityHandler(string Type, IDbConnection AnIDBConnection)
        {
            ISecurityHandler ASecurityHandler = null;
            Type = !String.IsNullOrEmpty(Type) ? Type : string.Empty;
            switch (Type.ToLower())
            {
                default:
                    {
                        ASecurityHandler = new DefaultSecurityHandler(AnIDBConnection);
                        break;
                    }
            }
            if (ASecurityHandler == null)
            {
                throw new ArgumentException(string.Format(@"{0} could not locate an interface based on the type ({1}) specified.", this.GetType().Name, Type), Type);
            }
            return ASecurityHandler;
        }
    }
}
