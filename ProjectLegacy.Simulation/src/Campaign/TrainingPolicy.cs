namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Per-profession skill ceilings and the skills each profession can teach.</summary>
public static class TrainingPolicy
{
    /// <summary>Highest level the given profession can reach in a skill; zero when the skill is closed to it.</summary>
    public static int Ceiling(Profession student, string skill)
    {
        // Meditation is closed to every profession, so this check comes before any table lookup.
        if (skill == "Meditation") return 0;
        // Ranged skills are open only to these three professions, and the table is never consulted
        // for them.
        if (skill is "Throwing" or "Shooting")
            return student is Profession.Knight or Profession.Rogue or Profession.MartialArtist ? 210 : 0;
        // Every profession can reach 20 in Lockpicking; a Rogue can reach 210.
        if (skill == "Lockpicking") return student == Profession.Rogue ? 210 : 20;
        // A profession that does not use mana can never learn Casting, whatever its table row
        // holds.
        if (skill == "Casting" && !Catalog.UsesMana(student)) return 0;
        // A skill missing from Adventurer.SkillNames gives index -1 and a ceiling of zero.
        int index = Array.IndexOf(Adventurer.SkillNames, skill);
        return index >= 0 ? ceilings[(int)student][index] : 0;
    }

    /// <summary>Skills this profession can teach; empty means cannot teach another profession.</summary>
    public static string[] Specialties(Profession? teacher) => teacher switch
    {
        Profession.Knight => ["One-hand slash", "Two-hand slash", "Throwing", "Shooting", "Defense", "Shields"],
        Profession.Cleric => ["Casting", "Blunt", "Shields"],
        Profession.Wizard => ["Casting"],
        Profession.Thaumaturge => ["Casting", "Blunt"],
        Profession.Rogue => ["Piercing", "Throwing", "Shooting", "One-hand slash", "Lockpicking"],
        Profession.MartialArtist => ["Unarmed", "Throwing", "Shooting", "Defense", "Blunt"],
        _ => [],
    };

    /// <summary>
    /// Rows follow the integer value of Profession and columns follow the order of
    /// Adventurer.SkillNames. There are six rows of nine, so each profession value must lie from 0
    /// to 5.
    /// </summary>
    static readonly int[][] ceilings =
    [
        [40, 210, 210, 140, 170, 110, 60, 210, 210],
        [180, 60, 40, 60, 190, 40, 70, 170, 170],
        [210, 40, 20, 70, 100, 30, 50, 90, 20],
        [210, 50, 30, 100, 130, 40, 80, 100, 30],
        [30, 170, 70, 210, 90, 210, 130, 160, 70],
        [70, 70, 40, 90, 150, 60, 210, 210, 40],
    ];
}
