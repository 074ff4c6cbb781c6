namespace ProjectLegacy.Game;

/// <summary>
/// What the inspect/target panel shows. None is the zero value, so a fresh game has no
/// selection.
/// </summary>
public enum SelectedKind
{
    None,
    Resident,
    Player,
    Creature,
    Pet,
    Guard,
    Object
}
