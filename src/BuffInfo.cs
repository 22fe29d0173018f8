/*
 * Maps each BuffKind to how it is shown: a tint, a title and a tooltip text, each from a switch
 * expression with a fallback for kinds it does not list. Color gives every unlisted kind the
 * shared Red, Title falls back to the enum name, and Description falls back to an empty string.
 * Calm's description gains an extra sentence only while a plug-in named TZPPlus is loaded, which
 * TzpPlus looks up in the loader's table each time it is read.
 */
using BepInEx.Bootstrap;

namespace FrailtyMedical;

/// <summary>How each buff is shown: icon tint, name and tooltip.</summary>
internal static class BuffInfo
{
    /// <summary>Debuffs are all shown in this one colour.</summary>
    internal static readonly UnityEngine.Color Red = new(0.9f, 0.18f, 0.16f);

    // BarColors reuses these, so Painless is the purple, Surge the green and Pack Mule the amber
    // its setting describes.
    internal static UnityEngine.Color Color(BuffKind k) => k switch
    {
        BuffKind.Painless => new(0.65f, 0.4f, 0.95f),
        BuffKind.Surge => new(0.35f, 0.9f, 0.4f),
        BuffKind.PackMule => new(1f, 0.7f, 0.15f),
        BuffKind.Regeneration => new(0.55f, 0.95f, 0.55f),
        BuffKind.Bandaged => new(0.95f, 0.9f, 0.8f),
        BuffKind.RacingHeart => new(1f, 0.45f, 0.55f),
        BuffKind.Numb => new(0.6f, 0.8f, 1f),
        BuffKind.Immunity => new(0.4f, 0.75f, 1f),
        BuffKind.Cleansed => new(0.3f, 0.9f, 0.85f),
        BuffKind.Purge => new(0.25f, 0.9f, 0.8f),
        BuffKind.Calm => new(0.7f, 0.85f, 1f),
        _ => Red,
    };

    /// <summary>
    /// Only the kinds whose enum names run two words together get a spaced title, for example
    /// ShallowBreath gives "Shallow Breath"; every other kind shows its enum name as is.
    /// </summary>
    internal static string Title(BuffKind k) => k switch
    {
        BuffKind.ShallowBreath => "Shallow Breath",
        BuffKind.BorrowedTime => "Borrowed Time",
        BuffKind.RacingHeart => "Racing Heart",
        BuffKind.PackMule => "Pack Mule",
        _ => k.ToString(),
    };

    // Worded after the config descriptions in MedConfig.
    internal static string Description(BuffKind k) => k switch
    {
        BuffKind.Immunity => "No new FrailtyPlus injuries (bleeding still happens) and no Cadaver spores.",
        BuffKind.ShallowBreath => "Sprinting drains more stamina.",
        BuffKind.Winded => "Slower stamina refill, limping.",
        BuffKind.BorrowedTime => "You take less damage. Get healed to the safe health in time, or you're dead until the end of the day.",
        BuffKind.Strained => "Carried weight slows you and drains stamina more.",
        BuffKind.Painless => "You take less damage.",
        BuffKind.RacingHeart => "Extra health on top of your normal health. Damage uses it up first.",
        BuffKind.PackMule => "Weight doesn't slow you or tire you, and you can carry 2 big items.",
        BuffKind.Regeneration => "Heals over time. Doesn't heal while you bleed.",
        BuffKind.Bandaged => "Heals over time, even while you bleed.",
        BuffKind.Surge => "Heals while you inject, even while you bleed.",
        BuffKind.Numb => "You take less damage.",
        BuffKind.Cleansed => "Cadaver spores can't infect you.",
        BuffKind.Purge => "The Antifungal is going in: once it starts only dying stops it.",
        BuffKind.Calm => "Paranoia can't build up, fear doesn't cloud your vision, no coughing spores."
            + (TzpPlus ? " Withdrawal eases off faster." : ""),
        _ => "",
    };

    /// <summary>Found by display name, as Others.ClearDebuffs finds it; checked on every call.</summary>
    internal static bool TzpPlus
    {
        get
        {
            // Matches on the display name, not the GUID, and skips entries whose Instance is null,
            // so a plug-in that is listed but has no instance counts as absent.
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info.Instance != null && info.Metadata.Name == "TZPPlus") return true;
            // Nothing is cached, so every Calm tooltip walks all loaded plug-ins and reflects the
            // set loaded at that moment.
            return false;
        }
    }
}
