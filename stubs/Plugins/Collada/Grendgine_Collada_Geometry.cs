// Stand-in for the grendgine_collada library: XmlSerializer bindings for COLLADA 1.4.1 geometry
// (mesh, sources, arrays, inputs, primitives).
using System;
using System.Globalization;
using System.Xml;
using System.Xml.Serialization;

namespace grendgine_collada
{
    public class Grendgine_Collada_Geometry
    {
        [XmlAttribute("id")] public string ID;
        [XmlAttribute("name")] public string Name;
        /// <summary>
        /// The convex_mesh, spline and brep elements are kept as raw XmlElement nodes here, unlike
        /// the library, which binds each of them to its own typed class.
        /// </summary>
        [XmlElement("convex_mesh")] public XmlElement Convex_Mesh;
        [XmlElement("mesh")] public Grendgine_Collada_Mesh Mesh;
        [XmlElement("spline")] public XmlElement Spline;
        [XmlElement("brep")] public XmlElement B_Rep;
    }

    public class Grendgine_Collada_Mesh
    {
        [XmlElement("source")] public Grendgine_Collada_Source[] Source;
        [XmlElement("vertices")] public Grendgine_Collada_Vertices Vertices;
        /// <summary>
        /// Lines are kept as raw XmlElement nodes, unlike the library's typed lines class, so their
        /// inputs and p data are never parsed into fields.
        /// </summary>
        [XmlElement("lines")] public XmlElement[] Lines;
        [XmlElement("linestrips")] public Grendgine_Collada_Linestrips[] Linestrips;
        [XmlElement("polygons")] public Grendgine_Collada_Polygons[] Polygons;
        [XmlElement("polylist")] public Grendgine_Collada_Polylist[] Polylist;
        [XmlElement("triangles")] public Grendgine_Collada_Triangles[] Triangles;
        [XmlElement("trifans")] public Grendgine_Collada_Trifans[] Trifans;
        [XmlElement("tristrips")] public Grendgine_Collada_Tristrips[] Tristrips;
    }

    public class Grendgine_Collada_Vertices
    {
        [XmlAttribute("id")] public string ID;
        [XmlElement("input")] public Grendgine_Collada_Input_Unshared[] Input;
    }

    /// <summary>Primitive kinds the loader does not read; their content is skipped.</summary>
    public class Grendgine_Collada_Linestrips { }
    public class Grendgine_Collada_Polygons { }
    public class Grendgine_Collada_Trifans { }
    public class Grendgine_Collada_Tristrips { }

    public class Grendgine_Collada_Triangles
    {
        [XmlAttribute("material")] public string Material;
        [XmlElement("input")] public Grendgine_Collada_Input_Shared[] Input;
        [XmlElement("p")] public Grendgine_Collada_Int_Array P;
    }

    public class Grendgine_Collada_Polylist
    {
        [XmlAttribute("material")] public string Material;
        [XmlElement("input")] public Grendgine_Collada_Input_Shared[] Input;
        [XmlElement("vcount")] public Grendgine_Collada_Int_Array VCount;
        [XmlElement("p")] public Grendgine_Collada_Int_Array P;
    }

    public class Grendgine_Collada_Input_Unshared
    {
        [XmlAttribute("semantic")] public Grendgine_Collada_Input_Semantic Semantic;
        [XmlAttribute("source")] public string source;
    }

    public class Grendgine_Collada_Input_Shared : Grendgine_Collada_Input_Unshared
    {
        [XmlAttribute("offset")] public int Offset;
    }

    public enum Grendgine_Collada_Input_Semantic
    {
        BINORMAL, COLOR, CONTINUITY, IMAGE, INPUT, IN_TANGENT, INTERPOLATION, INV_BIND_MATRIX, JOINT,
        LINEAR_STEPS, MORPH_TARGET, MORPH_WEIGHT, NORMAL, OUTPUT, OUT_TANGENT, POSITION, TANGENT,
        TEXBINORMAL, TEXCOORD, TEXTANGENT, UV, VERTEX, WEIGHT
    }

    public class Grendgine_Collada_Source
    {
        [XmlAttribute("id")] public string ID;
        [XmlElement("float_array")] public Grendgine_Collada_Float_Array Float_Array;
        [XmlElement("Name_array")] public Grendgine_Collada_Name_Array Name_Array;
        [XmlElement("technique_common")] public Grendgine_Collada_Technique_Common_Source Technique_Common;
    }

    public class Grendgine_Collada_Technique_Common_Source
    {
        [XmlElement("accessor")] public Grendgine_Collada_Accessor Accessor;
    }

    public class Grendgine_Collada_Accessor
    {
        [XmlAttribute("count")] public uint Count;
        [XmlAttribute("stride")] public uint Stride = 1;
        [XmlElement("param")] public Grendgine_Collada_Param[] Param;
    }

    /// <summary>
    /// With no fields, a param's name, sid, semantic and type attributes are all dropped, unlike
    /// the library's param class, which binds them.
    /// </summary>
    public class Grendgine_Collada_Param
    {
    }

    /// <summary>Element text holding whitespace-separated values, parsed on each Value() call.</summary>
    public class Grendgine_Collada_Data_String
    {
        [XmlText] public string Value_As_String;

        protected string[] Items()
        {
            return (Value_As_String ?? string.Empty).Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>float_array, and also a node's matrix, rotate, scale, translate and bind_shape_matrix.</summary>
    public class Grendgine_Collada_Float_Array : Grendgine_Collada_Data_String
    {
        public float[] Value() { return Array.ConvertAll(Items(), s => float.Parse(s, CultureInfo.InvariantCulture)); }
    }

    /// <summary>p, vcount, v.</summary>
    public class Grendgine_Collada_Int_Array : Grendgine_Collada_Data_String
    {
        public int[] Value() { return Array.ConvertAll(Items(), s => int.Parse(s, CultureInfo.InvariantCulture)); }
    }

    public class Grendgine_Collada_Name_Array : Grendgine_Collada_Data_String
    {
        public string[] Value() { return Items(); }
    }
}
