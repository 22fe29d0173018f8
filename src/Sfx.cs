/*
 * Plays the sounds of a medical item's use on the holding player's item audio source. Start picks
 * a clip by item kind when a use begins, Done adds a closing sound for the kit only, Stop silences
 * the source when a use is cancelled, and Named plays any loaded clip by name.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace FrailtyMedical;

// Sounds for the sequence itself: the wrap, the click of an injector, the pill shake, the kit closing.
internal static class Sfx
{
    private static void Play(PlayerControllerB player, AudioClip clip, float volume)
    {
        if (player == null || player.itemAudio == null || clip == null) return;
        player.itemAudio.PlayOneShot(clip, volume);
        // The same clip also goes to WalkieTalkie.TransmitOneShotAudio; Named skips this step and
        // plays only locally.
        WalkieTalkie.TransmitOneShotAudio(player.itemAudio, clip, volume);
    }

    internal static void Start(PlayerControllerB player, MedId id)
    {
        switch (id)
        {
            case MedId.Bandage: Play(player, Assets.Sound("BandageWrap"), 1f); break;
            case MedId.Morphine:
            case MedId.Epinephrine:
            case MedId.Antifungal:
            case MedId.Steroids: Play(player, Assets.Sound("InjectorClick"), 1f); break;
            // The kit is silent when it opens; its one sound is the close played by Done.
            case MedId.FirstAidKit: break;
            default: Play(player, Assets.Sound("PillShake"), 1f); break;
        }
    }

    internal static void Named(PlayerControllerB player, string name, float volume = 1f)
    {
        if (player == null || player.itemAudio == null) return;
        var c = Assets.Sound(name);
        if (c != null) player.itemAudio.PlayOneShot(c, volume);
    }

    internal static void Stop(PlayerControllerB player)
    {
        // This halts everything playing on that source, not only the clip Start chose.
        if (player != null && player.itemAudio != null) player.itemAudio.Stop();
    }

    internal static void Done(PlayerControllerB player, MedId id)
    {
        if (id == MedId.FirstAidKit) Play(player, Assets.Sound("KitClose"), 1f);
    }
}
