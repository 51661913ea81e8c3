/*
 * Hands out an ITransform chosen by a type string and a database connection.
 */
using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework.Transform
{
    public interface ITransformContextFeeds
    {
        ITransform AcquireContextFeedTransformer(string Type, IDbConnection AnIDbConnection);
    }
}
