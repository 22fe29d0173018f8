// Stand-in for the UsualScrap mod: its Defibrillator, which finds the nearest body and revives that player.
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace UsualScrap
{
    [BepInPlugin("UsualScrap", "UsualScrap", "1.0.0")]
    public class UsualScrapPlugin : BaseUnityPlugin
    {
    }
}

namespace UsualScrap.Behaviors
{
    public class DefibrillatorScript : MonoBehaviour
    {
        public int reviveHealth = 20;

        // The nearest body that has an active collider on the ragdoll layer, or null.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeadBodyInfo FindBody()
        {
            int ragdoll = LayerMask.NameToLayer("PlayerRagdoll");
            DeadBodyInfo best = null;
            float bestDistance = float.MaxValue;
            foreach (var body in Object.FindObjectsOfType<DeadBodyInfo>())
            {
                bool found = false;
                foreach (var col in body.GetComponentsInChildren<Collider>())
                    found |= col.gameObject.layer == ragdoll;
                float distance = Vector3.Distance(transform.position, body.transform.position);
                if (found && distance < bestDistance) { best = body; bestDistance = distance; }
            }
            return best;
        }

        // Brings the player back alive at the position and clears their body.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RevivePlayer(int PlayerID, Vector3 position)
        {
            var start = StartOfRound.Instance;
            var p = start.allPlayerScripts[PlayerID];
            if (!p.isPlayerDead) return;
            p.isPlayerDead = false;
            p.isPlayerControlled = true;
            p.health = reviveHealth;
            p.TeleportPlayer(position);
            if (p.playerBodyAnimator != null) p.playerBodyAnimator.SetBool("dead", false);
            if (p.deadBody != null)
            {
                Object.Destroy(p.deadBody.gameObject);
                p.deadBody = null;
            }
            start.allPlayersDead = false;
            start.livingPlayers++;
        }
    }
}
