/*
 * Makes a dictionary readable and writable by XmlSerializer. WriteXml emits one Item element per
 * entry, with the key inside Key and the value inside Value, each serialized by an XmlSerializer
 * built for its own type; ReadXml walks the same shape back and adds each pair. The serializer
 * writes the enclosing element around WriteXml's output, and ReadXml consumes that element
 * including its end tag.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Mirotix.Platform.Collections
{
    [XmlRoot("Dictionary")]
    public class XmlSerializableDictionary<TKey, TValue>
        : Dictionary<TKey, TValue>, IXmlSerializable
    {
        const string CLASS_ELEMENT = "Dictionary";
        const string ITEM_ELEMENT = "Item";
        const string KEY_ELEMENT = "Key";
        const string VALUE_ELEMENT = "Value";

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // The empty check must come before Read, which moves past the start tag; an empty
            // element holds no items and has no end tag to consume.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();

            if (wasEmpty)
                return;

            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement(ITEM_ELEMENT);

                reader.ReadStartElement(KEY_ELEMENT);
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement(VALUE_ELEMENT);
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                // Dictionary.Add throws on a key already present, so XML with a repeated key stops
                // here, keeping the pairs read so far.
                this.Add(key, value);

                reader.ReadEndElement();
                // MoveToContent skips whitespace so the loop test sees the next Item or the
                // closing tag.
                reader.MoveToContent();
            }

            reader.ReadEndElement();
            reader.MoveToContent();
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            foreach (TKey key in Keys)
            {
                writer.WriteStartElement(ITEM_ELEMENT);

                writer.WriteStartElement(KEY_ELEMENT);
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement(VALUE_ELEMENT);
                valueSerializer.Serialize(writer, this[key]);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
    }
}
