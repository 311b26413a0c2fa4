using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Librarby.Tests
{
    // The stand-in's scene is static, so all tests stay in this one class and run in turn.
    public class PluginTests
    {
        private const string ConfigPath = "BepInEx/config/com.peldaria.librarby.cfg";
        private readonly StringWriter log = new StringWriter();

        public PluginTests()
        {
            Scene.Objects.Clear();
            LibrarbyAPI.DeflateClip = null;
            Directory.CreateDirectory("BepInEx/config");
            File.Delete(ConfigPath);
            Console.SetOut(log);
        }

        private string Start(string config, params string[] args)
        {
            // An empty config leaves no file, so the plugin writes its defaults; any other text
            // goes under the [Debug.Deflate] section.
            if (config != "") File.WriteAllText(ConfigPath, "[Debug.Deflate]\n" + config);
            Example.Program.Main(args);
            return log.ToString();
        }

        [Fact]
        public void FirstStartWritesDefaultsAndLoadsSound()
        {
            // With the default settings the test keybind is off, so the Crate in front of the
            // camera keeps scale 2 and layer 0.
            Assert.Matches(@"(?s)Librarby 0.1.0 loaded.*Loaded deflate.mp3.*Crate: scale \(2, 2, 2\), layer 0\n", Start(""));
            Assert.Matches(@"(?s)Deflate].*EnableTestKeybind = False.*TestKey = F6", File.ReadAllText(ConfigPath));
            Assert.Equal("deflate", LibrarbyAPI.DeflateClip.name);
        }

        [Fact]
        public void MissingOrUnreadableSoundLeavesClipNull()
        {
            // The first run finds no file and logs a warning; the second opens the file with
            // FileShare.None, so the read throws an IOException, which is logged as an error.
            File.Move("deflate.mp3", "away.mp3");
            Start("");
            File.Move("away.mp3", "deflate.mp3");
            using (File.Open("deflate.mp3", FileMode.Open, FileAccess.Read, FileShare.None))
                Start("");
            Assert.Matches(@"(?s)Warning:Librarby] deflate.mp3 not found.*Error:Librarby] Failed", log.ToString());
            Assert.Null(LibrarbyAPI.DeflateClip);
        }

        [Fact]
        public void DeflatesOncePerObject()
        {
            Assert.Contains("Barrel deflated!", Start(""));
            var barrel = Scene.Objects.Find(o => o.name == "Barrel");
            // Deflating the same object a second time returns false, and so does null.
            Assert.False(LibrarbyAPI.Deflate(barrel) || LibrarbyAPI.Deflate(null));
            Assert.True(barrel.GetComponent<MeshCollider>().convex);
            var box = new GameObject("Box");
            // Box has no MeshFilter and ends up with a BoxCollider, while Barrel, which has one,
            // got a convex MeshCollider.
            Assert.True(LibrarbyAPI.Deflate(box));
            Assert.True(box.GetComponent<AudioSource>().isPlaying && box.GetComponent<BoxCollider>() != null);
        }

        [Fact]
        public void TestKeyDeflatesTheNearestObjectAimedAt()
        {
            // Jar sits at z=5 with radius 1, on the camera's +z ray, so the raycast hits it at
            // distance 5, which then shuts out the Crate at distance 10.
            var jar = new GameObject("Jar");
            jar.transform.position = new Vector3(0f, 0f, 5f);
            jar.transform.localScale = new Vector3(2f, 2f, 2f);
            var mesh = jar.AddComponent<MeshCollider>();
            var animator = jar.AddComponent<Animator>();
            jar.AddComponent<Joint>();
            new GameObject("Lid") { activeSelf = false }.transform.parent = jar.transform;

            string output = Start("EnableTestKeybind = true");
            // The inactive child Lid is moved to layer 1, the "Limb" layer, too.
            Assert.Contains("Jar: scale (3, 0.001, 3), layer 1, velocity (0, 0, 1050), gravity True\nLid: scale (1, 1, 1), layer 1", output);
            Assert.False(animator.enabled || !mesh.convex || jar.GetComponent<Joint>() != null);
        }

        [Fact]
        public void TestKeyFallsBackToAnotherCameraAndReportsMisses()
        {
            // F7 is pressed rather than the configured F6, so nothing is deflated on this run.
            Assert.Contains("Crate: scale (2, 2, 2), layer 0", Start("EnableTestKeybind = true", "F7"));
            var crate = Scene.Objects.Find(o => o.name == "Crate");
            // With no MainCamera tag Camera.main is null; the Deflater found on the crate
            // afterwards shows that another enabled camera was used.
            Scene.Objects.Find(o => o.name == "Camera").tag = "Untagged";
            // Scene.Frame clears Input.Pressed after each frame, so the key is added again before
            // each frame.
            Input.Pressed.Add(KeyCode.F6);
            Scene.Frame(0.02f);
            Assert.NotNull(crate.GetComponent<Deflater>());
            // The crate is moved much farther away, and the next press must then report a miss.
            crate.transform.position = new Vector3(0f, 0f, 201f);
            Input.Pressed.Add(KeyCode.F6);
            Scene.Frame(0.02f);
            Assert.Contains("Nothing under the crosshair", log.ToString());
        }
    }
}
