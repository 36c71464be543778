/*
 * Groups one character's Flver mesh, core and extra Tpf and Bhd files, Hkx skeleton, and Hkx
 * animations keyed by integer id.
 */
using UnityEngine;
using System.Collections.Generic;

using DSMapLoader;

namespace DSMapLoader {
    internal class ChrFiles {
        internal Flver Mesh;
        internal List<Tpf> ExtTpfs = new List<Tpf>();

        internal Tpf CoreTpf;
        internal List<Bhd> ExtTpfbhds = new List<Bhd>();
        internal Bhd CoreTpfbhd;
        internal Hkx Skeleton;
        internal Dictionary<int, Hkx> Anims = new Dictionary<int, Hkx>();
    }
}
