using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Mirotix.Platform.Xml
{
  public class XmlUtilities
  {
    /// <summary>
    /// Replaces e's children with the contents of o's serialised root element; the root element
    /// itself and its attributes are dropped.
    /// </summary>
    public static void Serialise(object o, XmlElement e)
    {
      XmlSerializer s = new XmlSerializer(o.GetType());
      StringWriter strWriter = new StringWriter();
      s.Serialize(strWriter, o);
      XmlDocumentFragment xFrag = e.OwnerDocument.CreateDocumentFragment();
      xFrag.InnerXml = strWriter.ToString();
      // LastChild skips the XML declaration emitted by XmlSerializer, leaving the root element.
      e.InnerXml = xFrag.LastChild.InnerXml;
    }

    public static object Deserialise(Type t, XmlElement e)
    {
      XmlRootAttribute att = (XmlRootAttribute)Attribute.GetCustomAttribute(t, typeof(XmlRootAttribute));
      // An XmlRoot that names only a namespace leaves the element name empty; t.Name is used then.
      string rootName = (att != null && !string.IsNullOrEmpty(att.ElementName)) ? att.ElementName : t.Name;

      // XmlSerializer expects the root element name of t, so an element with another name is
      // copied under the expected one. Namespaces are not adjusted.
      XmlElement xml = (e.Name == rootName) ? e : CopyElement(e, rootName);
      XmlSerializer s = new XmlSerializer(t);
      return (s.Deserialize(new XmlNodeReader(xml)));
    }

    /// <summary>
    /// Copy the contents of an element to a new one of the same type
    /// </summary>
    public static XmlElement CopyElement(XmlElement from, string toName) { return(CopyElement(from, toName, from.NamespaceURI)); }

    /// <summary>
    /// Copy the contents of an element to a new one of the same type
    /// </summary>
    public static XmlElement CopyElement(XmlElement from, string toName, string namespaceURI)
    {
      // Created in the same document but not attached to the tree.
      XmlElement to = from.OwnerDocument.CreateElement(toName, namespaceURI);
      to.InnerXml = from.InnerXml;
      foreach(XmlAttribute att in from.Attributes) to.SetAttributeNode((XmlAttribute)att.Clone());
      return(to);
    }
  }
}
