namespace FrailtyMedical;

/// <summary>The timed states. Each name is also the buff's icon name and part of its HUD id.</summary>
public enum BuffKind
{
    Immunity,
    ShallowBreath,
    Winded,
    BorrowedTime,
    Strained,
    Painless,
    RacingHeart,
    PackMule,
    Regeneration,
    Bandaged,
    Surge,
    Numb,
    Cleansed,
    Purge,
    Calm,
}
