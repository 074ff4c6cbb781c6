namespace ProjectLegacy.Game;

/// <summary>
/// The body numbers stored in Adventurer.Body and CharacterChoice.Body: 0 male, 1 female (the
/// creation screen's MALE/FEMALE buttons).
/// </summary>
public enum BodyType
{
    Man = 0,
    Woman = 1
}
