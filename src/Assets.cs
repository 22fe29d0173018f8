using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace FrailtyMedical
{
    /// <summary>
    /// Art and sound from plain files beside the plug-in's dll: PNG icons and textures, WAV
    /// sounds, OBJ models. Names match without case. Each is read once and kept, misses
    /// included, since the HUD asks every frame; an absent file gives null.
    /// </summary>
    internal static class Assets
    {
        private static Dictionary<string, string> files;
        private static readonly Dictionary<string, UnityEngine.Object> cache =
            new Dictionary<string, UnityEngine.Object>();

        internal static Sprite Icon(string name) => Load("icon:" + name, () =>
        {
            Texture2D tex = Texture(name);
            return tex == null ? null
                : Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        });

        internal static Texture2D Texture(string key) => Load("png:" + key, () =>
        {
            byte[] data = Read(key + ".png");
            if (data == null)
            {
                return null;
            }
            var tex = new Texture2D(2, 2) { name = key };
            return tex.LoadImage(data) ? tex : null;
        });

        internal static AudioClip Sound(string name) => Load("wav:" + name, () =>
        {
            byte[] data = Read(name + ".wav");
            return data == null ? null : Wav(data, name);
        });

        internal static Mesh Model(string key) => Load("obj:" + key, () =>
        {
            byte[] data = Read(key + ".obj");
            return data == null ? null : Obj(Encoding.UTF8.GetString(data), key);
        });

        private static T Load<T>(string id, Func<T> make) where T : UnityEngine.Object
        {
            if (!cache.TryGetValue(id, out UnityEngine.Object o))
            {
                // A file that can't be read is logged once and then treated as absent.
                try { o = make(); }
                catch (Exception e) { o = null; Plugin.Log.LogWarning("Asset " + id + ": " + e.Message); }
                cache[id] = o;
            }
            return o as T;
        }

        private static byte[] Read(string file)
        {
            if (files == null)
            {
                // The folder is listed once; lower-case names map to the real paths.
                files = new Dictionary<string, string>();
                string dir = Path.GetDirectoryName(Plugin.Instance.Info.Location);
                if (Directory.Exists(dir))
                {
                    foreach (string f in Directory.GetFiles(dir))
                    {
                        files[Path.GetFileName(f).ToLowerInvariant()] = f;
                    }
                }
            }
            return files.TryGetValue(file.ToLowerInvariant(), out string path) ? File.ReadAllBytes(path) : null;
        }

        // RIFF WAVE with 8- or 16-bit PCM, mono or stereo.
        private static AudioClip Wav(byte[] b, string name)
        {
            int format = 1, channels = 1, rate = 44100, bits = 16;
            int pos = 12;
            while (pos + 8 <= b.Length)
            {
                string chunk = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                pos += 8;
                if (chunk == "fmt ")
                {
                    format = BitConverter.ToInt16(b, pos);
                    channels = BitConverter.ToInt16(b, pos + 2);
                    rate = BitConverter.ToInt32(b, pos + 4);
                    bits = BitConverter.ToInt16(b, pos + 14);
                }
                else if (chunk == "data")
                {
                    if (format != 1 || (bits != 8 && bits != 16))
                    {
                        throw new NotSupportedException("only 8- or 16-bit PCM");
                    }
                    int count = Math.Min(size, b.Length - pos) / (bits / 8);
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        // 8-bit samples are unsigned around 128, 16-bit ones signed.
                        samples[i] = bits == 8 ? (b[pos + i] - 128) / 128f : BitConverter.ToInt16(b, pos + i * 2) / 32768f;
                    }
                    AudioClip clip = AudioClip.Create(name, count / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                // Chunks are padded to an even length.
                pos += size + (size & 1);
            }
            return null;
        }

        // Wavefront OBJ: v, vt, vn and f lines; polygons become fans of triangles.
        private static Mesh Obj(string text, string name)
        {
            var v = new List<Vector3>();
            var vt = new List<Vector2>();
            var vn = new List<Vector3>();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var normals = new List<Vector3>();
            var tris = new List<int>();
            // Each distinct v/vt/vn corner becomes one vertex of the mesh.
            var corners = new Dictionary<string, int>();
            float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
            // OBJ counts from 1, or back from the end when negative.
            int At(string s, int count)
            {
                int i = int.Parse(s, CultureInfo.InvariantCulture);
                return i < 0 ? count + i : i - 1;
            }
            int Corner(string c)
            {
                if (corners.TryGetValue(c, out int index))
                {
                    return index;
                }
                string[] p = c.Split('/');
                verts.Add(v[At(p[0], v.Count)]);
                uvs.Add(p.Length > 1 && p[1].Length > 0 ? vt[At(p[1], vt.Count)] : Vector2.zero);
                normals.Add(p.Length > 2 && p[2].Length > 0 ? vn[At(p[2], vn.Count)] : Vector3.zero);
                corners[c] = verts.Count - 1;
                return verts.Count - 1;
            }

            foreach (string line in text.Split('\n'))
            {
                string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0)
                {
                    continue;
                }
                // x is mirrored, as Unity's own importer does, to turn OBJ's right-handed space
                // into Unity's left-handed one; the mirror reverses the winding, so each fan
                // triangle takes its corners in reverse to keep facing outward.
                switch (p[0])
                {
                    case "v": v.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vt": vt.Add(new Vector2(F(p[1]), F(p[2]))); break;
                    case "vn": vn.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    case "f":
                        for (int i = 3; i < p.Length; i++)
                        {
                            tris.Add(Corner(p[1]));
                            tris.Add(Corner(p[i]));
                            tris.Add(Corner(p[i - 1]));
                        }
                        break;
                }
            }

            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            if (vn.Count > 0)
            {
                mesh.SetNormals(normals);
            }
            else
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
