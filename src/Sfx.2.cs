using GameNetcodeStuff;
using UnityEngine;

namespace FrailtyMedical;
// One-shot interaction sounds, so using an item is never silent. Play sends them
// locally AND down the player's walkie-talkie line (WalkieTalkie.TransmitOneShotAudio),
// so anyone listening over comms hears them too.
internal static class Sfx
{
    static void Play(PlayerControllerB player, AudioClip clip, float volume)
    {
        // A null player, audio source or clip is a quiet no-op, so callers can pass a clip that
        // isn't bundled without checking first.
        if (player == null || player.itemAudio == null || clip == null) return;
        player.itemAudio.PlayOneShot(clip, volume);
        WalkieTalkie.TransmitOneShotAudio(player.itemAudio, clip, volume);
    }

    // Something has begun.
    internal static void Start(PlayerControllerB player, MedId id)
    {
        switch (id)
        {
            case MedId.Bandage: Play(player, Assets.Sound("BandageWrap"), 0.9f); break;
            case MedId.Morphine:
            case MedId.Epinephrine: Play(player, Assets.Sound("InjectorClick"), 0.9f); break;
            case MedId.FirstAidKit: break; // No start sound for the kit.
            // Every other item, the pill kinds among them, gets the shaken bottle.
            default: Play(player, Assets.Sound("PillShake"), 1f); break;
        }
    }

    // A named sound, falling back to a shared one if it isn't bundled.
    internal static void Named(PlayerControllerB player, string name, string fallback, float volume)
    {
        if (player == null || player.itemAudio == null) return;
        // The fallback is only looked up when the named clip is missing; if both are missing,
        // nothing plays.
        var clip = Assets.Sound(name) ?? Assets.Sound(fallback);
        // Unlike Play, this stays local and is not sent over the walkie-talkie.
        if (clip != null) player.itemAudio.PlayOneShot(clip, volume);
    }

    // A use was broken off before it finished: stop the ongoing sound so it
    // doesn't carry on.
    internal static void Stop(PlayerControllerB player)
    {
        // Stopping the source cuts every sound on it, the item's other one-shots too, not only the
        // one this use started.
        if (player != null && player.itemAudio != null) player.itemAudio.Stop();
    }

    // The needle going in.
    internal static void Pierce(PlayerControllerB player, float volume)
    {
        if (player == null || player.itemAudio == null) return;
        AudioClip clip = Assets.Sound("InjectorPierce");
        if (clip != null) player.itemAudio.PlayOneShot(clip, volume);
    }

    // It has finished.
    internal static void Done(PlayerControllerB player, MedId id)
    {
        // Only the kit has a closing sound; for any other id this does nothing.
        if (id == MedId.FirstAidKit) Play(player, Assets.Sound("KitClose"), 0.8f);
    }
}
