/*
 * XML-serializable COLLADA types: a circle with its radius and a curves set holding curve
 * elements, each with optional extra elements. XmlSerializer maps the fields to the lowercase
 * element names given in the attributes.
 */
using System;
using System.Xml.Serialization;
namespace grendgine_collada {
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class Grendgine_Collada_Circle {
        [XmlElement(ElementName="radius")]
        public float Radius;

        [XmlElement(ElementName="extra")]
        public Grendgine_Collada_Extra[] Extra;
    }
}
namespace grendgine_collada {
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true)]
    public class Grendgine_Collada_Curves {
        [XmlElement(ElementName="curve")]
        public Grendgine_Collada_Curve[] Curve;

        [XmlElement(ElementName="extra")]
        public Grendgine_Collada_Extra[] Extra;
    }
}
