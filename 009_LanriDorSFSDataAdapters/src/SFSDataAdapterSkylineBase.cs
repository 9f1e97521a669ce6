/*
 * Reads a layer's description from an XML document that derived classes fill in through
 * FillLayerInfoXml, which each query method calls before it reads anything. It answers bounding
 * box, layer type and attribute queries by reading fixed XPath locations in that document and
 * parsing numbers with the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Globalization;
using LanriDor.SFSDataAdapters;

namespace LanriDor.SFSDataAdapters
{
    public abstract class SFSDataAdapterSkylineBase : SFSDataAdapterWFSBase
    {
        /// <summary>
        /// Holds the layer description. It stays empty unless a derived FillLayerInfoXml loads it,
        /// and every query below reads only from it.
        /// </summary>
        protected XmlDocument _layerBaseInfoXML = new XmlDocument();

        protected virtual void FillLayerInfoXml()
        {
            // base does nothing
        }


        // Get bounding box for layer
        public override LayerBlock GetBoundingBox()
        {
            FillLayerInfoXml();

            // The four values are passed in the order MinX, MaxY, MaxX, MinY. A missing
            // BoundingBox element ends in a NullReferenceException from InnerText.
            return new LayerBlock(
                double.Parse(_layerBaseInfoXML.SelectSingleNode("//BoundingBox/MinX").InnerText, CultureInfo.InvariantCulture),
                double.Parse(_layerBaseInfoXML.SelectSingleNode("//BoundingBox/MaxY").InnerText, CultureInfo.InvariantCulture),
                double.Parse(_layerBaseInfoXML.SelectSingleNode("//BoundingBox/MaxX").InnerText, CultureInfo.InvariantCulture),
                double.Parse(_layerBaseInfoXML.SelectSingleNode("//BoundingBox/MinY").InnerText, CultureInfo.InvariantCulture)
                );

        }

        public override LayerBlock GetLatLonBoundingBox()
        {
            // No latitude/longitude box is offered, so callers get null.
            return null;
        }


        /// <summary>
        /// Gets the type of the layer.
        /// </summary>
        public override LayerType GetLayerType()
        {
            FillLayerInfoXml();

            // The stored code is one lower than the LayerType value, so a stored 0 becomes
            // (LayerType)1.
            return (LayerType)(int.Parse(_layerBaseInfoXML.SelectSingleNode("//LayerType").InnerText, CultureInfo.InvariantCulture) + 1);
        }

        public override List<LayerAttribute> GetAttributes()
        {
            FillLayerInfoXml();

            List<LayerAttribute> attributesList = new List<LayerAttribute>();
            try
            {
                // get attributes list
                XmlNode attributes = _layerBaseInfoXML.SelectSingleNode("//Attributes");
                // With no Attributes element, an empty list is returned.
                if (attributes == null)
                    return attributesList;

                foreach (XmlNode xml in attributes.ChildNodes)
                {
                    // The first XML attribute of each child holds a comma-separated value, and
                    // only its first item is used as the type code. For example, "3,10" gives type
                    // 3.
                    string[] type = xml.Attributes.Item(0).Value.Split(',');
                    LayerAttribute atr = new LayerAttribute(xml.Name, (LayerAttributeType)int.Parse(type[0], CultureInfo.InvariantCulture));

                    attributesList.Add(atr);
                }
            }
            catch (XPathException)
            {
            }
            // An XPathException is swallowed, so the caller gets whatever attributes were gathered
            // before it.
            return attributesList;
        }
    }
}
