// Example host: does the BepInEx loader's and the game's part, on the stand-in in stubs/.
using System;
using Librarby;
using UnityEngine;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            LayerMask.Layers.Add("Limb");
            new GameObject("Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            var crate = new GameObject("Crate");
            crate.transform.position = new Vector3(0f, 0f, 10f);
            crate.transform.localScale = new Vector3(2f, 2f, 2f);
            crate.AddComponent<BoxCollider>();
            new GameObject("Rig").AddComponent<Animator>().transform.parent = crate.transform;
            var barrel = new GameObject("Barrel");
            barrel.transform.position = new Vector3(10f, 0f, 0f);
            barrel.AddComponent<MeshFilter>();

            new GameObject("Manager").AddComponent<LibrarbyPlugin>();
            LibrarbyAPI.Deflate(barrel);
            // The key name comes from the first argument, or F6 if there is none, and Enum.Parse
            // throws on a name that KeyCode lacks; Scene.Frame clears Input.Pressed after every
            // frame, so the key counts only in the first frame.
            Input.Pressed.Add((KeyCode)Enum.Parse(typeof(KeyCode), args.Length > 0 ? args[0] : "F6"));
            // 480 frames of 1/60 s run the scene for 8 seconds, which is time for the plugin's
            // per-frame and fixed-step work.
            for (int frame = 0; frame < 480; frame++)
                Scene.Frame(1f / 60f);

            // A Rigidbody only shows in the output if the plugin added one, so velocity and
            // gravity are printed only for objects it changed.
            foreach (var obj in Scene.Objects)
            {
                var rb = obj.GetComponent<Rigidbody>();
                Console.WriteLine($"{obj.name}: scale {obj.transform.localScale}, layer {obj.layer}" +
                    (rb == null ? "" : $", velocity {rb.velocity}, gravity {rb.useGravity}"));
            }
        }
    }
}
