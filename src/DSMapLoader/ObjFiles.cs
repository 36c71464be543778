/*
 * Groups one object's Flver mesh with its own Tpf and its extra Tpf and Bhd lists.
 */
using System.Collections.Generic;
using DSMapLoader;

namespace DSMapLoader {
    internal class ObjFiles {
        internal Flver Mesh;
        internal List<Tpf> ExtTpfs = new List<Tpf>();

        internal Tpf Textures;
        internal List<Bhd> ExtTpfbhds = new List<Bhd>();
    }
}
