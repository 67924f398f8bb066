// Stand-in for Unity's asset bundles, reading the stand-in's own small text format:
//   first line:  stand-in bundle 1
//   then a line an object:  PATH [pos X Y Z] [box CX CY CZ SX SY SZ] [animator]
// PATH is the asset's name, or a child's path below it with '/' between names (parents first);
// "box" gives the object a renderer whose mesh box has that centre and size; '#' starts a comment.
// LoadFromFile returns null for a missing file or one in another format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public sealed class AssetBundle : Object
    {
        private const string Magic = "stand-in bundle 1";
        private readonly List<GameObject> _assets = new List<GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != Magic)
            {
                return null;
            }

            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            try
            {
                foreach (string raw in lines.Skip(1))
                {
                    string line = raw.Split('#')[0].Trim();
                    if (line.Length > 0)
                    {
                        bundle.Add(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
            {
                return null;
            }

            return bundle;
        }

        private void Add(string[] words)
        {
            string[] path = words[0].Split('/');
            var go = new GameObject(path[path.Length - 1], true);
            if (path.Length == 1)
            {
                _assets.Add(go);
            }
            else
            {
                Transform parent = _assets.First(a => a.name == path[0]).transform;
                if (path.Length > 2)
                {
                    parent = parent.Find(string.Join("/", path.Skip(1).Take(path.Length - 2)));
                }

                go.transform.SetParent(parent ?? throw new InvalidOperationException(), false);
            }

            for (int i = 1; i < words.Length; i++)
            {
                switch (words[i])
                {
                    case "pos":
                        go.transform.localPosition = new Vector3(Number(words[++i]), Number(words[++i]), Number(words[++i]));
                        break;
                    case "box":
                        var center = new Vector3(Number(words[++i]), Number(words[++i]), Number(words[++i]));
                        var size = new Vector3(Number(words[++i]), Number(words[++i]), Number(words[++i]));
                        var renderer = go.AddComponent<MeshRenderer>();
                        renderer.localBounds = new Bounds(center, size);
                        renderer.sharedMaterial = new Material(Shader.Find("Standard"));
                        break;
                    case "animator":
                        go.AddComponent<Animator>();
                        break;
                    default:
                        throw new FormatException(words[i]);
                }
            }
        }

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }
}
