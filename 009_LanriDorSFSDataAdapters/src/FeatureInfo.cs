/*
 * Describes one feature in a cached XML block by ID, character offset and length within that XML,
 * and bounding box, and reads or writes it as a fixed-order binary record.
 */
using System;
using IxvaTo.Common;
using System.IO;

namespace LanriDor.SFSDataAdapters
{
    public class FeatureInfo
    {
        public String FeatureId { get; set; }

        public Int32 Offset { get; set; }

        public Int32 Length { get; set; }

        public LayerBlock BoundingBox { get; set; }

        private FeatureInfo() :
            this(string.Empty, 0, 0, new LayerBlock(0, 0, 0, 0, true))
        {
        }

        public FeatureInfo(String featureId, Int32 offset, Int32 length, LayerBlock boundingBox)
        {
            FeatureId = featureId;
            Offset = offset;
            Length = length;
            BoundingBox = boundingBox;
        }

        /// <summary>
        /// Record order is: length-prefixed ID, int32 offset, int32 length, doubles x1, y1, x2, y2,
        /// then IsLatLon. C# evaluates arguments left to right, so the reads follow that order.
        /// </summary>
        public FeatureInfo(BinaryReader binaryReader)
        {
            FeatureId = binaryReader.ReadString();
            Offset = binaryReader.ReadInt32();
            Length = binaryReader.ReadInt32();
            BoundingBox = new LayerBlock(binaryReader.ReadDouble(), binaryReader.ReadDouble(), binaryReader.ReadDouble(), binaryReader.ReadDouble(), binaryReader.ReadBoolean());
        }

        public void Serialize(BinaryWriter binaryWriter)
        {
            binaryWriter.Write(FeatureId);
            binaryWriter.Write(Offset);
            binaryWriter.Write(Length);
            binaryWriter.Write(BoundingBox.x1);
            binaryWriter.Write(BoundingBox.y1);
            binaryWriter.Write(BoundingBox.x2);
            binaryWriter.Write(BoundingBox.y2);
            binaryWriter.Write(BoundingBox.IsLatLon);
        }
    }
}
