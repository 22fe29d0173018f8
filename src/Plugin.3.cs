/*
 * Loads the plugin and provides a debug log of the viewmodel arm pose. Awake builds the medical
 * config, initialises the item definitions, then applies every Harmony patch in this assembly and
 * the optional integrations, in that order. PoseDebug stores the bone rotations and the view
 * camera when Posed is called. It waits for that camera to start rendering, then writes one log
 * line comparing the bones' current state with what was stored.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace FrailtyMedical
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("Chaos.Frailty", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.sigurd.csync", "5.0.0")]
    [BepInDependency("Miles.DrinkableSoda", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("me.eladnlg.customhud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TerminalFormatter", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.potatoepet.AdvancedCompany", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MrovLib", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "Miles.FrailtyMedical";
        public const string NAME = "FrailtyMedical";
        public const string VERSION = "0.9.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            try
            {
                // The config lives in a scratch file under the BepInEx cache. Deleting it first
                // means each load starts from the declared defaults rather than from values saved
                // earlier, and SaveOnConfigSet=false keeps later sets from being written back.
                string scratch = Path.Combine(Paths.CachePath, GUID + ".defaults.cfg");
                try { if (File.Exists(scratch)) File.Delete(scratch); } catch { }
                // The config and definitions are set up before any patching, so the patches below
                // run against an existing MedConfig.Instance.
                new MedConfig(new ConfigFile(scratch, false) { SaveOnConfigSet = false });
                MedDefs.Init();

                var harmony = new Harmony(GUID);
                // PatchAll applies every [HarmonyPatch] class in this assembly, including the
                // Revive and Shop patches.
                harmony.PatchAll(typeof(Plugin).Assembly);
                // These three calls handle the soft-dependency integrations separately from
                // PatchAll.
                StoreSections.TryPatchTerminalFormatter(harmony);
                StoreSections.TryHookAdvancedCompany();
                ToolPatches.PatchAdvancedCompany(harmony);
                Log.LogInfo(NAME + " " + VERSION + " loaded.");
            }
            catch (Exception e)
            {
                // Any exception aborts the rest of setup, so everything after the failing step
                // stays unapplied; the error is logged rather than rethrown.
                Log.LogError(NAME + " failed to load: " + e);
            }
        }
    }

    // Debug instrument for viewmodel pose. When the view camera starts rendering, this logs each
    // arm bone's position relative to that camera, its local rotation, and how far that rotation
    // moved from what was posed.
    internal static class PoseDebug
    {
        static ArmAnims.Rig rig;
        static Transform cam;
        static float p;
        /// <summary>
        /// Throttle time: Posed ignores calls until Time.time reaches it, and BeforeRender pushes
        /// it 0.25 s ahead after each log, so at most about four lines a second.
        /// </summary>
        static float nextLog;
        static string anim;
        static bool hooked;
        static bool pending;

        static readonly string[] Names =
        {
            "spine.003", "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L",
            "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R"
        };
        /// <summary>
        /// Bone local rotations stored at Posed time, keyed by bone name, so BeforeRender can
        /// measure what moved them afterwards.
        /// </summary>
        static readonly Dictionary<string, Quaternion> intended = new Dictionary<string, Quaternion>();

        internal static void Posed(ArmAnims.Rig r, Transform camera, string animName, float progress)
        {
            // While a capture is pending, nextLog has not advanced yet, so later Posed calls in
            // the same frame overwrite the stored rig and rotations.
            if (Time.time < nextLog || r == null || camera == null)
                return;
            rig = r; cam = camera; p = progress; anim = animName;
            intended.Clear();
            foreach (var n in Names)
                if (r.bones.TryGetValue(n, out Transform t) && t != null)
                    intended[n] = t.localRotation;
            pending = true;

            // The view camera is caught through the render pipeline's beginCameraRendering.
            if (!hooked)
            {
                // The handler is added once and stays subscribed; the pending flag alone decides
                // whether a render produces a log.
                RenderPipelineManager.beginCameraRendering += BeforeRender;
                hooked = true;
            }
        }

        static void BeforeRender(ScriptableRenderContext ctx, Camera c)
        {
            // Every camera's render fires this event, so only the camera passed to Posed is let
            // through.
            if (!pending || cam == null || c.transform != cam)
                return;
            pending = false;
            nextLog = Time.time + 0.25f;
            try
            {
                var sb = new StringBuilder();
                sb.Append("[PoseDebug] ").Append(anim)
                  .Append(" p=").Append(p.ToString("F3"))
                  .Append(" fov=").Append(c.fieldOfView.ToString("F1"))
                  .Append(" camPos=").Append(cam.position.ToString("F3"))
                  .Append(" camEuler=").Append(cam.eulerAngles.ToString("F1"));
                foreach (var n in Names)
                {
                    if (!rig.bones.TryGetValue(n, out Transform t) || t == null)
                    {
                        sb.Append(" | ").Append(n).Append(" missing");
                        continue;
                    }
                    // The bone's world position expressed in the camera's local space, the frame
                    // the viewmodel is judged in.
                    Vector3 local = cam.InverseTransformPoint(t.position);
                    sb.Append(" | ").Append(n).Append(" cam=").Append(local.ToString("F3"));
                    if (intended.TryGetValue(n, out Quaternion q))
                        sb.Append(" changedAfter=").Append(Quaternion.Angle(q, t.localRotation).ToString("F1"));
                    sb.Append(" lrot=").Append(t.localRotation.ToString("F4"));
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }
    }
}
