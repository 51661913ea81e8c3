/*
 * Defines a contract for turning an XmlDocument into string output, using named parameters that
 * can be added or discarded beforehand.
 */
using System.Xml;

namespace Zalneza.Common.WebAppFramework.Transform
{
    public interface ITransform : System.IDisposable
    {
        string Transform(XmlDocument AnXmlDomDocument);
        void AddParam(string ParamName, object ParamValue);
        /// <summary>
        /// Parameters are keyed by name plus an optional namespace, and DiscardParam takes the same
        /// pair.
        /// </summary>
        void AddParam(string ParamName, object ParamValue, string Namespace);
        void DiscardParam(string ParamName);
        void DiscardParam(string ParamName, string Namespace);
        bool IsSecurityBased();
    }
}
