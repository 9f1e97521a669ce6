/*
 * A single scan or import message with its source description, path, layer and text, plus two
 * properties that compose display strings from them. BuildOutputMessage is the factory that
 * OutputMessageManager's field-based Add uses.
 */
namespace IxvaTo.Common
{
    public class OutputMessage
    {
        #region Factory Methods

        public static OutputMessage BuildOutputMessage(OutputMessageTypeEnum outputMessageType, string dataSourceDescription, string relativePath, string layerName, string message, MessageTypeEnum messageType = MessageTypeEnum.Any)
        {
            return new OutputMessage()
            {
                OutputMessageType = outputMessageType,
                DataSourceDescription = dataSourceDescription,
                RelativePath = relativePath,
                LayerName = layerName,
                Message = message,
                MessageType = messageType
            };
        }

        #endregion

        public string DataSourceDescription { get; set; }
        public string RelativePath { get; set; }

        public string LayerName { get; set; }

        public string Message { get; set; }

        public OutputMessageTypeEnum OutputMessageType { get; set; }

        public MessageTypeEnum MessageType { get; set; }


        public string DescriptionForImportSG
        {
            // String.Join treats a null part as empty, so a missing LayerName leaves a trailing
            // space, as in "Shapefile ".
            get { return String.Join(" ", DataSourceDescription, LayerName); }
        }

        public string DescriptionForScanning
        {
            get
            {
                // handle the null or empty string cases
                if (string.IsNullOrEmpty(LayerName))
                {
                    // An empty LayerName returns RelativePath even when that is empty too, and
                    // identical values are shown once. Otherwise "roads/a.shp" and "a" give
                    // "roads/a.shp a".
                    return RelativePath;
                }

                if (string.IsNullOrEmpty(RelativePath))
                {
                    return LayerName;
                }

                // handle the case where the RelativePath and LayerName are the same
                if (RelativePath == LayerName)
                {
                    return LayerName;
                }

                // compose the description
                return String.Join(" ", RelativePath, LayerName).Trim();
            }
        }

    }
}
