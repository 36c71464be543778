// Stand-in for the grendgine_collada library: XmlSerializer bindings for the part of COLLADA 1.4.1
// that ColladaLoader reads. This file: the COLLADA root, its libraries and the loader.
using System.IO;
using System.Xml.Serialization;

namespace grendgine_collada
{
    [XmlRoot(ElementName = "COLLADA", Namespace = "http://www.collada.org/2005/11/COLLADASchema", IsNullable = false)]
    public class Grendgine_Collada
    {
        /// <summary>
        /// The stub binds only these libraries and the scene. Other COLLADA children that the
        /// library's root class maps, such as asset or library_lights, are skipped by XmlSerializer
        /// here.
        /// </summary>
        [XmlElement("library_controllers")] public Grendgine_Collada_Library_Controllers Library_Controllers;
        [XmlElement("library_effects")] public Grendgine_Collada_Library_Effects Library_Effects;
        [XmlElement("library_geometries")] public Grendgine_Collada_Library_Geometries Library_Geometries;
        [XmlElement("library_images")] public Grendgine_Collada_Library_Images Library_Images;
        [XmlElement("library_materials")] public Grendgine_Collada_Library_Materials Library_Materials;
        [XmlElement("library_visual_scenes")] public Grendgine_Collada_Library_Visual_Scenes Library_Visual_Scene;
        [XmlElement("scene")] public Grendgine_Collada_Scene Scene;

        /// <summary>Reads a .dae file; malformed XML throws.</summary>
        public static Grendgine_Collada Grendgine_Load_File(string file_name)
        {
            // Malformed XML throws here, unlike the library, whose loader catches the error and
            // returns null.
            var serializer = new XmlSerializer(typeof(Grendgine_Collada));
            using (var reader = new StreamReader(file_name))
                return (Grendgine_Collada)serializer.Deserialize(reader);
        }
    }

    public class Grendgine_Collada_Library_Controllers
    {
        [XmlElement("controller")] public Grendgine_Collada_Controller[] Controller;
    }

    public class Grendgine_Collada_Library_Effects
    {
        [XmlElement("effect")] public Grendgine_Collada_Effect[] Effect;
    }

    public class Grendgine_Collada_Library_Geometries
    {
        [XmlElement("geometry")] public Grendgine_Collada_Geometry[] Geometry;
    }

    public class Grendgine_Collada_Library_Images
    {
        [XmlElement("image")] public Grendgine_Collada_Image[] Image;
    }

    public class Grendgine_Collada_Library_Materials
    {
        [XmlElement("material")] public Grendgine_Collada_Material[] Material;
    }

    public class Grendgine_Collada_Library_Visual_Scenes
    {
        [XmlElement("visual_scene")] public Grendgine_Collada_Visual_Scene[] Visual_Scene;
    }

    public class Grendgine_Collada_Scene
    {
        [XmlElement("instance_visual_scene")] public Grendgine_Collada_Instance_Visual_Scene Visual_Scene;
    }

    public class Grendgine_Collada_Instance_Visual_Scene
    {
        [XmlAttribute("url")] public string URL;
    }

    /// <summary>An <c>extra</c> element; its content is not read.</summary>
    public class Grendgine_Collada_Extra
    {
    }
}
