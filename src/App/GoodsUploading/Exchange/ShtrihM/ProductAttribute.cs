/*
 * XML shape of a goods_attr line: the id and attr_id attributes plus the element's text, read by
 * the import parser.
 */
using System.Xml.Serialization;

namespace App.GoodsUploading.Exchange.ShtrihM
{
    [XmlRoot(ElementName = "goods_attr")]
    public class ProductAttribute
    {
        [XmlText]
        public string Value { get; set; }

        [XmlAttribute(AttributeName = "id")]
        public string Id { get; set; }

        [XmlAttribute(AttributeName = "attr_id")]
        public string AttributeId { get; set; }
    }
}
