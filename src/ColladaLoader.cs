/*
 * Reads a COLLADA file through the Grendgine parser and rebuilds it as Unity objects under a given
 * parent. The result is a hierarchy of bone GameObjects carrying IndexedBone components, plus one
 * GameObject with a SkinnedMeshRenderer per geometry primitive. LoadDae first clears six id-keyed
 * caches, then resolves the visual scene; that pulls in controllers, geometries, materials,
 * effects and images on demand, each parsed once per id and reused from its cache. Node transforms
 * are turned into absolute poses while reading, and a node with plain geometry gets a generated
 * joint node so that it too is drawn through skinning. Image files are searched for on disk
 * relative to the loaded file's directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using grendgine_collada;
using UnityEngine;

public class ColladaLoader : MonoBehaviour
{
    #region Collada library dictionaries

    /// <summary>
    /// Caches of parsed library entries, keyed by element id with the leading '#' stripped; each
    /// Lookup method fills one. A null value is stored when an id is not found, so the search for
    /// that id is not repeated within one load.
    /// </summary>
    private readonly Dictionary<string, Collada_Scene> _libraryScenes = new Dictionary<string, Collada_Scene>();
    private readonly Dictionary<string, Collada_Controller> _libraryControllers = new Dictionary<string, Collada_Controller>();
    private readonly Dictionary<string, Collada_Geometry> _libraryGeometries = new Dictionary<string, Collada_Geometry>();
    private readonly Dictionary<string, Collada_Material> _libraryMaterials = new Dictionary<string, Collada_Material>();
    private readonly Dictionary<string, Collada_Effect> _libraryEffects = new Dictionary<string, Collada_Effect>();
    private readonly Dictionary<string, Collada_Image> _libraryImages = new Dictionary<string, Collada_Image>(); 

    #endregion

    [SerializeField]
    private Transform EntitiesRoot;

    /// <summary>
    /// LoadDae calls this first, so ids from a previously loaded file never resolve to that file's
    /// parsed objects.
    /// </summary>
    private void Clear()
    {
        _libraryScenes.Clear();
        _libraryControllers.Clear();
        _libraryGeometries.Clear();
        _libraryMaterials.Clear();
        _libraryEffects.Clear();
        _libraryImages.Clear();
    }

    /// <summary>
    /// Returns false for a missing path or parent, a file without a scene, a primitive over the
    /// index limit, or a failed bone; on success the bones and meshes hang under parentGO.
    /// Exceptions thrown while parsing (unsupported elements, malformed sources, Single mismatches)
    /// are not caught here and reach the caller.
    /// </summary>
    internal bool LoadDae(string path, GameObject parentGO)
    {
        if (string.IsNullOrEmpty(path) || parentGO == null)
            return false;

        Clear();

        Transform rootTrans = parentGO.transform;
        // Image paths declared in the file are later searched for under this directory by
        // FindActualPath.
        string rootDir = Path.GetDirectoryName(path);

        Grendgine_Collada dae = Grendgine_Collada.Grendgine_Load_File(path);

        // A file with no scene element has nothing to instantiate, so it fails before any
        // GameObject is made.
        if (dae.Scene == null)
        {
            Debug.LogError("Nothing to instantiate!");
            return false;
        }

        // Parsing the scene here also parses every controller, geometry, material, effect and
        // image the nodes reference, and appends generated joint nodes for static meshes to
        // scene.Nodes.
        Collada_Scene scene = LookupSceneInLibrary(rootDir, dae, dae.Scene.Visual_Scene.URL);

        // TVI is limited to 65,535 vertices per model - validate here before it explodes in our faces
        if (scene.Nodes != null)
            for (int i = 0; i < scene.Nodes.Length; i++)
            {
                // The limit check looks at each primitive of each controller on the top-level
                // nodes and runs before any GameObject exists, so a rejected file creates no bones
                // or meshes.
                Collada_Node node = scene.Nodes[i];

                if (node.Controllers != null)
                    for (int j = 0; j < node.Controllers.Length; j++)
                    {
                        Collada_Controller controller = node.Controllers[j];

                        if (controller.Geometry != null && controller.Geometry.Primitives != null)
                            for (int k = 0; k < controller.Geometry.Primitives.Length; k++)
                            {
                                Collada_Geometry_Primitive prim = controller.Geometry.Primitives[k];

                                // IndexCount above 65534 is rejected: a primitive with 65535
                                // indices fails, one with 65534 passes.
                                if (prim.IndexCount > 65534)
                                {
                                    Debug.LogError("Collada: Too many vertices in primitive");
                                    Messages.SendFeedback(Localization.Get("Feedback_Collada_TooManyVertices"));
                                    return false;
                                }
                            }
                    }
            }

        // Maps each joint node to the Transform built for it; CreateMeshGOForNode turns this map
        // into every renderer's bones and bind poses, so it must be complete before any mesh is
        // made.
        Dictionary<Collada_Node, Transform> nodes2Bones = new Dictionary<Collada_Node, Transform>();

        // Only top-level joint nodes start a bone tree here; their descendants are built
        // recursively. Generated dummy joints were appended to scene.Nodes by ParseScene, so each
        // of them becomes a root bone as well.
        Collada_Node[] boneNodes = scene.Nodes.Where(n => n.MyType == Collada_Node.NodeType.Joint).ToArray();

        // Running counter shared by all trees through ref: each created bone takes the next value
        // as its BoneIndex, in depth-first pre-order across the root joints.
        int boneIdx = 0;
        for (int i = 0; i < boneNodes.Length; i++)
        {
            Collada_Node boneNode = boneNodes[i];
            Transform bone;
            if (!CreateBoneGOForNode(boneNode, out bone, ref boneIdx, nodes2Bones))
            {
                Debug.LogError(string.Format("Collada: Error creating bone for node index {0}: {1}", i, boneNode != null ? boneNode.Name : "<null>"));
                return false;
            }

            // A root bone is recorded after its whole subtree. It is then parented to rootTrans
            // with worldPositionStays false, so the absolute pose set at creation becomes its
            // local pose under parentGO, and its already attached children move along with it.
            nodes2Bones[boneNode] = bone;

            // Root bones have 'transform' as their parent 
            bone.SetParent(rootTrans, false);
        }

        // Mesh is a node in the 'root' skeleton
        Collada_Node[] meshNodes = scene.Nodes.Where(n => n.MyType == Collada_Node.NodeType.Node).ToArray();

        // Mesh numbering continues across the whole walk. Only top-level nodes of plain node type
        // start it, but FindAndCreateMeshNodes descends into children of any type.
        int meshIdx = 0;
        // LoadDae's result does not depend on the value returned by this walk.
        FindAndCreateMeshNodes(meshNodes, ref meshIdx, rootTrans, nodes2Bones);

        // Root 'nodes' have 'transform' as their parent - set in creation method
        return true;
    }

    /// <summary>
    /// Creates a bone GameObject for the node and, depth-first, for all its children, recording
    /// each in nodes2Bones. Node positions are absolute, so the world pose is set before parenting
    /// and kept by SetParent with worldPositionStays true.
    /// </summary>
    private bool CreateBoneGOForNode(Collada_Node boneNode, out Transform newBone, ref int boneIndex, Dictionary<Collada_Node, Transform> nodes2Bones)
    {
        // The GameObject takes the node's name, which for joints is the sID chosen in ReadNode,
        // the same string later used as a key in name2Indices.
        GameObject go = new GameObject(boneNode.Name);

        Transform t = go.transform;
        // Node poses from ReadNode are absolute, so they are written as world values while the
        // object still has no parent.
        t.position = boneNode.Position;
        t.rotation = boneNode.Rotation;
        t.localScale = boneNode.Scale;

        IndexedBone idxBone = go.AddComponent<IndexedBone>();
        // Post-increment gives this bone the current counter value, and the children created below
        // continue from the next number. Example: a root with two leaf children gets 0, the
        // children 1 and 2, and the next root in LoadDae 3.
        idxBone.BoneIndex = boneIndex++;

        // Captured before the bone is parented, so these local values equal the world values set
        // just above; a child bone's are taken again once it hangs under its parent.
        idxBone.BindPoseLocalPosition = t.localPosition;
        idxBone.BindPoseLocalRotation = t.localRotation;
        idxBone.BindPoseLocalScale = t.localScale;

        // Each child's subtree is finished, with its own children already attached, before the
        // child is parented here.
        if (boneNode.Children != null)
            for (int i = 0; i < boneNode.Children.Length; i++)
            {
                // Skinned mesh bones always have skeleton bones as their parents!
                Collada_Node childBoneNode = boneNode.Children[i];
                Transform childBone;
                if (!CreateBoneGOForNode(childBoneNode, out childBone, ref boneIndex, nodes2Bones))
                {
                    Debug.LogError(string.Format("Collada: Error creating child bone of {0} for node index {1}: {2}", boneNode.Name, i, childBoneNode != null ? childBoneNode.Name : "<null>"));
                    newBone = null;
                    return false;
                }

                // A child bone enters the map as soon as its subtree is done, so descendants are
                // recorded before their ancestors; the root of each tree is added by LoadDae.
                nodes2Bones[childBoneNode] = childBone;

                // worldPositionStays true keeps the child's absolute pose while making it relative
                // to t, which still has no parent, so its local values become offsets from this
                // bone.
                childBone.SetParent(t, true);
                // The child's bind values are taken again, replacing the world values it stored
                // when it was created without a parent.
                IndexedBone childIdxBone = childBone.GetComponent<IndexedBone>();
                childIdxBone.BindPoseLocalPosition = childBone.localPosition;
                childIdxBone.BindPoseLocalRotation = childBone.localRotation;
                childIdxBone.BindPoseLocalScale = childBone.localScale;
            }

        newBone = t;
        return true;
    }

    /// <summary>
    /// Walks the node tree depth-first and builds one mesh GameObject per primitive of a node with
    /// controllers; meshIdx numbers them in visit order. A failure in a nested call is not passed
    /// back up.
    /// </summary>
    private bool FindAndCreateMeshNodes(Collada_Node[] nodes, ref int meshIdx, Transform rootTransform, Dictionary<Collada_Node, Transform> nodes2Bones)
    {
        for (int i = 0; i < nodes.Length; i++)
        {
            Collada_Node node = nodes[i];

            // A node with controllers yields one mesh per primitive of its first controller. Nodes
            // without controllers, such as joints and generated dummy bones, only pass the walk on
            // to their children.
            if (node.Controllers != null)
            for (int p = 0; p < node.Controllers[0].Geometry.Primitives.Length; p++)
            {
                // For each controller attached to the node, create a skinned mesh renderer attached to a unique GO
                if (!CreateMeshGOForNode(node, meshIdx, p, rootTransform, nodes2Bones))
                {
                    Debug.LogError(string.Format("Collada: Error creating mesh for node index {0}: {1}", i, node != null ? node.Name : "<null>"));
                    return false;
                }

                // meshIdx advances only after a mesh is made, so names run Mesh 0, Mesh 1 and so
                // on without gaps across all nodes.
                meshIdx++;
            }

            // Children are visited after the node's own meshes, and meshIdx is shared through ref,
            // so numbering follows visit order.
            if (node.Children != null)
                FindAndCreateMeshNodes(node.Children, ref meshIdx, rootTransform, nodes2Bones);
        }

        return true;
    }

    /// <summary>
    /// Builds a GameObject with a SkinnedMeshRenderer for a node's primitive, parented under parentTrans,
    /// which is also used as the root bone. Always returns true.
    /// </summary>
    private bool CreateMeshGOForNode(Collada_Node geoNode, int meshIdx, int primIdx, Transform parentTrans, Dictionary<Collada_Node, Transform> nodes2Bones)
    {
        // Taken before the new object exists; every bind pose below is built against this matrix.
        Matrix4x4 parentLocalToWorld = parentTrans.localToWorldMatrix;

        GameObject skinnedGO = new GameObject();
        skinnedGO.name = String.Format("Mesh {0}", meshIdx);
        Transform trans = skinnedGO.transform;
        // Assigning parent keeps the world pose, and the values written next are absolute
        // file-space values, so the mesh is placed by world coordinates rather than relative to
        // parentTrans.
        trans.parent = parentTrans;

        trans.position = geoNode.Position;
        trans.rotation = geoNode.Rotation;
        trans.localScale = geoNode.Scale;

        // Callers reach this only for nodes with controllers; without them the object would stay
        // an empty named child.
        if (geoNode.Controllers != null)
        {
            SkinnedMeshRenderer smRend = skinnedGO.AddComponent<SkinnedMeshRenderer>();
            TexturedMesh texMesh = skinnedGO.AddComponent<TexturedMesh>();

            Mesh mesh = new Mesh();

            // Every created bone, including those of other trees and dummy bones, goes into each
            // mesh's bone list; vertex weights pick among them by index.
            Transform[] bones = new Transform[nodes2Bones.Count];
            Matrix4x4[] bindPoses = new Matrix4x4[nodes2Bones.Count];
            Dictionary<string,int> name2Indices = new Dictionary<string, int>();

            // bones, bindPoses and name2Indices are filled in one pass over the map, so position
            // idx means the same bone in all three arrays.
            int idx = 0;
            foreach(KeyValuePair<Collada_Node, Transform> kvp in nodes2Bones)
            {
                bones[idx] = kvp.Value;
                // The bind pose maps a point from parentTrans space into the bone's local space at
                // load time. Example: a dummy bone at (2,0,0) with no rotation or scale under an
                // untransformed parent maps a vertex at (2,0,0) to the bone's origin.
                bindPoses[idx] = kvp.Value.worldToLocalMatrix * parentLocalToWorld;
                // Keys are node names, so of two bones with the same name, the later one's index
                // is kept.
                name2Indices[kvp.Key.Name] = idx;

                idx++;
            }

            // Bind poses are set before the primitive writes its vertex data into the mesh.
            mesh.bindposes = bindPoses;
            mesh.subMeshCount = 1; // multiple will be created as needed later

            if (geoNode.Controllers.Length > 1)
                Debug.LogWarning(string.Format("Collada: Geometry Node {0} has more than one controller! Only the first will be used", geoNode.Name));

            // Only the first controller is used because of the break below. primIdx must be valid
            // for its geometry, which holds because the caller counts primitives from that same
            // first controller.
            for (int c = 0; c < geoNode.Controllers.Length; c++)
            {
                Collada_Controller controller = geoNode.Controllers[c];
                
                // Create vertex buffer with correct data
                controller.Geometry.Primitives[primIdx].ApplyToMesh(mesh, name2Indices);

                // Create correct number of sub-meshes with materials
                controller.Geometry.Primitives[primIdx].ApplyToSkinnedMeshRenderer(smRend, texMesh, meshIdx);

                // Only handle one for now
                break;
            }

            // Bones, mesh and root bone are assigned after the primitive has filled the mesh and
            // set up the renderer's materials.
            smRend.bones = bones;
            smRend.sharedMesh = mesh;
            // The root bone is parentTrans, the same transform the bind poses were computed
            // against.
            smRend.rootBone = parentTrans;
            // Bone4 lets each vertex blend up to four bone influences.
            smRend.quality = SkinQuality.Bone4;
        }

        return true;
    }

    #region Parsing from Grendgine structures

    /// <summary>
    /// Resolves a '#id' reference: Substring(1) drops the first character, so '#Scene' becomes
    /// 'Scene', and that id keys the cache. The parsed scene, or null if it is absent, is cached on
    /// first use.
    /// </summary>
    private Collada_Scene LookupSceneInLibrary(string rootDir, Grendgine_Collada dae, string url)
    {
        string normalUrl = url.Substring(1);

        Collada_Scene scene;
        if (!_libraryScenes.TryGetValue(normalUrl, out scene))
        {
            scene = ParseScene(rootDir, dae, normalUrl);
            _libraryScenes.Add(normalUrl, scene);
        }

        return scene;
    }

    /// <summary>
    /// Returns null when the file has no visual scenes or none with this id; otherwise the first
    /// visual scene whose ID matches is converted.
    /// </summary>
    private Collada_Scene ParseScene(string rootDir, Grendgine_Collada dae, string id)
    {
        // Find scene by search since it's usually safer than instantiating it directly from the 'library_visual_scene' list
        if (dae.Library_Visual_Scene == null || dae.Library_Visual_Scene.Visual_Scene == null || dae.Library_Visual_Scene.Visual_Scene.Length == 0)
            return null;

        Grendgine_Collada_Visual_Scene scene = null;
        for (int i = 0; i < dae.Library_Visual_Scene.Visual_Scene.Length; i++)
        {
            Grendgine_Collada_Visual_Scene search = dae.Library_Visual_Scene.Visual_Scene[i];

            if (search.ID == id)
            {
                scene = search;
                break;
            }
        }

        if (scene == null)
            return null;

        Collada_Scene retScene = new Collada_Scene();
        // An empty name attribute falls back to the id.
        retScene.Name = string.IsNullOrEmpty(scene.Name) ? scene.ID : scene.Name;

        if (scene.Node != null)
        {
            retScene.Nodes = new Collada_Node[scene.Node.Length];

            // read dummy bones out for meshes without them
            List<Collada_Node> dummyBones = new List<Collada_Node>();
            for (int i = 0; i < scene.Node.Length; i++)
            {
                Grendgine_Collada_Node inNode = scene.Node[i];

                Collada_Node[] retDummies;
                // Top-level nodes are read against an identity parent pose, so their poses stay as
                // written in the file and form the base for their descendants' absolute poses.
                retScene.Nodes[i] = this.ReadNode(Vector3.zero, Quaternion.identity, Vector3.one, inNode, rootDir, dae, out retDummies);

                if (retDummies != null && retDummies.Length > 0)
                    dummyBones.AddRange(retDummies);
            }

            // Generated joints go after the file's own nodes. Example: two top-level nodes whose
            // trees hold three static meshes give five entries in Nodes.
            if (dummyBones.Count > 0)
            {
                List<Collada_Node> expandedNodes = new List<Collada_Node>(retScene.Nodes);
                expandedNodes.AddRange(dummyBones);
                retScene.Nodes = expandedNodes.ToArray();
            }
        }

        return retScene;
    }

    /// <summary>
    /// Builds one node and, recursively, its children, combining each transform with the parent's
    /// absolute position, rotation and scale. Dummy joint nodes created for static geometry
    /// anywhere in the subtree come back through dummyBoneNodes, which is an array (possibly empty)
    /// after a normal return.
    /// </summary>
    private Collada_Node ReadNode(Vector3 parentAbsPos, Quaternion parentAbsRot, Vector3 parentAbsScale, Grendgine_Collada_Node node, string rootDir, Grendgine_Collada dae, out Collada_Node[] dummyBoneNodes)
    {
        Collada_Node retNode = new Collada_Node();
        // Joints are named by sID and other nodes by name; CreateMeshGOForNode keys bone indices
        // on these names.
        retNode.Name = node.Type == Grendgine_Collada_Node_Type.JOINT ? node.sID : node.Name;
        // The cast maps by numeric value, so Collada_Node.NodeType must have the same member
        // values as Grendgine_Collada_Node_Type.
        retNode.MyType = (Collada_Node.NodeType)node.Type;

        // A lookat transform stops the whole load with an exception.
        if (node.Lookat != null)
            throw new NotImplementedException();

        // Only the first matrix element is used; any further ones are ignored.
        if (node.Matrix != null)
        {
            if (node.Rotate != null || node.Scale != null || node.Translate != null)
                Debug.LogWarning(string.Format("Collada: Both Matrix and Transform components found on node {0}! Data will be overwritten.", node.ID));

            float[] rawVals = node.Matrix[0].Value();

            Matrix4x4 matrix = new Matrix4x4();
            // The 16 values are read row by row, as COLLADA stores them, so values 3, 7 and 11
            // land in the last column, where a column-vector transform keeps its translation.
            for (int i = 0; i < 4; i++)
                matrix.SetRow(i, new Vector4(rawVals[i * 4], rawVals[i * 4 + 1], rawVals[i * 4 + 2], rawVals[i * 4 + 3]));

            retNode.Position = matrix.GetLocalPosition();
            retNode.Rotation = matrix.GetLocalRotation();
            retNode.Scale = matrix.GetLocalScale();
        }
        else
        {
            retNode.Position = Vector3.zero;
            retNode.Rotation = Quaternion.identity;
            retNode.Scale = Vector3.one;
        }

        // Rotations are applied after the matrix in document order, each post-multiplied, so a
        // later rotation acts in the frame left by the earlier ones.
        if (node.Rotate != null)
            for (int i = 0; i < node.Rotate.Length; i++)
            {
                float[] rawVals = node.Rotate[i].Value();
                // Rotate values are an axis x, y, z and an angle in degrees.
                retNode.Rotation *= Quaternion.AngleAxis(rawVals[3], new Vector3(rawVals[0], rawVals[1], rawVals[2]));
            }

        // Scales multiply component-wise onto the accumulated scale; (2,2,2) followed by (1,3,1)
        // gives (2,6,2).
        if (node.Scale != null)
            for (int i = 0; i < node.Scale.Length; i++)
            {
                float[] rawVals = node.Scale[i].Value();
                retNode.Scale = new Vector3(retNode.Scale.x * rawVals[0], retNode.Scale.y * rawVals[1], retNode.Scale.z * rawVals[2]);
            }

        if (node.Skew != null)
            throw new NotImplementedException();

        // Translations are summed into the position as written, without being rotated or scaled by
        // the rotate and scale elements read above.
        if (node.Translate != null)
            for (int i = 0; i < node.Translate.Length; i++)
            {
                float[] rawVals = node.Translate[i].Value();
                retNode.Position += new Vector3(rawVals[0], rawVals[1], rawVals[2]);
            }

        // Make relative to parent, since parent is being transformed in its real location
        retNode.Position = parentAbsPos + parentAbsRot * Vector3.Scale(parentAbsScale, retNode.Position);
        // Example of the absolute position computed just before: parent at (1,0,0) with no
        // rotation and scale (2,2,2), local position (0,1,0) gives (1,2,0); local scale (1,1,1)
        // becomes (2,2,2). Rotation is parent times local.
        retNode.Rotation = parentAbsRot * retNode.Rotation;
        retNode.Scale = new Vector3(retNode.Scale.x * parentAbsScale.x, retNode.Scale.y * parentAbsScale.y, retNode.Scale.z * parentAbsScale.z);

        // Collects the generated joints of this node and of all its descendants for the caller.
        List<Collada_Node> dummyBones = new List<Collada_Node>();

        // Only plain nodes get controllers; joint nodes carry none even if they reference
        // geometry.
        if (node.Type == Grendgine_Collada_Node_Type.NODE)
        {
            // A node with instance controllers takes them from the controller cache, and any
            // instance geometry on the same node is then ignored.
            if (node.Instance_Controller != null)
            {
                retNode.Controllers = new Collada_Controller[node.Instance_Controller.Length];

                for (int i = 0; i < node.Instance_Controller.Length; i++)
                {
                    Grendgine_Collada_Instance_Controller controllerCall = node.Instance_Controller[i];

                    // Every node that references this url gets the same controller object, so
                    // material bindings for one instance are applied again on the shared
                    // primitives by the next.
                    Collada_Controller retController = this.LookupControllerInLibrary(dae, controllerCall.URL);
                    retNode.Controllers[i] = retController;

                    BindMaterials(rootDir, dae, controllerCall.Bind_Material, retController);
                }
            }
            else if (node.Instance_Geometry != null)
            {
                // Static mesh - create identity dummy parent bone for bind pose
                // Has to also hang on to the mesh's position, since dummy bone will remain unmoved
                Matrix4x4 dummyBindPose = new Matrix4x4();
                // Identity TRS bind pose: the static mesh is treated as already lying in the dummy
                // bone's frame.
                dummyBindPose.SetTRS(Vector3.zero, Quaternion.identity, Vector3.one);

                // One dummy joint per node, shared by all of the node's instance geometries. It
                // takes the node's absolute pose, so vertices bound at identity follow it.
                Collada_Node dummyBone = new Collada_Node();
                dummyBones.Add(dummyBone);
                // This name, derived from the node ID, is both the bone's name and the bone name
                // given to every vertex weight below, which is how name2Indices later resolves it.
                dummyBone.Name = string.Format("Dummy_Bone_Node_{0}", node.ID);
                dummyBone.MyType = Collada_Node.NodeType.Joint; // yep
                dummyBone.Position = retNode.Position;
                dummyBone.Rotation = retNode.Rotation;
                dummyBone.Scale = retNode.Scale;

                retNode.Controllers = new Collada_Controller[node.Instance_Geometry.Length];

                for (int i = 0; i < node.Instance_Geometry.Length; i++)
                {
                    Collada_Controller retController = new Collada_Controller();
                    retNode.Controllers[i] = retController;

                    // Parsed anew for each instance, since its primitives take this node's dummy weights
                    retController.Geometry = this.ParseGeometry(dae, node.Instance_Geometry[i].URL.Substring(1));
                    retController.Position = dummyBindPose.GetLocalPosition();
                    retController.Rotation = dummyBindPose.GetLocalRotation();
                    retController.Scale = dummyBindPose.GetLocalScale();
                    retController.BindPoses = new Matrix4x4[] { dummyBindPose };

                    // Each primitive gets weights that tie all its vertices to the dummy bone
                    // before its vertex data is built.
                    for (int j = 0; j < retController.Geometry.Primitives.Length; j++)
                    {
                        Collada_Geometry_Primitive prim = retController.Geometry.Primitives[j];
                        prim.GenerateDummyBoneWeights(dummyBone.Name);
                        prim.PopulateVertexData();

                        Grendgine_Collada_Bind_Material[] newBindMaterial = new Grendgine_Collada_Bind_Material[1];
                        newBindMaterial[0] = new Grendgine_Collada_Bind_Material();

                        // Select instance_material for this primitive only
                        newBindMaterial[0].Technique_Common = new Grendgine_Collada_Technique_Common_Bind_Material();
                        // Only the first bind_material of the instance is used; without one, an
                        // empty instance list leaves the material map empty.
                        newBindMaterial[0].Technique_Common.Instance_Material = node.Instance_Geometry[i].Bind_Material != null ? node.Instance_Geometry[i].Bind_Material[0].Technique_Common.Instance_Material : new Grendgine_Collada_Instance_Material_Geometry[0];

                        // BindMaterials applies the map to all primitives of this controller, so
                        // each pass of this loop binds the same materials to all of them again.
                        BindMaterials(rootDir, dae, newBindMaterial, retController);
                    }
                }
            }
        }

        // Children receive this node's absolute pose, and any dummy joints they produced are
        // merged into this node's list.
        if (node.node != null)
        {
            List<Collada_Node> nodeKids = new List<Collada_Node>();
            for (int i = 0; i < node.node.Length; i++)
            {
                Collada_Node[] dummyNodes;
                Collada_Node retKid = this.ReadNode(retNode.Position, retNode.Rotation, retNode.Scale, node.node[i], rootDir, dae, out dummyNodes);
                nodeKids.Add(retKid);
                dummyBones.AddRange(dummyNodes);
            }

            retNode.Children = nodeKids.ToArray();
        }

        dummyBoneNodes = dummyBones.ToArray();
        return retNode;
    }

    /// <summary>
    /// Builds a symbol-to-material map from the first bind_material's instance_material entries and
    /// hands it to every primitive of the controller. A later entry with the same symbol replaces
    /// an earlier one, and a target not found in the library maps its symbol to null.
    /// </summary>
    private void BindMaterials(string rootDir, Grendgine_Collada dae, Grendgine_Collada_Bind_Material[] bindMaterials, Collada_Controller retController)
    {
        Dictionary<string, Collada_Material> materialBindings = new Dictionary<string, Collada_Material>();

        if (bindMaterials != null && bindMaterials.Length > 0)
        {
            // We're actually only supporting one ..for now
            Grendgine_Collada_Bind_Material bindMaterial = bindMaterials[0];

            for (int i = 0; i < bindMaterial.Technique_Common.Instance_Material.Length; i++)
            {
                Grendgine_Collada_Instance_Material_Geometry matInstance = bindMaterial.Technique_Common.Instance_Material[i];

                Collada_Material retMaterial = this.LookupMaterialInLibrary(rootDir, dae, matInstance.Target);
                materialBindings[matInstance.Symbol] = retMaterial;
            }
        }

        for (int i = 0; i < retController.Geometry.Primitives.Length; i++)
        {
            Collada_Geometry_Primitive prim = retController.Geometry.Primitives[i];

            prim.BindMaterials(materialBindings);
        }
    }

    private Collada_Controller LookupControllerInLibrary(Grendgine_Collada dae, string url)
    {
        // Same caching as the other lookups; if ParseController throws, nothing is cached for this
        // id.
        string normalUrl = url.Substring(1);

        Collada_Controller controller = null;
        if (!_libraryControllers.TryGetValue(normalUrl, out controller))
        {
            controller = ParseController(dae, normalUrl);
            _libraryControllers.Add(normalUrl, controller);
        }

        return controller;
    }

    /// <summary>
    /// Converts a skin controller: source geometry from the geometry cache, bind shape matrix,
    /// joint names, weights and inverse bind matrices, then gives each primitive its bone weights.
    /// A morph controller, or one with neither skin nor morph, throws.
    /// </summary>
    private Collada_Controller ParseController(Grendgine_Collada dae, string id)
    {
        if (dae.Library_Controllers == null || dae.Library_Controllers.Controller == null || dae.Library_Controllers.Controller.Length == 0)
            return null;

        Grendgine_Collada_Controller ctrl = null;
        for (int i = 0; i < dae.Library_Controllers.Controller.Length; i++)
        {
            Grendgine_Collada_Controller search = dae.Library_Controllers.Controller[i];

            if (search.ID == id)
            {
                ctrl = search;
                break;
            }
        }

        if (ctrl == null)
            return null;

        Collada_Controller retController = new Collada_Controller();

        if (ctrl.Skin != null)
        {
            // The geometry is shared through the cache, so every controller that skins the same
            // geometry initializes weights on the same primitive objects.
            retController.Geometry = this.LookupGeometryInLibrary(dae, ctrl.Skin.SourceGeometry);

            // The bind shape matrix is parsed from its text form and split into the controller's
            // position, rotation and scale.
            Matrix4x4 bindShapeMatrix = Matrix4x4Extensions.FromString(ctrl.Skin.Bind_Shape_Matrix.Value_As_String);
            retController.Position = bindShapeMatrix.GetLocalPosition();
            retController.Rotation = bindShapeMatrix.GetLocalRotation();
            retController.Scale = bindShapeMatrix.GetLocalScale();

            // Read node names from joint source and IISM's from inverses source
            Grendgine_Collada_Input_Shared bwJointInput = ctrl.Skin.Vertex_Weights.Input.Single(i => i.Semantic == Grendgine_Collada_Input_Semantic.JOINT);
            // Single throws unless vertex_weights has exactly one JOINT input. Its source id
            // without the '#' must name exactly one skin source.
            string jointsID = bwJointInput.source.Substring(1);
            Grendgine_Collada_Source jointsSource = ctrl.Skin.Source.Single(s => s.ID == jointsID);

            string[] boneNames;
            // Joint names are passed to the primitives in this order, so a joint index in the
            // weight data is a position in boneNames.
            if (!ReadSourceViaAccessorsString(jointsSource, out boneNames))
                throw new InvalidDataException();           

            // The WEIGHT input is found the same way; its offset tells where the weight index sits
            // within each influence's index group.
            Grendgine_Collada_Input_Shared bwWeightInput = ctrl.Skin.Vertex_Weights.Input.Single(i => i.Semantic == Grendgine_Collada_Input_Semantic.WEIGHT);
            string weightsID = bwWeightInput.source.Substring(1);
            Grendgine_Collada_Source weightsSource = ctrl.Skin.Source.Single(s => s.ID == weightsID);

            float[] weights;
            if (!ReadSourceViaAccessorsFloat(weightsSource, out weights))
                throw new InvalidDataException();

            // Inverse bind matrices come from the joints element, not from vertex_weights.
            string bindPosesID = ctrl.Skin.Joints.Input.Single(i => i.Semantic == Grendgine_Collada_Input_Semantic.INV_BIND_MATRIX).source.Substring(1);
            Grendgine_Collada_Source bindPosesSource = ctrl.Skin.Source.Single(s => s.ID == bindPosesID);

            Matrix4x4[] bindPoses;
            if (!ReadSourceViaAccessorsMatrix4x4(bindPosesSource, out bindPoses))
                throw new InvalidDataException();

            retController.BindPoses = bindPoses;

            // vcount gives the number of influences per vertex, and v gives one index per
            // vertex_weights input for each influence, placed by the inputs' offsets. Example:
            // vcount [2,1], joint offset 0, weight offset 1 and v [0,0,1,1,0,2] give vertex 0
            // joint 0 with weight 0 and joint 1 with weight 1, and vertex 1 joint 0 with weight 2.
            int[] vertexWeightsCounts = ctrl.Skin.Vertex_Weights.VCount.Value();
            int[] sparseWeightsIndices = ctrl.Skin.Vertex_Weights.V.Value();

            for (int i = 0; i < retController.Geometry.Primitives.Length; i++)
            {
                Collada_Geometry_Primitive prim = retController.Geometry.Primitives[i];
                // Weights are set up before vertex data is populated, the same order used for
                // static geometry in ReadNode.
                prim.InitBoneWeights(vertexWeightsCounts, sparseWeightsIndices, boneNames, bwJointInput.Offset, weights, bwWeightInput.Offset);
                prim.PopulateVertexData();
            }
        }
        else if (ctrl.Morph != null)
            throw new NotImplementedException();
        else
           throw new InvalidDataException();

        return retController;
    }

    private Collada_Geometry LookupGeometryInLibrary(Grendgine_Collada dae, string url)
    {
        string normalUrl = url.Substring(1);

        Collada_Geometry geo = null;
        if (!_libraryGeometries.TryGetValue(normalUrl, out geo))
        {
            geo = ParseGeometry(dae, normalUrl);
            _libraryGeometries.Add(normalUrl, geo);
        }

        return geo;
    }

    /// <summary>
    /// Converts a mesh geometry into one primitive per polylist or triangles element. Lines are
    /// only warned about; any line strip, polygons, triangle fan or strip element, convex mesh,
    /// spline or B-rep throws. A geometry with none of mesh, convex mesh, spline or B-rep returns
    /// with Primitives unset.
    /// </summary>
    private Collada_Geometry ParseGeometry(Grendgine_Collada dae, string id)
    {
        if (dae.Library_Geometries == null || dae.Library_Geometries.Geometry == null || dae.Library_Geometries.Geometry.Length == 0)
            return null;

        Grendgine_Collada_Geometry geo = null;
        for (int i = 0; i < dae.Library_Geometries.Geometry.Length; i++)
        {
            Grendgine_Collada_Geometry search = dae.Library_Geometries.Geometry[i];

            if (search.ID == id)
            {
                geo = search;
                break;
            }
        }

        if (geo == null)
            return null;

        Collada_Geometry retGeo = new Collada_Geometry();
        retGeo.Name = string.IsNullOrEmpty(geo.Name) ? geo.ID : geo.Name;

        if (geo.Convex_Mesh != null)
            throw new NotImplementedException();
        else if (geo.Mesh != null)
        {
            // Primitives are grouped by kind: all polylists first, then all triangles.
            List<Collada_Geometry_Primitive> prims = new List<Collada_Geometry_Primitive>();

            /// Lines ///
            if (geo.Mesh.Lines != null)
                Debug.LogWarning(string.Format("Collada: Geometry {0} contains Lines primitive", geo.ID));

            /// Line Strips ///
            if (geo.Mesh.Linestrips != null)
                for (int i = 0; i < geo.Mesh.Linestrips.Length; i++)
                {
                    Grendgine_Collada_Linestrips strip = geo.Mesh.Linestrips[i];
                    throw new NotImplementedException();
                }

            /// Polygons ///
            if (geo.Mesh.Polygons != null)
                for (int i = 0; i < geo.Mesh.Polygons.Length; i++)
                {
                    Grendgine_Collada_Polygons poly = geo.Mesh.Polygons[i];
                    throw new NotImplementedException();
                }

            /// Polylists ///
            if (geo.Mesh.Polylist != null)
                for (int i = 0; i < geo.Mesh.Polylist.Length; i++)
                {
                    Grendgine_Collada_Polylist list = geo.Mesh.Polylist[i];

                    // The VERTEX input is required. Normal and texcoord inputs are optional, but
                    // SingleOrDefault throws if either appears more than once.
                    Grendgine_Collada_Input_Shared vertexInput = list.Input.Single(input => input.Semantic == Grendgine_Collada_Input_Semantic.VERTEX);
                    Grendgine_Collada_Input_Shared normalInput = list.Input.SingleOrDefault(input => input.Semantic == Grendgine_Collada_Input_Semantic.NORMAL);
                    Grendgine_Collada_Input_Shared uvInput = list.Input.SingleOrDefault(input => input.Semantic == Grendgine_Collada_Input_Semantic.TEXCOORD);

                    int vertCount;
                    Vector3[] vertBufferPos;
                    int vertBufferNormalOffset;
                    Vector3[] vertBufferNormal;
                    int vertBufferUVOffset;
                    Vector2[] vertBufferUV;

                    ReadSources(geo, vertexInput, normalInput, uvInput,
                        out vertCount, out vertBufferPos, 
                        out vertBufferNormalOffset, out vertBufferNormal, 
                        out vertBufferUVOffset, out vertBufferUV);

                    // Input.Length is the number of indices per vertex in p, and each input's
                    // offset picks one of them. Example: VERTEX at 0, NORMAL at 1, TEXCOORD at 2
                    // gives three indices per vertex, so p starting 4,4,7 means position 4, normal
                    // 4, uv 7.
                    Collada_Geometry_Primitive_Polylist primPolylist = new Collada_Geometry_Primitive_Polylist(vertCount,
                        list.VCount.Value(), list.P.Value(), list.Input.Length, vertexInput.Offset, 
                        vertBufferPos, vertBufferNormalOffset, vertBufferNormal, vertBufferUVOffset, vertBufferUV,
                        list.Material);

                    prims.Add(primPolylist);
                }

            /// Triangles ///
            if (geo.Mesh.Triangles != null)
                for (int i = 0; i < geo.Mesh.Triangles.Length; i++)
                {
                    Grendgine_Collada_Triangles triangle = geo.Mesh.Triangles[i];

                    Grendgine_Collada_Input_Shared vertexInput = triangle.Input.Single(input => input.Semantic == Grendgine_Collada_Input_Semantic.VERTEX);
                    Grendgine_Collada_Input_Shared normalInput = triangle.Input.SingleOrDefault(input => input.Semantic == Grendgine_Collada_Input_Semantic.NORMAL);
                    // Unlike the polylist path, triangles take the first texcoord input, so extra
                    // UV sets are ignored rather than rejected.
                    Grendgine_Collada_Input_Shared uvInput = triangle.Input.FirstOrDefault(input => input.Semantic == Grendgine_Collada_Input_Semantic.TEXCOORD);

                    int vertCount;
                    Vector3[] vertBufferPos;
                    int vertBufferNormalOffset;
                    Vector3[] vertBufferNormal;
                    int vertBufferUVOffset;
                    Vector2[] vertBufferUV;

                    ReadSources(geo, vertexInput, normalInput, uvInput,
                        out vertCount, out vertBufferPos,
                        out vertBufferNormalOffset, out vertBufferNormal,
                        out vertBufferUVOffset, out vertBufferUV);

                    Collada_Geometry_Primitive_Triangles primTriangles = new Collada_Geometry_Primitive_Triangles(vertCount,
                        triangle.P.Value(), 
                        triangle.Input.Length, vertexInput.Offset, vertBufferPos, vertBufferNormalOffset, vertBufferNormal, vertBufferUVOffset, vertBufferUV,
                        triangle.Material);

                    prims.Add(primTriangles);
                }

            /// Triangle Fans ///
            if (geo.Mesh.Trifans != null)
                for (int i = 0; i < geo.Mesh.Trifans.Length; i++)
                {
                    Grendgine_Collada_Trifans fan = geo.Mesh.Trifans[i];
                    throw new NotImplementedException();
                }

            /// Triangle Strips ///
            if (geo.Mesh.Tristrips != null)
                for (int i = 0; i < geo.Mesh.Tristrips.Length; i++)
                {
                    Grendgine_Collada_Tristrips strip = geo.Mesh.Tristrips[i];
                    throw new NotImplementedException();
                }

            retGeo.Primitives = prims.ToArray();
        }
        else if (geo.Spline != null)
            throw new NotImplementedException();
        else if (geo.B_Rep != null)
            throw new NotImplementedException();

        return retGeo;
    }

    /// <summary>
    /// Resolves the position, normal and UV arrays for one primitive, plus each one's offset within
    /// the index groups; a missing normal or UV source gives a null array and offset -1. Throws
    /// InvalidDataException when the VERTEX input does not point at the mesh's vertices element or
    /// when a source fails to parse.
    /// </summary>
    private void ReadSources(Grendgine_Collada_Geometry geometry, Grendgine_Collada_Input_Shared vertexInput, Grendgine_Collada_Input_Shared normalInput, Grendgine_Collada_Input_Shared uvInput,
                out int vertCount, out Vector3[] outPositions, out int outNormalOffset, out Vector3[] outNormals, out int outUVOffset, out Vector2[] outUVs)
    {
        // IDs should match
        if (geometry.Mesh.Vertices.ID != vertexInput.source.Substring(1))
        {
            Debug.LogError(string.Format("Collada: Vertices {0} does not match vertex input ID {1}", geometry.Mesh.Vertices.ID, vertexInput.source));
            throw new InvalidDataException();
        }

        // Retrieve positions from vertex source
        Grendgine_Collada_Input_Unshared positionInput = geometry.Mesh.Vertices.Input.Single(input => input.Semantic == Grendgine_Collada_Input_Semantic.POSITION);
        // The POSITION input of the vertices element names the position source; Single throws if
        // none or several match.
        Grendgine_Collada_Source positionSource = geometry.Mesh.Source.Single(src => src.ID == positionInput.source.Substring(1));

        Vector3[] positions;
        if (!ReadSourceViaAccessorsVector3(positionSource, out positions))
        {
            Debug.LogError(string.Format("Collada: Source {0} had an error parsing positions", positionSource.ID));
            throw new InvalidDataException();
        }

        // Retrieve normals from source directly (if attached to primitive) or vertex source (if attached to mesh vertices)
        Vector3[] normals = null;
        Grendgine_Collada_Source normalSource = null;
        int normalOffset = -1;
        // A NORMAL input on the primitive wins. Otherwise a NORMAL input on the vertices element
        // is used with the VERTEX offset, because such normals share the position's index.
        if (normalInput != null)
        {
            normalSource = geometry.Mesh.Source.Single(src => src.ID == normalInput.source.Substring(1));
            normalOffset = normalInput.Offset;
        }
        else
        {
            Grendgine_Collada_Input_Unshared altNormalInput = geometry.Mesh.Vertices.Input.SingleOrDefault(input => input.Semantic == Grendgine_Collada_Input_Semantic.NORMAL);
            if (altNormalInput != null)
            {
                normalSource = geometry.Mesh.Source.Single(src => src.ID == altNormalInput.source.Substring(1));
                normalOffset = vertexInput.Offset;
            }
        }

        if (normalSource != null)
        {
            if (!ReadSourceViaAccessorsVector3(normalSource, out normals))
            {
                Debug.LogError(string.Format("Collada: Source {0} had an error parsing normals", normalSource.ID));
                throw new InvalidDataException();
            }
        }
        
        // Retrieve UVs from source directly (primitive) or vertex source (mesh vertices)
        Vector2[] uvs = null;
        Grendgine_Collada_Source uvSource = null;
        int uvOffset = -1;
        // UVs follow the same precedence and offset rule as normals.
        if (uvInput != null)
        {
            uvSource = geometry.Mesh.Source.Single(src => src.ID == uvInput.source.Substring(1));
            uvOffset = uvInput.Offset;
        }
        else
        {
            Grendgine_Collada_Input_Unshared altUvInput = geometry.Mesh.Vertices.Input.SingleOrDefault(input => input.Semantic == Grendgine_Collada_Input_Semantic.TEXCOORD);
            if (altUvInput != null)
            {
                uvSource = geometry.Mesh.Source.Single(src => src.ID == altUvInput.source.Substring(1));
                uvOffset = vertexInput.Offset;
            }
        }

        if (uvSource != null)
        {
            if (!ReadSourceViaAccessorsVector2(uvSource, out uvs))
            {
                Debug.LogError(string.Format("Collada: Source {0} had an error parsing textcoords", uvSource.ID));
                throw new InvalidDataException();
            }
        }

        // The vertex count is the position accessor's count, not the length of any index list.
        vertCount = (int)positionSource.Technique_Common.Accessor.Count;

        outPositions = positions;
        outNormalOffset = normalOffset;
        outNormals = normals;
        outUVOffset = uvOffset;
        outUVs = uvs;
    }

    /// <summary>
    /// Unpacks an accessor into Vector3s: count elements, each starting stride floats after the
    /// previous one, built from the first three floats of each. Returns false when the float array
    /// length differs from count times stride; count 4 with stride 3 needs exactly 12 floats.
    /// </summary>
    private bool ReadSourceViaAccessorsVector3(Grendgine_Collada_Source source, out Vector3[] output)
    {
        uint count = source.Technique_Common.Accessor.Count;
        uint stride = source.Technique_Common.Accessor.Stride;
        int paramCount = source.Technique_Common.Accessor.Param.Length;
        float[] rawData = source.Float_Array.Value();

        if (rawData.Length != count * stride)
        {
            Debug.LogError(string.Format("Collada: Vector3 Source {0} data length does not match Count/Stride!", source.ID));
            output = null;
            return false;
        }
        
        Vector3[] retData = new Vector3[count];

        for (int i = 0; i < count; i++)
        {
            float x = rawData[i * stride + 0];
            float y = rawData[i * stride + 1];
            float z = rawData[i * stride + 2];

            // Components beyond the accessor's listed params become 0, so with two params the
            // result is (x, y, 0). All three floats are still read from the array.
            retData[i] = new Vector3(paramCount > 0 ? x : 0.0f,
                                        paramCount > 1 ? y : 0.0f,
                                            paramCount > 2 ? z : 0.0f);
        }

        output = retData;
        return true;
    }

    /// <summary>
    /// Same layout and length rule as the Vector3 reader, keeping the first two floats of each
    /// element; stride 3 UVs (s, t, p) keep s and t.
    /// </summary>
    private bool ReadSourceViaAccessorsVector2(Grendgine_Collada_Source source, out Vector2[] output)
    {
        uint count = source.Technique_Common.Accessor.Count;
        uint stride = source.Technique_Common.Accessor.Stride;
        int paramCount = source.Technique_Common.Accessor.Param.Length;
        float[] rawData = source.Float_Array.Value();

        if (rawData.Length != count * stride)
        {
            Debug.LogError(string.Format("Collada: Vector2 Source {0} data length does not match Count/Stride!", source.ID));
            output = null;
            return false;
        }

        Vector2[] retData = new Vector2[count];

        for (int i = 0; i < count; i++)
        {
            float x = rawData[i * stride + 0];
            float y = rawData[i * stride + 1];

            retData[i] = new Vector2(  paramCount > 0 ? x : 0.0f,
                                        paramCount > 1 ? y : 0.0f);
        }

        output = retData;
        return true;
    }

    /// <summary>
    /// Keeps the first name of each element; with stride 1 the result equals the raw array.
    /// </summary>
    private bool ReadSourceViaAccessorsString(Grendgine_Collada_Source source, out string[] output)
    {
        uint count = source.Technique_Common.Accessor.Count;
        uint stride = source.Technique_Common.Accessor.Stride;
        int paramCount = source.Technique_Common.Accessor.Param.Length;
        string[] rawData = source.Name_Array.Value();

        if (rawData.Length != count * stride)
        {
            Debug.LogError(string.Format("Collada: String Source {0} data length does not match Count/Stride!", source.ID));
            output = null;
            return false;
        }

        string[] retData = new string[count];

        for (int i = 0; i < count; i++)
        {
            string strVal = rawData[i * stride + 0];
            retData[i] = strVal;
        }

        output = retData;
        return true;
    }

    /// <summary>
    /// Keeps the first float of each element under the same count-times-stride length rule.
    /// </summary>
    private bool ReadSourceViaAccessorsFloat(Grendgine_Collada_Source source, out float[] output)
    {
        uint count = source.Technique_Common.Accessor.Count;
        uint stride = source.Technique_Common.Accessor.Stride;
        int paramCount = source.Technique_Common.Accessor.Param.Length;
        float[] rawData = source.Float_Array.Value();

        if (rawData.Length != count * stride)
        {
            Debug.LogError(string.Format("Collada: Float Source {0} data length does not match Count/Stride!", source.ID));
            output = null;
            return false;
        }

        float[] retData = new float[count];

        for (int i = 0; i < count; i++)
        {
            float floatVal = rawData[i * stride + 0];
            retData[i] = floatVal;
        }

        output = retData;
        return true;
    }

    /// <summary>
    /// The length check uses the accessor's stride, but elements are read 16 floats apart, so the
    /// layout assumes stride 16.
    /// </summary>
    private bool ReadSourceViaAccessorsMatrix4x4(Grendgine_Collada_Source source, out Matrix4x4[] output)
    {
        uint count = source.Technique_Common.Accessor.Count;
        uint stride = source.Technique_Common.Accessor.Stride;
        int paramCount = source.Technique_Common.Accessor.Param.Length;
        float[] rawData = source.Float_Array.Value();

        if (rawData.Length != count * stride)
        {
            Debug.LogError(string.Format("Collada: Matrix4x4 Source {0} data length does not match Count/Stride!", source.ID));
            output = null;
            return false;
        }

        Matrix4x4[] retData = new Matrix4x4[count];

        for (int i = 0; i < count; i++)
        {
            Matrix4x4 m = new Matrix4x4();
            for (int j = 0; j < 16; j++)
                m[j] = rawData[i * 16 + j];

            retData[i] = m;
        }

        output = retData;
        return true;
    }

    private Collada_Material LookupMaterialInLibrary(string rootDir, Grendgine_Collada dae, string url)
    {
        string normalUrl = url.Substring(1);

        Collada_Material material;
        if (!_libraryMaterials.TryGetValue(normalUrl, out material))
        {
            material = ParseMaterial(rootDir, dae, normalUrl);
            _libraryMaterials.Add(normalUrl, material);
        }

        return material;
    }

    /// <summary>
    /// Finds the material by id and resolves its instance_effect through the effect cache; returns
    /// null if the library or the id is absent.
    /// </summary>
    private Collada_Material ParseMaterial(string rootDir, Grendgine_Collada dae, string id)
    {
        if (dae.Library_Materials == null || dae.Library_Materials.Material == null || dae.Library_Materials.Material.Length == 0)
            return null;

        Grendgine_Collada_Material mat = null;
        for (int i = 0; i < dae.Library_Materials.Material.Length; i++)
        {
            Grendgine_Collada_Material search = dae.Library_Materials.Material[i];

            if (search.ID == id)
            {
                mat = search;
                break;
            }
        }

        if (mat == null)
            return null;

        return new Collada_Material()
        {
            Name = string.IsNullOrEmpty(mat.Name) ? mat.ID : mat.Name,
            Effect = LookupEffectInLibrary(rootDir, dae, mat.Instance_Effect.URL)
        };
    }

    private Collada_Effect LookupEffectInLibrary(string rootDir, Grendgine_Collada dae, string url)
    {
        string normalUrl = url.Substring(1);

        Collada_Effect effect = null;
        if (!_libraryEffects.TryGetValue(normalUrl, out effect))
        {
            effect = ParseEffect(rootDir, dae, normalUrl);
            _libraryEffects.Add(normalUrl, effect);
        }

        return effect;
    }

    /// <summary>
    /// Reads texture references from the first profile_COMMON only, preferring Blinn, then Phong,
    /// then Lambert, which supplies only a diffuse texture. Colors and other parameters are not
    /// read, so an effect without textures comes back with just a name.
    /// </summary>
    private Collada_Effect ParseEffect(string rootDir, Grendgine_Collada dae, string id)
    {
        if (dae.Library_Effects == null || dae.Library_Effects.Effect == null || dae.Library_Effects.Effect.Length == 0)
            return null;

        Grendgine_Collada_Effect effect = null;
        for (int i = 0; i < dae.Library_Effects.Effect.Length; i++)
        {
            Grendgine_Collada_Effect search = dae.Library_Effects.Effect[i];

            if (search.ID == id)
            {
                effect = search;
                break;
            }
        }

        if (effect == null)
            return null;

        Collada_Effect retEffect = new Collada_Effect();
        retEffect.Name = string.IsNullOrEmpty(effect.Name) ? effect.ID : effect.Name;
        
        if (effect.Profile_COMMON != null && effect.Profile_COMMON.Length > 0)
        {
            // ImgFilePath = effect->swatch->surface->init_from.uri
            //     Diffuse = effect->profile_COMMON->technique->{blinn, phong}->texture->texture
            // Specular = effect->profile_COMMON->technique->{blinn, phong}->specular->texture->texture

            string diffuseTextureName = null;
            string specularTextureName = null;

            if (effect.Profile_COMMON[0].Technique.Blinn != null)
            {
                if (effect.Profile_COMMON[0].Technique.Blinn.Diffuse != null && effect.Profile_COMMON[0].Technique.Blinn.Diffuse.Texture != null)
                    diffuseTextureName = effect.Profile_COMMON[0].Technique.Blinn.Diffuse.Texture.Texture;

                if (effect.Profile_COMMON[0].Technique.Blinn.Specular != null && effect.Profile_COMMON[0].Technique.Blinn.Specular.Texture != null)
                    specularTextureName = effect.Profile_COMMON[0].Technique.Blinn.Specular.Texture.Texture;
            }
            else if (effect.Profile_COMMON[0].Technique.Phong != null)
            {
                if (effect.Profile_COMMON[0].Technique.Phong.Diffuse != null && effect.Profile_COMMON[0].Technique.Phong.Diffuse.Texture != null)
                    diffuseTextureName = effect.Profile_COMMON[0].Technique.Phong.Diffuse.Texture.Texture;

                if (effect.Profile_COMMON[0].Technique.Phong.Specular != null && effect.Profile_COMMON[0].Technique.Phong.Specular.Texture != null)
                    specularTextureName = effect.Profile_COMMON[0].Technique.Phong.Specular.Texture.Texture;
            }
            else if (effect.Profile_COMMON[0].Technique.Lambert != null)
            {
                Debug.LogWarning(string.Format("Collada: Lambert technique used in Effect {0} - ensure proper parsing!", effect.ID));
                if (effect.Profile_COMMON[0].Technique.Lambert.Diffuse != null && effect.Profile_COMMON[0].Technique.Lambert.Diffuse.Texture != null)
                    diffuseTextureName = effect.Profile_COMMON[0].Technique.Lambert.Diffuse.Texture.Texture;
            }

            // Each texture name is resolved to an image through ReadSurfaceImage, which yields
            // null when the chain cannot be followed.
            if (diffuseTextureName != null)
                retEffect.Diffuse = ReadSurfaceImage(rootDir, dae, effect, diffuseTextureName);

            if (specularTextureName != null)
                retEffect.Specular = ReadSurfaceImage(rootDir, dae, effect, specularTextureName);
        }

        return retEffect;
    }

    /// <summary>
    /// The texture name is first matched against newparam sIDs, leading to a sampler; if none
    /// matches, it is taken as an image id. Example: 'wood-sampler' with a matching newparam goes
    /// through the sampler, while 'wood-img' with none is looked up as image 'wood-img'.
    /// </summary>
    private Collada_Image ReadSurfaceImage(string rootDir, Grendgine_Collada dae, Grendgine_Collada_Effect effect, string textureName)
    {
        // Find texture name as new_param in effect
        if (effect.Profile_COMMON[0].New_Param != null)
        {
            for (int i = 0; i < effect.Profile_COMMON[0].New_Param.Length; i++)
            {
                Grendgine_Collada_New_Param search = effect.Profile_COMMON[0].New_Param[i];

                if (search.sID == textureName)
                {
                    // Found param with the same name as referenced texture, and it's in sampler format
                    return ReadSurfaceImageFromSampler(rootDir, dae, effect, search);
                }
            }
        }

        // The '#' is added because the lookup strips the first character.
        return LookupImageInLibrary(rootDir, dae, "#" + textureName);
    }

    /// <summary>
    /// Follows the chain from the sampler2D element, through its source text, to the surface
    /// newparam, then through init_from text to the image id. Each missing or unsupported link logs
    /// and yields null.
    /// </summary>
    private Collada_Image ReadSurfaceImageFromSampler(string rootDir, Grendgine_Collada dae, Grendgine_Collada_Effect effect, Grendgine_Collada_New_Param samplerParam)
    {
        // Data holds the newparam's child elements; the first one is taken as the sampler.
        if (samplerParam.Data.Length == 0)
        {
            Debug.LogError(string.Format("Collada: Missing sampler data in New_Param {0}!", samplerParam.sID));
            return null;
        }

        XmlElement sampler = samplerParam.Data[0];

        if (sampler.Name != "sampler2D")
        {
            Debug.LogWarning(string.Format("Collada: Unsupported sampler type in New_Param {0}!", samplerParam.sID));
            return null;
        }

        // find source tag in sampler element

        XmlElement samplerSource = sampler["source"];
        if (samplerSource == null)
        {
            Debug.LogWarning(string.Format("Collada: Unsupported sampler data in New_Param {0}!", samplerParam.sID));
            return null;
        }

        // find source tag in list of surface names

        Grendgine_Collada_New_Param surfaceParam = null;

        // New_Param is non-null here, because this method is reached only from ReadSurfaceImage
        // after it found the sampler in that list.
        for (int i = 0; i < effect.Profile_COMMON[0].New_Param.Length; i++)
        {
            Grendgine_Collada_New_Param search = effect.Profile_COMMON[0].New_Param[i];

            if (search.sID == samplerSource.InnerText)
            {
                surfaceParam = search;
                break;
            }
        }

        if (surfaceParam == null)
        {
            Debug.LogError(string.Format("Collada: Unable to find surface sID {0} in New_Param {1}!", samplerSource.InnerText, samplerParam.sID));
            return null;
        }

        // Using the same net we used for the sampler tag:
        if (surfaceParam.Data.Length == 0)
        {
            Debug.LogError(string.Format("Collada: Missing surface data in New_Param {0}!", surfaceParam.sID));
            return null;
        }

        XmlElement surface = surfaceParam.Data[0];

        // The surface must be a surface element of type 2D. If the type attribute is absent, the
        // indexer returns null and the Value access throws.
        if (surface.Name != "surface" || surface.Attributes["type"].Value != "2D")
        {
            Debug.LogError(string.Format("Collada: Unsupported surface type in New_Param {0}!", surfaceParam.sID));
            return null;
        }

        // Get init_from and go from there

        XmlElement surfaceInitFrom = surface["init_from"];
        if (surfaceInitFrom == null)
        {
            Debug.LogError(string.Format("Collada: Unsupported surface data in New_Param {0}!", surfaceParam.sID));
            return null;
        }

        // init_from here holds an image id, not a path; the image element supplies the file
        // location.
        return LookupImageInLibrary(rootDir, dae, "#" + surfaceInitFrom.InnerText);
    }

    private Collada_Image LookupImageInLibrary(string rootDir, Grendgine_Collada dae, string url)
    {
        string normalUrl = url.Substring(1);

        Collada_Image image = null;
        if (!_libraryImages.TryGetValue(normalUrl, out image))
        {
            image = ParseImage(rootDir, dae, normalUrl);
            _libraryImages.Add(normalUrl, image);
        }

        return image;
    }

    /// <summary>
    /// Resolves the image's file path on disk. A ref attribute is preferred over the element text,
    /// and an image with neither throws; with no init_from at all, ImageFilePath stays unset.
    /// </summary>
    private Collada_Image ParseImage(string rootDir, Grendgine_Collada dae, string id)
    {
        if (dae.Library_Images == null || dae.Library_Images.Image == null || dae.Library_Images.Image.Length == 0)
            return null;

        Grendgine_Collada_Image image = null;
        for (int i = 0; i < dae.Library_Images.Image.Length; i++)
        {
            Grendgine_Collada_Image search = dae.Library_Images.Image[i];

            if (search.ID == id)
            {
                image = search;
                break;
            }
        }

        if (image == null)
            return null;

        Collada_Image retImage = new Collada_Image();
        retImage.Name = string.IsNullOrEmpty(image.Name) ? image.ID : image.Name;

        if (image.Init_From != null)
        {
            // Support alt form - somehow our make-believe only worked for Google Sketchup but not our optimized DAE from earlier
            // Unfortunately, I haven't found data anywhere that says they're equivalent!!
            if (!string.IsNullOrEmpty(image.Init_From.Ref))
            {
                Debug.LogWarning(string.Format("Collada: Image {0} using ref-- ensure correct parsing!", image.ID));
                // ref values go straight to FindActualPath, without the file-URI stripping and
                // unescaping applied to element text.
                retImage.ImageFilePath = FindActualPath(image.Init_From.Ref, rootDir);
            }
            else if (!string.IsNullOrEmpty(image.Init_From.Value))
            {
                // This is the way it should be declared according to Collada specs
                retImage.ImageFilePath = GetAbsolutePathFromURI(image.Init_From.Value, rootDir);
            }
            else
            {
                // Hmm-- maybe it's embedded?
                Debug.LogError(string.Format("Collada: Image {0} doesn't define an image, or has embedded data!", image.ID));
                throw new NotImplementedException();
            }
        }

        return retImage;
    }

    #endregion

    #region Utility functions

    private string GetAbsolutePathFromURI(string uri, string rootDir)
    {
        if (uri.StartsWith("file:///"))
            uri = uri.Substring(8, uri.Length - 8);
        else if (uri.StartsWith("file://"))
            uri = uri.Substring(7, uri.Length - 7);

        // EscapeUriString is an idiotically ill-named function but is the exact opposite of what we want
        // (it escapes URL-friendly characters instead of replacing illegal with friendly, which is it's real
        // purpose - imagine that...); UnescapeDataString, oddly enough, works just fine.
        uri = Uri.UnescapeDataString(uri);

        // Only the file and directory names of the result matter, since FindActualPath searches
        // under rootDir.
        return FindActualPath(uri, rootDir);
    }

    /// <summary>
    /// Looks for the declared file under rootDir and returns the first hit, or an empty string
    /// after logging a warning. Only the file name and single directory names from the declared
    /// path are used, never the full path itself.
    /// </summary>
    private string FindActualPath(string declaredPath, string rootDir)
    {
        string foundPath = string.Empty;
        string fileName = Path.GetFileName(declaredPath);

        // Strip directories from start of path until a correct path is found or dirs are exhausted
        List<string> guesses = new List<string>();

        // First try: the file directly inside rootDir.
        string checkPath = Path.Combine(rootDir, fileName);
        if (File.Exists(checkPath))
            foundPath = checkPath;
        else
        {
            guesses.AddRange(FindPossibleFiles(checkPath));

            List<string> strippedDirs = new List<string>();
            // Collects directory names from the innermost outward: 'C:/art/maps/wood.png' gives
            // maps, then art, and the drive root ends the loop because its file name is empty.
            for (string dirName = Path.GetDirectoryName(declaredPath); !string.IsNullOrEmpty(dirName); dirName = Path.GetDirectoryName(dirName))
            {
                string addDir = Path.GetFileName(dirName);
                if (string.IsNullOrEmpty(addDir))
                    break;

                strippedDirs.Add(addDir);
            }

            // Each name is tried as one subfolder of rootDir, innermost first:
            // rootDir/maps/wood.png, then rootDir/art/wood.png. Nested combinations such as
            // rootDir/art/maps are not tried.
            for (int i = 0; i < strippedDirs.Count; i++)
            {
                string subPath = strippedDirs[i];
                string newCheckPath = Path.Combine(rootDir, subPath);
                if (Directory.Exists(newCheckPath))
                {
                    string finalCheckpathPath = Path.Combine(newCheckPath, fileName);

                    if (File.Exists(finalCheckpathPath))
                    {
                        foundPath = finalCheckpathPath;
                        break;
                    }

                    // For an extension-less name, files in this existing folder with the same base
                    // name are kept as fallbacks.
                    guesses.AddRange(FindPossibleFiles(finalCheckpathPath));
                }
            }
        }

        // An exact match anywhere beats every fallback. Otherwise the first fallback is used,
        // which comes from rootDir itself whenever one exists there.
        if (string.IsNullOrEmpty(foundPath) && guesses.Count > 0)
            foundPath = guesses[0];

        if (string.IsNullOrEmpty(foundPath))
            Debug.LogWarning(string.Format("Collada: Cannot find actual path for declared path {0} under root dir {1}", declaredPath, rootDir));

        return foundPath;
    }

    /// <summary>
    /// Works only for a path without an extension: returns every file in its directory whose base
    /// name equals the path's file name, so 'maps/wood' matches 'maps/wood.png' and
    /// 'maps/wood.tga'. A path with an extension yields an empty array. Directory.GetFiles throws
    /// for a missing directory, so callers pass rootDir or a folder already checked to exist.
    /// </summary>
    private string[] FindPossibleFiles(string absFilePath)
    {
        List<string> files = new List<string>();

        if (!Path.HasExtension(absFilePath))
        {
            string dirName = Path.GetDirectoryName(absFilePath);
            string nameWithoutExt = Path.GetFileName(absFilePath);
            string[] allFiles = Directory.GetFiles(dirName);

            for (int i = 0; i < allFiles.Length; i++)
            {
                string match = allFiles[i];
                if (Path.GetFileNameWithoutExtension(match) == nameWithoutExt)
                    files.Add(match);
            }
        }

        return files.ToArray();
    }

    #endregion
}
