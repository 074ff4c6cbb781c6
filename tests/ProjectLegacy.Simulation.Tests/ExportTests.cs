using System.Text.Json;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;

namespace ProjectLegacy.Simulation.Tests;

/// <summary>The two exports the game's command line writes.</summary>
public class ExportTests
{
    static string Folder() => Directory.CreateTempSubdirectory("plsim-").FullName;

    [Fact]
    public void ItemCatalogueWritesOneRowPerItemIntoANewFolder()
    {
        var path = Path.Combine(Folder(), "docs", "codex.html");
        ItemCatalogue.Export(path);
        var html = File.ReadAllText(path);
        Assert.StartsWith("<!", html.TrimStart());
        Assert.Contains(Catalog.Items["starterbag"].Name, html);
        Assert.Equal(Catalog.Items.Values.Count(i => i.DefinitionId is null), html.Split("<tr data-category=").Length - 1);
    }

    [Fact]
    public void PublicClassGuideWritesClassesAndTrainingPrices()
    {
        var dir = Path.Combine(Folder(), "website", "data");
        PublicClassGuide.Export(Path.Combine(dir, "classes.json"));
        using var classes = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "classes.json")));
        Assert.Equal(Catalog.Classes.Length, classes.RootElement.GetArrayLength());
        Assert.All(classes.RootElement.EnumerateArray(), c => Assert.Equal(21, c.GetProperty("Level").GetInt32()));
        using var prices = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "training-prices.json")));
        Assert.Equal(21, prices.RootElement.GetArrayLength());
        Assert.Equal(TrainingEconomy.AbilityPrice(1), prices.RootElement[0].GetProperty("Silver").GetInt64());
    }
}
