using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace FrailtyMedical
{
    /// <summary>
    /// Logs where the arm bones are relative to the camera right after a pose is
    /// applied, at most every quarter second, so the pose can be judged numerically
    /// instead of by eye. The rotation each bone had when posed is recorded, and the
    /// log shows how far it changed by the time that camera renders.
    ///
    /// Written through the plugin's own log.
    /// </summary>
    internal static class PoseDebug
    {
        private static readonly string[] Names =
        {
            "spine.003", "shoulder.L", "arm.L_upper", "arm.L_lower", "hand.L",
            "shoulder.R", "arm.R_upper", "arm.R_lower", "hand.R"
        };

        private static readonly Dictionary<string, Quaternion> intended =
            new Dictionary<string, Quaternion>();
        private static ArmAnims.Rig rig;
        private static Transform cam;
        private static float p;
        private static float nextLog;
        private static string anim;
        private static bool hooked;
        private static bool pending;

        internal static void Posed(ArmAnims.Rig r, Transform camera, string animName, float progress)
        {
            // nextLog moves only when a log is written. Until the camera renders, each call
            // records again and the newest wins.
            if (Time.time < nextLog || r == null || camera == null) return;
            rig = r; cam = camera; p = progress; anim = animName;
            intended.Clear();
            foreach (string n in Names)
            {
                Transform t;
                if (r.bones.TryGetValue(n, out t) && t != null) intended[n] = t.localRotation;
            }
            pending = true;
            // The render hook is added once and never removed. Later calls only set pending again.
            if (!hooked) { RenderPipelineManager.beginCameraRendering += BeforeRender; hooked = true; }
        }

        private static void BeforeRender(ScriptableRenderContext ctx, Camera c)
        {
            // Only the camera passed to Posed logs, and only once per recorded pose.
            if (!pending || cam == null || c.transform != cam) return;
            pending = false;
            nextLog = Time.time + 0.25f;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("[PoseDebug] ").Append(anim).Append(" p=").Append(p.ToString("F3"))
                  .Append(" fov=").Append(c.fieldOfView.ToString("F1"))
                  .Append(" camPos=").Append(cam.position.ToString("F3"))
                  .Append(" camEuler=").Append(cam.eulerAngles.ToString("F1"));
                foreach (string n in Names)
                {
                    Transform t;
                    if (!rig.bones.TryGetValue(n, out t) || t == null)
                    {
                        sb.Append(" | ").Append(n).Append(" missing");
                        continue;
                    }
                    // Bone position in the camera's local space.
                    Vector3 local = cam.InverseTransformPoint(t.position);
                    sb.Append(" | ").Append(n).Append(" cam=").Append(local.ToString("F3"));
                    Quaternion want;
                    if (intended.TryGetValue(n, out want))
                        sb.Append(" changedAfter=").Append(Quaternion.Angle(want, t.localRotation).ToString("F1"));
                    sb.Append(" lrot=").Append(t.localRotation.ToString("F4"));
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            catch { }
        }
    }
}
