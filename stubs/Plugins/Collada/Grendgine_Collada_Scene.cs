// Stand-in for the grendgine_collada library: XmlSerializer bindings for COLLADA 1.4.1 visual
// scenes, nodes, skin controllers and material bindings.
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;

namespace grendgine_collada
{
    public class Grendgine_Collada_Visual_Scene
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("name")] public string Name;
        [XmlElement("node")] public Grendgine_Collada_Node[] Node;
    }

    public enum Grendgine_Collada_Node_Type
    {
        JOINT,
        NODE
    }

    /// <summary>
    /// XmlSerializer skips child elements that have no field here, such as instance_camera,
    /// instance_light and instance_node, unlike the library, which binds them.
    /// </summary>
    public class Grendgine_Collada_Node
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("sid")] public string sID;
        [XmlAttribute("name")] public string Name;
        [XmlAttribute("type"), DefaultValue(Grendgine_Collada_Node_Type.NODE)]
        public Grendgine_Collada_Node_Type Type = Grendgine_Collada_Node_Type.NODE;
        /// <summary>
        /// Lookat and skew stay raw XmlElement nodes, unlike the library's typed lookat and skew
        /// classes.
        /// </summary>
        [XmlElement("lookat")] public XmlElement[] Lookat;
        [XmlElement("matrix")] public Grendgine_Collada_Float_Array[] Matrix;
        [XmlElement("rotate")] public Grendgine_Collada_Float_Array[] Rotate;
        [XmlElement("scale")] public Grendgine_Collada_Float_Array[] Scale;
        [XmlElement("skew")] public XmlElement[] Skew;
        [XmlElement("translate")] public Grendgine_Collada_Float_Array[] Translate;
        [XmlElement("instance_controller")] public Grendgine_Collada_Instance_Controller[] Instance_Controller;
        [XmlElement("instance_geometry")] public Grendgine_Collada_Instance_Geometry[] Instance_Geometry;
        [XmlElement("node")] public Grendgine_Collada_Node[] node;
    }

    public class Grendgine_Collada_Instance_Geometry
    {
        [XmlAttribute("url")] public string URL;
        [XmlElement("bind_material")] public Grendgine_Collada_Bind_Material[] Bind_Material;
    }

    public class Grendgine_Collada_Instance_Controller
    {
        [XmlAttribute("url")] public string URL;
        [XmlElement("bind_material")] public Grendgine_Collada_Bind_Material[] Bind_Material;
    }

    public class Grendgine_Collada_Bind_Material
    {
        [XmlElement("technique_common")] public Grendgine_Collada_Technique_Common_Bind_Material Technique_Common;
    }

    public class Grendgine_Collada_Technique_Common_Bind_Material
    {
        [XmlElement("instance_material")] public Grendgine_Collada_Instance_Material_Geometry[] Instance_Material;
    }

    public class Grendgine_Collada_Instance_Material_Geometry
    {
        [XmlAttribute("symbol")] public string Symbol;
        [XmlAttribute("target")] public string Target;
    }

    public class Grendgine_Collada_Controller
    {
        [XmlAttribute("id")] public string ID;
        [XmlElement("skin")] public Grendgine_Collada_Skin Skin;
        /// <summary>
        /// Morph stays a raw XmlElement node, unlike the library's typed morph class.
        /// </summary>
        [XmlElement("morph")] public XmlElement Morph;
    }

    public class Grendgine_Collada_Skin
    {
        [XmlAttribute("source")] public string SourceGeometry;
        [XmlElement("bind_shape_matrix")] public Grendgine_Collada_Float_Array Bind_Shape_Matrix;
        [XmlElement("source")] public Grendgine_Collada_Source[] Source;
        [XmlElement("joints")] public Grendgine_Collada_Joints Joints;
        [XmlElement("vertex_weights")] public Grendgine_Collada_Vertex_Weights Vertex_Weights;
    }

    public class Grendgine_Collada_Joints
    {
        [XmlElement("input")] public Grendgine_Collada_Input_Unshared[] Input;
    }

    public class Grendgine_Collada_Vertex_Weights
    {
        [XmlElement("input")] public Grendgine_Collada_Input_Shared[] Input;
        [XmlElement("vcount")] public Grendgine_Collada_Int_Array VCount;
        [XmlElement("v")] public Grendgine_Collada_Int_Array V;
    }
}
