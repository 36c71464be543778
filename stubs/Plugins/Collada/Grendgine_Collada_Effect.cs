// Stand-in for the grendgine_collada library: XmlSerializer bindings for COLLADA 1.4.1 materials,
// effects (profile_COMMON) and images, and the types the tool's own surface/curve bindings use.
using System.Xml;
using System.Xml.Serialization;

namespace grendgine_collada
{
    public class Grendgine_Collada_Material
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("name")] public string Name;
        [XmlElement("instance_effect")] public Grendgine_Collada_Instance_Effect Instance_Effect;
    }

    public class Grendgine_Collada_Instance_Effect
    {
        [XmlAttribute("url")] public string URL;
    }

    public class Grendgine_Collada_Effect
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("name")] public string Name;
        [XmlElement("profile_COMMON")] public Grendgine_Collada_Profile_COMMON[] Profile_COMMON;
    }

    public class Grendgine_Collada_Profile_COMMON
    {
        [XmlElement("newparam")] public Grendgine_Collada_New_Param[] New_Param;
        [XmlElement("technique")] public Grendgine_Collada_Effect_Technique_COMMON Technique;
    }

    /// <summary>newparam: its value element (surface, sampler2D, ...) is kept as raw XML in Data.</summary>
    public class Grendgine_Collada_New_Param
    {
        [XmlAttribute("sid")] public string sID;
        [XmlElement("semantic")] public string Semantic;
        [XmlElement("modifier")] public string Modifier;
        [XmlAnyElement] public XmlElement[] Data;
    }

    public class Grendgine_Collada_Effect_Technique_COMMON
    {
        [XmlElement("blinn")] public Grendgine_Collada_Shader Blinn;
        [XmlElement("phong")] public Grendgine_Collada_Shader Phong;
        [XmlElement("lambert")] public Grendgine_Collada_Shader Lambert;
    }

    /// <summary>blinn, phong and lambert: the colour-or-texture slots the loader reads.</summary>
    public class Grendgine_Collada_Shader
    {
        /// <summary>
        /// Only diffuse and specular are bound. The library's shader classes also map emission,
        /// ambient, shininess and the other profile_COMMON slots, which this stub skips.
        /// </summary>
        [XmlElement("diffuse")] public Grendgine_Collada_FX_Common_Color_Or_Texture_Type Diffuse;
        [XmlElement("specular")] public Grendgine_Collada_FX_Common_Color_Or_Texture_Type Specular;
    }

    public class Grendgine_Collada_FX_Common_Color_Or_Texture_Type
    {
        [XmlElement("texture")] public Grendgine_Collada_Texture Texture;
    }

    public class Grendgine_Collada_Texture
    {
        /// <summary>
        /// Only the texture attribute is bound. The texcoord attribute, which the library also
        /// maps, is dropped in this stub.
        /// </summary>
        [XmlAttribute("texture")] public string Texture;
    }

    public class Grendgine_Collada_Image
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("name")] public string Name;
        [XmlElement("init_from")] public Grendgine_Collada_Init_From Init_From;
    }

    /// <summary>init_from: a path as text (1.4.1), or a ref element.</summary>
    public class Grendgine_Collada_Init_From
    {
        [XmlElement("ref")] public string Ref;
        [XmlText] public string Value;
    }

    public class Grendgine_Collada_Curve
    {
    }

    public enum Grendgine_Collada_Surface_Type_Enum
    {
        UNTYPED,
        [XmlEnum("1D")] _1D,
        [XmlEnum("2D")] _2D,
        [XmlEnum("3D")] _3D,
        RECT,
        CUBE,
        DEPTH
    }

    public enum Grendgine_Collada_Surface_Format_Hint_Channels_Enum { RGB, RGBA, L, LA, D, XYZ, XYZW }

    public enum Grendgine_Collada_Surface_Format_Hint_Range_Enum { SNORM, UNORM, SINT, UINT, FLOAT }

    public enum Grendgine_Collada_Surface_Format_Hint_Precision_Enum { LOW, MID, HIGH }

    public enum Grendgine_Collada_Surface_Format_Hint_Option_Enum { SRGB_GAMMA, NORMALIZED3, NORMALIZED4, COMPRESSABLE }
}
