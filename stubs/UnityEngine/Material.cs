// Stand-in for Unity's Material and Shader (UnityEngine): headless; a material is a named property store, Shader.Find gives a shader of any name.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> _shaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (name == null) return null;
            // Any name gives a shader, made and cached on first use; Unity's Shader.Find returns
            // null for a name it cannot find.
            if (!_shaders.TryGetValue(name, out Shader s)) _shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, object> _props = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Shader shader { get; set; }

        /// <summary>The texture properties of this material (for the player's dump).</summary>
        public IReadOnlyDictionary<string, Texture> Textures
        {
            get
            {
                var t = new Dictionary<string, Texture>();
                foreach (var kv in _props) if (kv.Value is Texture || kv.Value == null) t[kv.Key] = (Texture)kv.Value;
                return t;
            }
        }

        /// <summary>
        /// This is always the _MainTex property here; Unity also uses a property that a shader
        /// marks with [MainTexture].
        /// </summary>
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>True when the property has been set on this material.</summary>
        public bool HasProperty(string propertyName) { return _props.ContainsKey(propertyName); }

        T Get<T>(string n) { return _props.TryGetValue(n, out object v) && v is T t ? t : default(T); }

        public void SetTexture(string propertyName, Texture texture) { _props[propertyName] = texture; }
        public Texture GetTexture(string propertyName) { return Get<Texture>(propertyName); }
        public void SetColor(string propertyName, Color color) { _props[propertyName] = color; }
        public Color GetColor(string propertyName) { return Get<Color>(propertyName); }
        public void SetVector(string propertyName, Vector4 vector) { _props[propertyName] = vector; }
        public void SetFloat(string propertyName, float value) { _props[propertyName] = value; }

        internal override void OnCloned()
        {
            base.OnCloned();
            _props = new Dictionary<string, object>(_props);
        }
    }
}
