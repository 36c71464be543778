// Stand-in for Unity's Resources and TextAsset (UnityEngine): headless; loads <app dir>/Resources/<path>.<ext>, text as TextAsset, PNG as a blank Texture2D of its size.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        readonly byte[] _bytes;

        internal TextAsset(byte[] bytes) { _bytes = bytes; }

        public string text
        {
            get
            {
                int skip = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(_bytes, skip, _bytes.Length - skip);
            }
        }

        public override string ToString() { return text; }
    }

    public static class Resources
    {
        static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".tga", ".psd", ".bmp", ".tif", ".tiff" };

        public static Object Load(string path) { return Load(path, typeof(Object)); }

        public static T Load<T>(string path) where T : Object { return Load(path, typeof(T)) as T; }

        public static Object Load(string path, Type systemTypeInstance)
        {
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string dir = Path.GetDirectoryName(full), file = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (string f in Directory.GetFiles(dir, file + ".*"))
            {
                if (Path.GetFileNameWithoutExtension(f) != file || f.EndsWith(".meta")) continue;
                byte[] data = File.ReadAllBytes(f);
                bool image = Array.IndexOf(ImageExtensions, Path.GetExtension(f).ToLowerInvariant()) >= 0;
                Object o = image && systemTypeInstance != typeof(TextAsset) ? LoadImage(data) : new TextAsset(data);
                if (!systemTypeInstance.IsInstanceOfType(o)) continue;
                o.name = file;
                return o;
            }
            return null;
        }

        /// <summary>A blank texture sized from a PNG header (1x1 for other formats).</summary>
        static Texture2D LoadImage(byte[] d)
        {
            // Unlike Unity, which decodes the image, every loaded texture here has all pixels
            // zero, and formats other than PNG come back 1x1 whatever their real size.
            bool png = d.Length >= 24 && d[1] == 'P' && d[2] == 'N' && d[3] == 'G';
            int w = png ? (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19] : 1;
            int h = png ? (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23] : 1;
            return new Texture2D(w, h);
        }

        /// <summary>
        /// Unity runs this as a real asynchronous operation; here it forces a garbage collection
        /// and returns an operation that is already done.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets()
        {
            GC.Collect();
            return new AsyncOperation { isDone = true, progress = 1f };
        }
    }
}
