/*
 * Groups one map's Msb layout, generic Tpf, specific and extra Bhd lists, extra Tpfs, and Flver
 * piece meshes keyed by name.
 */
using System.Collections.Generic;
using DSMapLoader;

namespace DSMapLoader {
    internal class MapFiles {
        internal Msb Layout;
        internal List<Tpf> ExtTpfs = new List<Tpf>();

        internal Tpf GenericTextures;
        internal List<Bhd> SpecificTextures = new List<Bhd>();
        internal List<Bhd> ExtTpfbhds = new List<Bhd>();
        internal Dictionary<string, Flver> PieceMeshes = new Dictionary<string, Flver>();
    }
}
