/*
 * Writes two indented JSON files: a guide with one entry per catalog class, and
 * training-prices.json in the same directory. Each class entry holds a training ceiling for every
 * skill name. It also lists the class's skills sorted by level, then name, with cast and usage
 * text chosen from each skill's flags.
 */
namespace ProjectLegacy.Simulation.Campaign;

public static class PublicClassGuide
{
    public static void Export(string path)
    {
        // Level is a fixed 21 in every entry; the Cast text checks Magic first, so a magic stance
        // still reads as warm-and-release.
        var data = Catalog.Classes.Select(c => new
        {
            c.Art,
            c.Name,
            c.Description,
            Primary = c.Primary.ToString(),
            Level = 21,
            Mana = Catalog.UsesMana(c.Id),
            TrainingSpecialties = TrainingPolicy.Specialties(c.Id),
            TrainingCeilings = Adventurer.SkillNames.ToDictionary(s => s,
                s => TrainingPolicy.Ceiling(c.Id, s)),
            Skills = Catalog.Skills(c.Id).OrderBy(a => a.Level).ThenBy(a => a.Name).Select(a => new
            {
                a.Name,
                Class = c.Name,
                a.Level,
                Cast = a.Magic ? "warm one turn, then release" :
                    a.Effect == Effect.Stance ? "stance; only one active" : "physical technique",
                Learning = Learning.Source(a).ToString(),
                a.Description,
                a.Cost,
                a.Range,
                a.Power,
                Usage = a.Magic ? "Mana" : "Endurance"
            }).ToArray()
        }).ToArray();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
        // Prices for levels 1 to 21, each given as raw silver and as Money.Format text.
        var prices = Enumerable.Range(1,21).Select(level => new {
            Level=level, Silver=TrainingEconomy.AbilityPrice(level), Price=Money.Format(TrainingEconomy.AbilityPrice(level)) }).ToArray();
        // Written into the same directory as the guide file.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path)!, "training-prices.json"),
            System.Text.Json.JsonSerializer.Serialize(prices, new System.Text.Json.JsonSerializerOptions{WriteIndented=true}));
    }
}
