/*
 * Maps a COLLADA surface element and its format hint to fields for System.Xml.Serialization. Each
 * field binds to the child element or attribute named in its attribute, under the COLLADA schema
 * namespace set on the root attribute.
 */
using System;
using System.Xml.Serialization;

namespace grendgine_collada
{
    /// <summary>
    /// Children map to fields by element name, and the type attribute maps to SurfaceType. Value
    /// fields such as MipLevels and MipmapGenerate read as 0 and false when their elements are
    /// absent.
    /// </summary>
    [Serializable]
    [XmlRootAttribute(ElementName = "surface", Namespace = "http://www.collada.org/2005/11/COLLADASchema", IsNullable = true)]
    [XmlTypeAttribute(AnonymousType = true)]
    public   class Grendgine_Collada_Surface_Common {
        [XmlElementAttribute(ElementName = "init_from")]
        public   Grendgine_Collada_Init_From Init_From;
        
        [XmlElementAttribute(ElementName = "format")]
        public   string Format;
        
        [XmlElementAttribute(ElementName = "format_hint")]
        public   Grendgine_Collada_Surface_Format_Hint FormatHint;
        
        [XmlElementAttribute(ElementName = "size")]
        public   Grendgine_Collada_Int_Array Size;
        
        [XmlElementAttribute(ElementName = "viewport_ratio")]
        public   Grendgine_Collada_Float_Array ViewportRatio;
        
        [XmlElementAttribute(ElementName = "mip_levels")]
        public   uint MipLevels;
        
        [XmlElementAttribute(ElementName = "mipmap_generate")]
        public   bool MipmapGenerate;
        
        [XmlElementAttribute(ElementName = "extra")]
        public   Grendgine_Collada_Extra[] Extra;
        
        [XmlAttributeAttribute(AttributeName="type")]
        public   Grendgine_Collada_Surface_Type_Enum SurfaceType;
    }

    /// <summary>
    /// Each hint element is parsed into an enum field; text matching no enum value makes
    /// deserialization throw.
    /// </summary>
    [Serializable]
    [XmlTypeAttribute(AnonymousType = true)]
    [XmlRootAttribute(ElementName = "fx_surface_common", Namespace = "http://www.collada.org/2005/11/COLLADASchema", IsNullable = true)]
    public   class Grendgine_Collada_Surface_Format_Hint {
        [XmlElementAttribute(ElementName = "channels")]
        public   Grendgine_Collada_Surface_Format_Hint_Channels_Enum Channels;
        [XmlElementAttribute(ElementName = "range")]
        public   Grendgine_Collada_Surface_Format_Hint_Range_Enum Range;
        [XmlElementAttribute(ElementName = "precision")]
        public   Grendgine_Collada_Surface_Format_Hint_Precision_Enum Precision;
        [XmlElementAttribute(ElementName = "option")]
        public   Grendgine_Collada_Surface_Format_Hint_Option_Enum Option;
    }
}
