/*
 * Tests the items the plug-in registers: their count, network ids, scan text, store or scrap
 * status, scrap spawning by configured rarity, and the art it loads from its folder. WriteArt
 * builds that art from generated bytes: a small PNG made by Png and Chunk, two OBJ meshes, and a
 * WAV made by Wav. The art test compares the loaded texture and sound with these same generated
 * bytes, so Png and Wav must give the same output on every call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace FrailtyMedical.Tests
{
    public class ItemsTests
    {
        public ItemsTests() => World.Fresh();

        // Art for Steroids (texture and model), a model for the kit and the pens' grab sound, the names in mixed case.
        internal static void WriteArt(string folder)
        {
            File.WriteAllBytes(Path.Combine(folder, "steroids.PNG"), Png());
            // One four-cornered face, which the art test expects as four vertices and two
            // triangles.
            File.WriteAllText(Path.Combine(folder, "Steroids.obj"), "v 0 0 0\nv 0.1 0 0\nv 0.1 0.3 0\nv 0 0.3 0\nf 1 2 3 4\n");
            // The second corner's z of 0.08 is the depth the kit's vertical offset is worked out
            // from.
            File.WriteAllText(Path.Combine(folder, "FirstAidKit.obj"), "v 0 0 0\nv 0.1 0 0.08\nv 0 0.3 0\nf 1 2 3\n");
            // Read back as floats these samples are 0, 0.5, -0.5 and 32767/32768, each value
            // divided by 32768.
            File.WriteAllBytes(Path.Combine(folder, "PenGrab.wav"), Wav(0, 16384, -16384, 32767));
        }

        // A 2x2 RGB PNG.
        private static byte[] Png()
        {
            var z = new MemoryStream();
            // The ZLibStream is disposed before z.ToArray so the compressed data is flushed and
            // finished; reading z earlier would give a truncated stream.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal)) zs.Write(new byte[] { 0, 255, 0, 0, 0, 255, 0, 0, 0, 0, 255, 255, 255, 255 });
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", new byte[] { 0, 0, 0, 2, 0, 0, 0, 2, 8, 2, 0, 0, 0 });
            Chunk(png, "IDAT", z.ToArray());
            // IEND has an empty body, so it is written as a zero length, the type and the CRC of
            // the type alone.
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            // body is the chunk type followed by its data, the span the CRC covers; n is a
            // four-byte buffer reused for the length and the CRC.
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray(), n = new byte[4];
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                // Bitwise CRC-32 as PNG uses it: reflected polynomial, register starting at all
                // ones and inverted when written.
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            // The length field counts only the data, not the type or CRC, and is big-endian as PNG
            // requires.
            BinaryPrimitives.WriteInt32BigEndian(n, data.Length);
            s.Write(n);
            s.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
            s.Write(n);
        }

        // 16-bit mono PCM at 8 kHz.
        internal static byte[] Wav(params short[] samples)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // RIFF size is the file length less eight bytes: 36 header bytes after it plus two per
            // sample, so four samples give 44.
            w.Write(36 + samples.Length * 2);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            // A 16-byte fmt chunk of PCM, one channel, 8000 samples a second; the byte rate is
            // 8000 times two bytes per 16-bit sample.
            w.Write(16000);
            w.Write((short)2);
            w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(samples.Length * 2);
            foreach (short s in samples) w.Write(s);
            return m.ToArray();
        }

        [Fact]
        public void NetworkManagerStartMakesTheNineItems()
        {
            // Api.IsMedical picks out the nine plug-in items from the game's whole item list.
            Assert.Equal(9, StartOfRound.Instance.allItemsList.itemsList.Count(Api.IsMedical));
            // No item is called Pill bottle, yet the Painkillers prefab carries that name.
            Assert.Null(GameWorld.Item("Pill bottle"));
            Assert.Equal("Pill bottle", GameWorld.Item("Painkillers").spawnPrefab.name);
            List<GameObject> prefabs = GameWorld.Host.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).ToList();
            // Eight of the entries are the prefabs of the items checked below, all but
            // Painkillers.
            Assert.Equal(4 + 8, prefabs.Count);
            var ids = new HashSet<uint>();
            foreach (MedDef d in MedDefs.All.Where(d => d.id != MedId.Painkillers))
            {
                Item item = GameWorld.Item(d.itemName);
                Assert.Contains(item.spawnPrefab, prefabs);
                // A hash of the key alone: the same id in every run and on every peer.
                uint id = item.spawnPrefab.GetComponent<NetworkObject>().GlobalObjectIdHash;
                // The id is the first four bytes of the MD5 digest of the plug-in name and the
                // key, read as an unsigned int.
                Assert.Equal(BitConverter.ToUInt32(MD5.HashData(Encoding.UTF8.GetBytes("FrailtyMedical." + d.key))), id);
                Assert.True(ids.Add(id));
                ScanNodeProperties node = item.spawnPrefab.GetComponentInChildren<ScanNodeProperties>(true);
                Assert.Equal(d.itemName, node.headerText);
                // Stock items are sold, not looted: no scrap value and no value line.
                Assert.Equal(!d.store, item.isScrap);
                Assert.Equal(d.store ? "" : "Value: ???", node.subText);
            }
        }

        [Fact]
        public void LevelScrapGetsAntibioticsAndSedativesByTheirRarity()
        {
            MedConfig c = MedConfig.Instance;
            RoundManager round = RoundManager.Instance;
            // saved copies the level's list so the finally block can refill that same list object,
            // which the level keeps using.
            List<SpawnableItemWithRarity> table = round.currentLevel.spawnableScrap, saved = table.ToList();
            int antibiotics = c.AntibioticsRarity.Value, sedatives = c.SedativesRarity.Value;
            Item a = GameWorld.Item("Antibiotics"), s = GameWorld.Item("Sedatives");
            // Destroys what the spawn placed so each spawn and the later tests start without
            // leftover scrap.
            void Clean() { foreach (GrabbableObject g in round.spawnedScrap) UnityEngine.Object.Destroy(g.gameObject); }
            try
            {
                c.AntibioticsRarity.Value = 50;
                // A rarity of 0 keeps the item out of the table altogether rather than adding it
                // with zero weight.
                c.SedativesRarity.Value = 0;
                round.SpawnScrapInLevel();
                Assert.Equal(50, table.Single(e => e.spawnableItem == a).rarity);
                Assert.DoesNotContain(table, e => e.spawnableItem == s);
                Assert.Contains(round.spawnedScrap, g => g.itemProperties == a);
                Clean();
                // The next level's spawn replaces the earlier entry.
                c.AntibioticsRarity.Value = 0;
                c.SedativesRarity.Value = 20;
                round.SpawnScrapInLevel();
                Assert.DoesNotContain(table, e => e.spawnableItem == a);
                Assert.Equal(20, table.Single(e => e.spawnableItem == s).rarity);
            }
            finally
            {
                Clean();
                c.AntibioticsRarity.Value = antibiotics;
                c.SedativesRarity.Value = sedatives;
                table.Clear();
                table.AddRange(saved);
            }
        }

        [Fact]
        public void ItemsWearArtFromThePluginFolderAndKeepTheBottlesWithout()
        {
            // The files were written before the world started (World.Ensure): Make runs once and the folder is listed once.
            GrabbableObject steroids = World.Hold("Steroids");
            Transform model = steroids.transform.Find("Model");
            Mesh mesh = model.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(4, mesh.vertexCount);
            // The quad face comes in as two triangles, facing +z as the file's counter-clockwise corners do.
            Assert.Equal(6, mesh.triangles.Length);
            for (int t = 0; t < 6; t += 3)
            {
                Vector3 a = mesh.vertices[mesh.triangles[t]], b = mesh.vertices[mesh.triangles[t + 1]], c = mesh.vertices[mesh.triangles[t + 2]];
                // A positive z in the cross product of two edges means the corners wind
                // counter-clockwise seen from +z.
                Assert.True(Vector3.Cross(b - a, c - a).z > 0f);
            }
            Assert.Same(model.GetComponent<MeshRenderer>(), steroids.mainObjectRenderer);
            // The loaded texture keeps the file's raw bytes, equal to a fresh Png call.
            Assert.Equal(Png(), ((Texture2D)steroids.mainObjectRenderer.sharedMaterial.GetTexture("_BaseColorMap")).LoadedData);
            var samples = new float[4];
            Assert.True(steroids.itemProperties.grabSFX.GetData(samples, 0));
            Assert.Equal(new[] { 0f, 0.5f, -0.5f, 32767 / 32768f }, samples);
            // Turned to lie on the bottle's root, the kit model's z is its height: half of 0.08, scaled by 1.3.
            Assert.Equal(0.052f, GameWorld.Item("First Aid Kit").verticalOffset, 4);

            GameObject bottle = GameWorld.Item("Painkillers").spawnPrefab, antifungal = GameWorld.Item("Antifungal").spawnPrefab;
            // Antifungal gets no art in WriteArt, so it has no Model child and reuses the bottle's
            // mesh and material instances.
            Assert.Null(antifungal.transform.Find("Model"));
            Assert.Same(bottle.GetComponent<MeshFilter>().sharedMesh, antifungal.GetComponent<MeshFilter>().sharedMesh);
            Assert.Same(bottle.GetComponent<MeshRenderer>().sharedMaterial, antifungal.GetComponent<MeshRenderer>().sharedMaterial);
        }
    }
}
