namespace FrailtyMedical
{
    /// <summary>
    /// The nine items, in MedDefs.All order. Sent on the wire as an int, where -1 means a use
    /// stopped, so the values must stay these positions.
    /// </summary>
    public enum MedId
    {
        Bandage,
        FirstAidKit,
        Morphine,
        Epinephrine,
        Painkillers,
        Antibiotics,
        Antifungal,
        Steroids,
        Sedatives,
    }
}
