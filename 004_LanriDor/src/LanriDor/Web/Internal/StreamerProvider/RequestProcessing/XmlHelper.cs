/*
 * Builds the XmlNamespaceManager used to evaluate XPath over POST bodies. It binds six fixed
 * prefixes (ogc, gml, wfs, csw, xsi and sfs), so XPath queries can use those prefixes whatever
 * prefixes the document itself declares.
 */
using System.Xml;
using System.Net.Sockets;
namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing
{
    public class XmlHelper
    {
        public static XmlNamespaceManager GetWFSNamespaceManager(XmlNameTable nameTable)
        {
            // The manager must share the document's name table, which is why the caller passes
            // that table in.
            XmlNamespaceManager nsMgr = new XmlNamespaceManager(nameTable);
            nsMgr.AddNamespace("ogc", "http://www.opengis.net/ogc");
            nsMgr.AddNamespace("gml", "http://www.opengis.net/gml");
            nsMgr.AddNamespace("wfs", "http://www.opengis.net/wfs");
            nsMgr.AddNamespace("csw", "http://www.opengis.net/cat/csw/2.0.2");
            nsMgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
            nsMgr.AddNamespace("sfs", "http://www.brinetro.com/sfs-schema");

            return nsMgr;
        }
    }
}
