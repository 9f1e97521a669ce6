/*
 * Models an acknowledgement response whose timeStamp attribute defaults to the local time at
 * construction. Its EchoedRequest child writes its Data string into the output as it is.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;

namespace LanriDor.Web.Internal.StreamerProvider.RequestProcessing.CSW
{
    [XmlRoot(ElementName="Acknowledgement", Namespace="http://www.opengis.net/cat/csw/2.0.2")]
    public class GetRecordsAcknowledgement
    {
        public GetRecordsAcknowledgement()
        {
            timeStamp = DateTime.Now;
            EchoedRequest = new EchoedRequest();
        }

        [XmlAttribute]
        public DateTime timeStamp
        {
            get;
            set;
        }

        public EchoedRequest EchoedRequest
        {
            get;
            set;
        }
    }

    public class EchoedRequest : IXmlSerializable
    {
        public string Data { get; set; }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            throw new NotImplementedException();
        }

        public void WriteXml(XmlWriter writer)
        {
            // WriteRaw does no escaping, so Data must already be well-formed XML or the
            // surrounding document becomes invalid.
            writer.WriteRaw(Data);
        }
    }
}
