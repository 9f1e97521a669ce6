/*
 * Holds a cached block of feature XML with a per-feature index of ID, character span and bounding
 * box, and converts it to and from a versioned binary form. Reading accepts either raw XML text or
 * a versioned blob whose table of contents points at a feature-index section and an XML section.
 * After reading, content of an older version has a wrapping header and footer stripped from Xml,
 * and the index offsets are shifted to match. CalculateBoundingBoxSection rebuilds the index by
 * parsing Xml. Serialize always writes the current version with both sections, and BoundingBox
 * only supplies the IsLatLon flag for feature boxes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using IxvaTo.Common;
using System.IO;
using System.Globalization;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
    public class CacheData
    {
        /// <summary>
        /// Section tags stored in the table of contents; Deserialize_v0 skips entries with any
        /// other tag.
        /// </summary>
        private const int XMLSECTION_TAG = 20;
        private const int FEATURE_INFO_LIST_SECTION_TAG = 10;
        /// <summary>
        /// Matches the two table entries SerializeInternal writes and the 2 * 3 * 4 bytes it
        /// reserves for them.
        /// </summary>
        private const int SECTION_COUNT = 2;

        /// <summary>
        /// Stored as the blob's leading length-prefixed string; both versions are read the same
        /// way, but SFS0 content still carries the wrapping header and footer.
        /// </summary>
        private const string VERSION_SFS0 = "SFS0";
        private const string VERSION_SFS1 = "SFS1";
        
        //Minimize headers used for backward compatibility to parse cache files
        private static string[] headers = new []{WFSTranslator.WFSXmlHeader, WFSTranslator.WFSXmlHeaderPre45, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><sfs:Encrypt xmlns:sfs=\"http://www.mapvendor.example/SFS\" key=\"1\"><sfs:BlockData><![CDATA["};
        /// <summary>
        /// The footer at each index pairs with the header at the same index in headers; the first
        /// two headers share one footer.
        /// </summary>
        private static string[] footers = new string[] { WFSTranslator.WFSXmlFooter, WFSTranslator.WFSXmlFooter , "]]></sfs:BlockData></sfs:Encrypt>" };

        /// <summary>
        /// Offsets and lengths in these entries are character positions in the Xml string, not byte
        /// positions in the blob.
        /// </summary>
        public List<FeatureInfo> FeatureInfoList { get; private set; }

        public bool FeatureInfoListInitialized
        {
            get
            {
                // True when the index has entries or there is no XML to index, so an empty block
                // never needs CalculateBoundingBoxSection.
                return (FeatureInfoList.Count > 0) || String.IsNullOrEmpty(Xml);
            }
        }

        public string Xml { get; set; }

        /// <summary>
        /// Set only by the constructor from the caller's value; nothing here recomputes it from the
        /// features.
        /// </summary>
        public LayerBlock BoundingBox { get; private set; }

        /// <summary>
        /// Null after reading raw XML; UpdateToLatestVersion moves it to SFS1.
        /// </summary>
        private string Version { get; set; }

        public CacheData(LayerBlock boundingBox)
        {
            FeatureInfoList = new List<FeatureInfo>();
            Xml = String.Empty;
            BoundingBox = boundingBox;
        }

        public CacheData(byte[] data, LayerBlock boundingBox)
            : this(boundingBox)
        {
            // UTF-8 here must match the encoding Serialize uses, because length-prefixed strings
            // are decoded with it.
            using (BinaryReader binaryReader = new BinaryReader(new MemoryStream(data), Encoding.UTF8))
            {
                DeserializeInternal(binaryReader);
            }
        }

        public byte[] Serialize()
        {
            // ToArray is called after the writer has disposed the stream; MemoryStream.ToArray
            // still returns the contents of a closed stream.
            MemoryStream memoryStream = new MemoryStream();
            using (BinaryWriter binaryWriter = new BinaryWriter(memoryStream, Encoding.UTF8))
            {
                SerializeInternal(binaryWriter);
            }
            return memoryStream.ToArray();
        }

        private void DeserializeInternal(BinaryReader binaryReader)
        {
            string version = null;
            try
            {
                // Data starting with '<' is unversioned raw XML. Other data without a leading
                // length-prefixed version string usually makes ReadString throw, and is then
                // treated as unversioned raw XML. If it happens to decode, the unknown version is
                // rejected below.
                if (binaryReader.PeekChar() != '<')
                {
                    version = binaryReader.ReadString();
                }
            }
            catch
            {
            }

            // Only null, SFS0 and SFS1 get past this switch, so UpdateToLatestVersion receives one
            // of those.
            switch (version)
            {
                case null:
                    Deserialize_NoVersion(binaryReader);
                    break;
                case VERSION_SFS0:
                case VERSION_SFS1:
                    Deserialize_v0(binaryReader);
                    break;
                default:
                    throw new NotSupportedException(
                        string.Format(CultureInfo.CurrentCulture, Localization.L._("CacheFileInvalid"), version));
            }

            Version = version;
            UpdateToLatestVersion();
        }

        private void UpdateToLatestVersion()
        {
            // Upgrades the loaded content until it matches SFS1; null or SFS0 content needs its
            // wrapping header and footer removed first.
            while (Version != VERSION_SFS1)
            {
                switch (Version)
                {
                    case null:
                    case "":
                    case VERSION_SFS0:
                        RemoveWFSHeaderAndFooterFromXml();
                        Version = VERSION_SFS1;
                        break;
                    default:
                        break;
                }
            }
        }
        
        private void RemoveWFSHeaderAndFooterFromXml()
        {
            foreach (string header in headers)
            {
                // Only the first header in array order that prefixes Xml is stripped, and the
                // paired footer is assumed to end the string. Example: a 40-character header and
                // 12-character footer on 200 characters of Xml leave 148 characters starting at
                // index 40.
                if (Xml.StartsWith(header))
                {
                    string footer = footers[Array.IndexOf(headers, header)];
                    Xml = Xml.Substring(header.Length, Xml.Length - footer.Length - header.Length);

                    // Feature offsets were measured in the wrapped text, so each moves back by the
                    // header length; with a 40-character header, a feature at offset 50 ends up at
                    // 10.
                    foreach (FeatureInfo featureInfo in FeatureInfoList)
                    {
                        featureInfo.Offset -= header.Length;
                    }
                    break;
                }
            }
        }

        private void Deserialize_v0(BinaryReader binaryReader)
        {
            // Layout: an int32 section count, then for each section an int32 tag, an absolute
            // offset from the stream start, and a length.
            Int32 sectionCount = binaryReader.ReadInt32();
            for (Int32 i = 0; i < sectionCount; i++)
            {
                Int32 sectionTag = binaryReader.ReadInt32();
                Int32 sectionOffset = binaryReader.ReadInt32();
                // The section length is skipped, because each section reader knows where its own
                // data ends.
                binaryReader.ReadInt32();
                // Remembers where the next table entry starts, jumps to the section, then returns
                // there so the loop keeps reading entries.
                Int64 currentPosition = binaryReader.BaseStream.Position;
                binaryReader.BaseStream.Position = sectionOffset;
                switch (sectionTag)
                {
                    case FEATURE_INFO_LIST_SECTION_TAG:
                        DeserializeFeatureInfoListSection(binaryReader);
                        break;
                    case XMLSECTION_TAG:
                        DeserializeXmlSection(binaryReader);
                        break;
                }
                binaryReader.BaseStream.Position = currentPosition;
            }
        }

        private void Deserialize_NoVersion(BinaryReader binaryReader)
        {
            // A failed ReadString may have advanced the stream, so it is rewound and the whole
            // input is read as UTF-8 text.
            StreamReader reader = new StreamReader(binaryReader.BaseStream, Encoding.UTF8);
            reader.BaseStream.Position = 0;
            Xml = reader.ReadToEnd();
        }

        private void DeserializeFeatureInfoListSection(BinaryReader binaryReader)
        {
            // An int32 count followed by that many FeatureInfo records, the same layout
            // SerializeBoundingBoxSection writes.
            Int32 featureInfoListCount = binaryReader.ReadInt32();
            for (Int32 j = 0; j < featureInfoListCount; j++)
            {
                FeatureInfoList.Add(new FeatureInfo(binaryReader));
            }
        }

        private void DeserializeXmlSection(BinaryReader binaryReader)
        {
            Xml = binaryReader.ReadString();
        }

        private void SerializeInternal(BinaryWriter binaryWriter)
        {
            // Always writes the newest version, so a read followed by Serialize turns SFS0 or raw
            // XML input into SFS1.
            binaryWriter.Write(VERSION_SFS1);

            binaryWriter.Write(SECTION_COUNT);

            Int64 tableOfContentOffset = binaryWriter.BaseStream.Position;
            // Skips space for two table entries of three int32 values each (24 bytes); these are
            // filled in once the section offsets and lengths are known.
            binaryWriter.BaseStream.Position += 2 * 3 * 4;

            Int32 boundingBoxSectionOffset = (Int32)binaryWriter.BaseStream.Position;
            SerializeBoundingBoxSection(binaryWriter);
            Int32 boundingBoxSectionLength = (Int32)binaryWriter.BaseStream.Position - boundingBoxSectionOffset;

            Int32 xmlSectionOffset = (Int32)binaryWriter.BaseStream.Position;
            SerializeXmlSection(binaryWriter);
            Int32 xmlSectionLength = (Int32)binaryWriter.BaseStream.Position - xmlSectionOffset;

            // Goes back and fills the table: the feature index is tagged
            // FEATURE_INFO_LIST_SECTION_TAG and the XML is tagged XMLSECTION_TAG.
            binaryWriter.BaseStream.Position = tableOfContentOffset;
            binaryWriter.Write(FEATURE_INFO_LIST_SECTION_TAG);
            binaryWriter.Write(boundingBoxSectionOffset);
            binaryWriter.Write(boundingBoxSectionLength);

            binaryWriter.Write(XMLSECTION_TAG);
            binaryWriter.Write(xmlSectionOffset);
            binaryWriter.Write(xmlSectionLength);

            // Leaves the stream positioned after the last section.
            binaryWriter.BaseStream.Position = xmlSectionOffset + xmlSectionLength;
        }

        private void SerializeBoundingBoxSection(BinaryWriter binaryWriter)
        {
            binaryWriter.Write(FeatureInfoList.Count);
            foreach (FeatureInfo featureInfo in FeatureInfoList)
            {
                featureInfo.Serialize(binaryWriter);
            }
        }

        private void SerializeXmlSection(BinaryWriter binaryWriter)
        {
            binaryWriter.Write(Xml);
        }

        public void CalculateBoundingBoxSection()
        {
            // The index is always rebuilt from scratch; with empty Xml it stays empty.
            FeatureInfoList.Clear();

            if (Xml.Length == 0)
            {
                return;
            }

            XmlDocument xmlDocument = new XmlDocument();
            XmlNamespaceManager xmlNamespaceManager = new XmlNamespaceManager(xmlDocument.NameTable);
            xmlNamespaceManager.AddNamespace("gml", "http://www.opengis.net/gml");
            // Xml may hold several sibling featureMember elements with no root and no gml
            // namespace declaration, so it is wrapped in a root that declares gml before parsing.
            xmlDocument.LoadXml("<root xmlns:gml='http://www.opengis.net/gml'>" + Xml + "</root>");

            XmlNodeList featureMemberList = xmlDocument.SelectNodes("//gml:featureMember", xmlNamespaceManager);

            // Spans are found by text search over Xml and advance in step with the parsed nodes,
            // which come in document order.
            int preceedingFeatureOffset = Xml.IndexOf("<gml:featureMember", StringComparison.Ordinal);
            foreach (XmlNode featureMember in featureMemberList)
            {
                string featureId = string.Empty;
                // The fid comes from the featureMember element itself or, failing that, from its
                // first child node.
                if (featureMember.Attributes["fid"] != null)
                {
                    featureId = featureMember.Attributes["fid"].Value;
                }
                else
                {
                    featureId = featureMember.FirstChild.Attributes["fid"].Value;
                }

                LayerBlock boundingBox = null;

                // Every gml:coordinates under the member contributes to its box. Tuples are
                // separated by spaces and their parts by commas, and only X and Y are read. A
                // member with no coordinates keeps a null box.
                foreach (XmlNode coordinateSet in featureMember.SelectNodes(".//gml:coordinates", xmlNamespaceManager))
                {
                    string[] coordinateSetArray =
                        coordinateSet.InnerText.Split(new [] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    foreach (string coordinate in coordinateSetArray)
                    {
                        string[] coordsXYZ = coordinate.Split(',');

                        double worldX = Double.Parse(coordsXYZ[0], CultureInfo.InvariantCulture);
                        double worldY = Double.Parse(coordsXYZ[1], CultureInfo.InvariantCulture);

                        // The first point starts a zero-size box; IsLatLon is copied from the
                        // block's BoundingBox when one is set.
                        if (boundingBox == null)
                        {
                            if (BoundingBox == null)
                            {
                                boundingBox = new LayerBlock(worldX, worldY, worldX, worldY);
                            }
                            else
                            {
                                boundingBox = new LayerBlock(worldX, worldY, worldX, worldY, BoundingBox.IsLatLon);
                            }
                        }

                        // x1 and x2 hold the minimum and maximum X, but y1 holds the maximum Y and
                        // y2 the minimum, so y1 is the top edge. Example: points (1,5) and (3,2)
                        // give x1=1, y1=5, x2=3, y2=2.
                        boundingBox.x1 = Math.Min(boundingBox.x1, worldX);
                        boundingBox.y1 = Math.Max(boundingBox.y1, worldY);
                        boundingBox.x2 = Math.Max(boundingBox.x2, worldX);
                        boundingBox.y2 = Math.Min(boundingBox.y2, worldY);
                    }
                }

                // The span ends just past the first closing tag after the current start, and the
                // next span begins there, so any text between two features belongs to the
                // following one. Example: an opening tag at 10 and a closing tag at 90 give an end
                // of 110 and a Length of 100.
                int succeedingFeatureOffset =
                    Xml.IndexOf("</gml:featureMember>", preceedingFeatureOffset, StringComparison.Ordinal)
                    + "</gml:featureMember>".Length;


                FeatureInfo featureInfo =
                                 new FeatureInfo(
                                      featureId,
                                                preceedingFeatureOffset,
                                                succeedingFeatureOffset - preceedingFeatureOffset,
                                                boundingBox);
                FeatureInfoList.Add(featureInfo);

                preceedingFeatureOffset = succeedingFeatureOffset;
            }
        }
    }
}
