// Stand-in for the Unity engine: Resources loading from the Resources folder beside the build output (no Unity code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static Dictionary<string, List<string>> index;     // lower-case path without extension -> files
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        static Dictionary<string, List<string>> Index()
        {
            if (index != null) return index;
            index = new Dictionary<string, List<string>>();
            if (!Directory.Exists(Root)) return index;
            foreach (var f in Directory.EnumerateFiles(Root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var rel = Path.GetRelativePath(Root, f).Replace('\\', '/');
                var key = rel.Substring(0, rel.Length - Path.GetExtension(rel).Length).ToLowerInvariant();
                if (!index.TryGetValue(key, out var list)) index[key] = list = new List<string>();
                list.Add(f);
            }
            return index;
        }

        /// <summary>
        /// Only the extensions listed below map to an asset type, so other files, such as .wav or
        /// .mp3 audio, give null from Load here, while Unity loads any asset it has imported.
        /// </summary>
        static Type AssetType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".json": case ".txt": case ".bytes": case ".csv": case ".xml": case ".yaml": case ".html": case ".htm": case ".fnt": return typeof(TextAsset);
                case ".png": case ".jpg": case ".jpeg": case ".tga": case ".bmp": return typeof(Texture2D);
                case ".ogg": return typeof(AudioClip);
                case ".shader": return typeof(Shader);
                case ".ttf": case ".otf": return typeof(Font);
                default: return null;
            }
        }

        static Object LoadFile(string file)
        {
            if (cache.TryGetValue(file, out var hit) && hit) return hit;
            var type = AssetType(file);
            string name = Path.GetFileNameWithoutExtension(file);
            Object asset = null;
            try
            {
                if (type == typeof(TextAsset)) asset = new TextAsset(File.ReadAllBytes(file)) { name = name };
                else if (type == typeof(Texture2D)) asset = Texture2D.FromFile(file);
                else if (type == typeof(AudioClip)) asset = AudioClip.FromOgg(file);
                else if (type == typeof(Font)) asset = new Font { name = name, path = file };
                else if (type == typeof(Shader)) asset = new Shader { name = ShaderName(file) ?? name };
            }
            catch (Exception e) { Debug.LogError("Resources: cannot load " + file + ": " + e.Message); }
            if (asset != null) cache[file] = asset;
            return asset;
        }

        static string ShaderName(string file)
        {
            foreach (var line in File.ReadLines(file))
            {
                var t = line.Trim();
                if (!t.StartsWith("Shader", StringComparison.Ordinal)) continue;
                int a = t.IndexOf('"'), b = a < 0 ? -1 : t.IndexOf('"', a + 1);
                if (b > a) return t.Substring(a + 1, b - a - 1);
            }
            return null;
        }

        static string Key(string path) => (path ?? "").Replace('\\', '/').Trim('/').ToLowerInvariant();

        public static T Load<T>(string path) where T : Object
        {
            if (!Index().TryGetValue(Key(path), out var files)) return null;
            foreach (var f in files)
            {
                var type = AssetType(f);
                if (type != null && typeof(T).IsAssignableFrom(type) && LoadFile(f) is T t) return t;
            }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var prefix = Key(path);
            var found = new List<T>();
            foreach (var kv in Index())
            {
                if (prefix.Length > 0 && kv.Key != prefix && !kv.Key.StartsWith(prefix + "/", StringComparison.Ordinal)) continue;
                foreach (var f in kv.Value)
                {
                    var type = AssetType(f);
                    if (type != null && typeof(T).IsAssignableFrom(type) && LoadFile(f) is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }
}
