using UnityEngine;

namespace FrailtyMedical;

/// <summary>One running buff on the local player.</summary>
public class Buff
{
    public BuffKind kind;
    /// <summary>Time.time at which it runs out.</summary>
    public float end;
    public float length;
    /// <summary>Health still to heal over the time left, and the fraction healed but not yet paid.</summary>
    public float healLeft, healPending;
    /// <summary>Seconds of Winded (after Painless) or Strained (after Pack Mule) that follow it.</summary>
    public float windedAfter, strainedAfter;
    /// <summary>The wearing-off tip has been shown.</summary>
    public bool warned;

    public float Left => end - Time.time;
}
