/*
 * Builds named presentation fixtures, draws sprite-contrast sheets and tracks which thing in the
 * world is selected. SetupStoryScene rearranges campaign state for a scene name and often ends by
 * calling SelectWorldObject. That method hit-tests a visible tile in a fixed order (online peer,
 * resident, mob, pet, guard, object) and stores the choice through RememberSelection.
 * InspectionTile later resolves the stored selection against the current world and depth,
 * returning null once it is gone or out of sight. The pet HUD draws and takes clicks only while
 * the pet has health and time remaining.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using System.Text.Json;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
  /// <summary>
  /// An unknown name clears storyVisualScene and returns false. Otherwise the hero is first placed
  /// at tile (40,45) with 0 as the second argument, and a matching branch may then move the hero
  /// again.
  /// </summary>
  bool SetupStoryScene(string scene)
  {
    storyVisualScene = StoryScenes.Contains(scene) ? scene : null;
    if (storyVisualScene == null) return false;
    ClearInspectionTarget();
    PlaceHero(new Tile(40, 45), 0);
    if (scene.StartsWith("veilbinder"))
    {
      // Veilbinder scenes replace the whole campaign with a freshly built CampaignWorld. Scenes
      // ending in "after" also buy one starterbag and throw if that purchase is refused.
      campaign = new CampaignWorld(choice, 731, true);
      var veilbinder = campaign.Map.Residents.Single(n => n.Role == "veilbinder");
      PlaceHero(campaign.Map.VaultFace(veilbinder).First(), 0);
      InteractCampaign(veilbinder);
      if (scene.EndsWith("after") && !campaign.Buy("starterbag", 1)) throw new InvalidOperationException("Veilbinder native fixture purchase failed.");
    }
    else if (scene == "target-npc")
    {
      var npc = campaign.Map.Residents.First(n => n.Service == Service.Citizen);
      PlaceHero(campaign.Map.VaultFace(npc).First(), 0);
      SelectWorldObject(npc.Position, false);
    }
    else if (scene == "target-enemy")
    {
      var enemy = campaign.Map.Mobs.First(m => m.Kind == "bee");
      PlaceHero(enemy.Position, 0);
      SelectWorldObject(enemy.Position, false);
    }
    else if (scene == "target-pet")
    {
      var pet = new SummonedPet { Name = "Veil companion", Region = 0, Position = new Tile(41, 45), Health = 140, Remaining = 300, Power = 25, Clock = 1000 };
      // Pet is assigned through reflection on the Pet property. If that property were absent, the
      // null-forgiving access would end in a NullReferenceException.
      typeof(CampaignWorld).GetProperty("Pet")!.SetValue(campaign, pet);
      SelectWorldObject(pet.Position, false);
    }
    else if (scene == "target-landmark")
    {
      var site = campaign.Map.StorySites.First();
      PlaceHero(site.Position, 0);
      SelectWorldObject(site.Position, false);
    }
    else if (scene == "story-offer" || scene == "story-journal")
    {
      var sage = campaign.Map.Residents.Single(n => n.Name == "Sage Elowen");
      PlaceHero(campaign.Map.VaultFace(sage).First(), 0);
      OpenResidentConversation(sage);
      if (scene == "story-journal")
      {
        // Adds the first five catalog quests that have at least one step, then opens the journal
        // over the conversation.
        foreach (var quest in QuestCatalog.All.Where(q => q.Steps.Length > 0).Take(5)) campaign.AcceptedQuests.Add(quest.Id);
        modal = "journal";
      }
    }
    else if (scene.StartsWith("dark-") || scene == "palace-survey")
    {
      // "palace-survey" uses region 19 and every "dark-" scene uses region 18; the hero stands on
      // that region's first story site.
      var depth = scene == "palace-survey" ? 19 : 18;
      var site = campaign.Regions[depth].StorySites.First();
      PlaceHero(site.Position, depth);
      // Turns survey off when RevealMap is already set, so the later toggle for names ending in
      // "survey" starts from a known state.
      if (campaign.RevealMap) campaign.ToggleSurvey();
      // Every dark scene except "dark-unlit" gets one lantern in the bag and lights it.
      if (scene != "dark-unlit") { campaign.Hero.Bag["lantern"] = 1; campaign.LightLantern(); }
      if (scene.EndsWith("survey")) campaign.ToggleSurvey();
      sidebarTab = 3;
    }
    else if (scene == "town-eleven" || scene == "fountain-motion")
    {
      // "town-eleven" uses zoom index 0 and "fountain-motion" uses 1.
      worldZoomIndex = scene == "town-eleven" ? 0 : 1;
      PlaceHero(new Tile(38, 45), 0);
    }
    // Setting this one unit behind uiTime makes anything timed from parchmentOpened start as if
    // already in progress.
    parchmentOpened = uiTime - 1;
    Console.WriteLine("Story presentation fixture: " + scene);
    return true;
  }

  /// <summary>
  /// Handles only "contrast-" scenes and returns false for all others. Regions are picked by flag,
  /// and any other suffix picks regions with none of the three flags. Only the first mob of each
  /// Kind, in region order, is kept.
  /// </summary>
  bool DrawStoryVisualScene()
  {
    var scene = storyVisualScene;
    if (scene == null || !scene.StartsWith("contrast-")) return false;

    var pairs = campaign.Regions
        .Where(r => scene == "contrast-frost" ? r.FrostLand :
                    scene == "contrast-mire" ? r.MireLand :
                    scene == "contrast-dark" ? r.DarkLand :
                    !r.FrostLand && !r.MireLand && !r.DarkLand)
        .SelectMany(r => r.Mobs.Select(m => (Region: r, Target: m)))
        .GroupBy(pair => pair.Target.Kind)
        .Select(g => g.First())
        .ToArray();

    // The grid has four columns, so rows are the ceiling of pairs/4. For example, 10 pairs give 3
    // rows and min(206, 270) = 206 px; 20 pairs give 5 rows and 162 px. Max guards against zero
    // pairs.
    int rowsPerColumn = (pairs.Length + 3) / 4;
    int rowHeight = Math.Min(206, 810 / Math.Max(1, rowsPerColumn));
    // Skips the nine characters of "contrast-", so "contrast-frost" becomes "FROST".
    Text("SPRITE CONTRAST / " + scene[9..].ToUpperInvariant(), 25, 20, gold, 1.1f);

    for (int i = 0; i < pairs.Length; i++)
    {
      var (region, creature) = pairs[i];
      int column = i % 4;
      int row = i / 4;
      int x0 = 18 + column * 314;
      int y0 = 65 + row * rowHeight;

      // Draws a 3×2 patch of 96-px cells starting at the creature's tile; a 206-px row makes each
      // cell 83 px tall. The ground kind always comes from the creature's own tile.
      for (int dy = 0; dy < 2; dy++)
      {
        for (int dx = 0; dx < 3; dx++)
        {
          var tile = new Tile(creature.Position.X + dx, creature.Position.Y + dy);
          var rect = new Rectangle(x0 + dx * 96, y0 + dy * (rowHeight - 40) / 2, 96, (rowHeight - 40) / 2);
          DrawModernGround(region, tile, rect, region.At(creature.Position));
          // The dungeon floor overlay applies only to depths 1–17 that are neither frost nor mire,
          // excluding depths 2, 5, 6 and 14.
          if (region.Depth > 0 && region.Depth < 18 && !region.FrostLand && !region.MireLand &&
              region.Depth is not (2 or 5 or 6 or 14)) DrawDungeonFloor(region, tile, rect);
        }
      }

      // readableActor is true only for this single creature draw.
      readableActor = true;
      DrawTargetCreature(creature, new Rectangle(x0 + 96, y0 + 4, 90, rowHeight - 50));
      readableActor = false;
      Text(creature.Kind + " / " + region.Name, x0 + 2, y0 + rowHeight - 30, ink, 0.58f);
    }
    return true;
  }

  /// <summary>
  /// For anyone other than the hero, returns the online peer with that name, or null if none
  /// matches. For the hero, builds an appearance from the campaign, with the gear dictionary
  /// copied.
  /// </summary>
  PlayerAppearance? InspectedPlayer()
  {
    var world = campaign;
    var hero = world.Hero;
    if (selectedPlayer != hero.Name)
      return onlinePeers.FirstOrDefault(p => p.Name == selectedPlayer);
    return new PlayerAppearance(hero.Name, world.Position, world.Facing, hero.Class, hero.Level,
        hero.Body, hero.Portrait, new Dictionary<string, string>(hero.Gear),
        ItemCatalog.Visual(hero.Gear.GetValueOrDefault("Main hand")),
        ItemCatalog.Visual(hero.Gear.GetValueOrDefault("Off hand")),
        world.GmSkin, onlineRank);
  }

  /// <summary>
  /// Shown only for a selected, non-spirit player who is not the hero and not already a party
  /// member.
  /// </summary>
  bool ShowTargetInvite => selectedKind == SelectedKind.Player &&
      InspectedPlayer() is { Spirit: false } peer && peer.Name != campaign.Hero.Name &&
      partyView.Members.All(m => m.Name != peer.Name);
  /// <summary>
  /// An invite needs no pending outgoing invitation to that player, fewer than four members, and
  /// either no leader ("") or the hero as leader.
  /// </summary>
  bool CanTargetInvite => !OutgoingInvitationPending(selectedPlayer) &&
      partyView.Members.Length < 4 &&
      (partyView.Leader == "" || partyView.Leader == campaign.Hero.Name);

  /// <summary>
  /// Both button helpers take indices 0–2, laid out left to right.
  /// </summary>
  static Rectangle PetOrderButton(int index) => new(838 + index * 125, 826, 120, 32);
  static Rectangle PetHudButton(int index) => new(375 + index * 132, 781, 126, 24);
  bool PetHudVisible
  {
    get { var pet = campaign?.Pet; return pet != null && pet.Health > 0 && pet.Remaining > 0; }
  }

  void DrawPetHud()
  {
    if (!PetHudVisible) return;
    var pet = campaign.Pet!;
    Panel(new Rectangle(40, 777, 736, 30));
    Button(new Rectangle(48, 781, 320, 24), "COMPANION · " + pet.Order.ToString().ToUpperInvariant(), selectedKind == SelectedKind.Pet, 0.72f);
    string[] labels = ["FOLLOW", "STAY", "ATTACK"];
    for (int i = 0; i < 3; i++)
      Button(PetHudButton(i), labels[i], (int)pet.Order == i, 0.75f);
  }

  bool ClickPetHud(Point p)
  {
    // Clicks are ignored while any modal is open.
    if (!PetHudVisible || modal != "") return false;
    if (new Rectangle(48, 781, 320, 24).Contains(p))
    {
      RememberSelection(SelectedKind.Pet, campaign.Pet!.Position);
      return true;
    }
    for (int i = 0; i < 3; i++)
    {
      if (!PetHudButton(i).Contains(p)) continue;
      // The button index is cast straight to CompanionOrder. On refusal, the last campaign message
      // (or a fallback) is shown, and success clears it. Either way the click is consumed.
      bool accepted = campaign.CommandPet((CompanionOrder)i);
      if (!accepted)
        frontError = campaign.Messages.LastOrDefault() ?? "Choose a visible enemy first.";
      else
        frontError = "";
      return true;
    }
    return false;
  }

  /// <summary>
  /// Leaves selectedPlayer, the stored tile and the guard fields untouched; only the kind makes
  /// them inactive.
  /// </summary>
  void ClearInspectionTarget()
  {
    selectedKind = SelectedKind.None;
    selectedResident = null;
    targetPickerTile = null;
    campaign?.ClearTarget();
  }

  /// <summary>
  /// Storing the world and depth lets InspectionTile drop the selection after the campaign is
  /// replaced or the region changes. Any kind other than creature or pet also clears the combat
  /// target.
  /// </summary>
  void RememberSelection(SelectedKind kind, Tile tile)
  {
    selectionWorld = campaign;
    selectionRegion = campaign.Depth;
    selectedKind = kind;
    selectedObjectTile = tile;
    sidebarTab = 1;
    campaign.CancelMove();
    if (kind != SelectedKind.Creature && kind != SelectedKind.Pet) campaign.ClearTarget();
  }

  /// <summary>
  /// The resident is fetched again by index, and the guard by post (first living one), so replaced
  /// objects are still found.
  /// </summary>
  Tile? InspectionTile()
  {
    var world = campaign;
    if (selectionWorld != world || selectionRegion != world.Depth) return null;
    if (selectedKind == SelectedKind.Resident && selectedResidentIndex >= 0 && selectedResidentIndex < world.Map.Residents.Count)
      selectedResident = world.Map.Residents[selectedResidentIndex];
    if (selectedKind == SelectedKind.Guard && selectedGuardPost is { } post)
      selectedGuard = world.Map.Guards.FirstOrDefault(guard => guard.Post == post && guard.Health > 0);
    // A vault resident resolves to the first visible VaultFace tile instead of its own position.
    var target = selectedKind switch
    {
      SelectedKind.Resident when selectedResident != null && world.Map.Residents.Contains(selectedResident) =>
          selectedResident.Service == Service.Vault ? world.Map.VaultFace(selectedResident).Where(world.Visible.Contains).Select(t => (Tile?)t).FirstOrDefault() : selectedResident.Position,
      SelectedKind.Creature => world.Map.Mobs.FirstOrDefault(m => m.Id == selectedCreatureId && m.Alive)?.Position,
      SelectedKind.Player => InspectedPlayer()?.Position,
      SelectedKind.Pet when world.Pet is { } pet && pet.Health > 0 && pet.Region == world.Depth => pet.Position,
      SelectedKind.Guard when selectedGuard is { Health: > 0 } guard && world.Map.Guards.Contains(selectedGuard) => guard.Position,
      SelectedKind.Object when world.Map.At(selectedObjectTile) is Ground.Monument or Ground.GuardTower ||
          world.Map.Exits.ContainsKey(selectedObjectTile) || world.StorySiteAt(selectedObjectTile) is not null => selectedObjectTile,
      _ => null
    };
    // A creature overrides the switch result: it counts as visible when any tile of its footprint
    // is visible, not only its position.
    if (selectedKind == SelectedKind.Creature)
      return world.Map.Mobs.FirstOrDefault(m => m.Id == selectedCreatureId && m.Alive &&
          m.Footprint().Any(world.Visible.Contains))?.Position;
    return target is Tile visible && world.Visible.Contains(visible) ? visible : null;
  }

  /// <summary>
  /// Returns false for tiles the hero cannot see. On a peer, a double-click activates only for
  /// spirits or when both sides are in the sparring room.
  /// </summary>
  bool SelectWorldObject(Tile tile, bool doubleClick)
  {
    var world = campaign;
    if (!world.Visible.Contains(tile)) return false;
    if (onlinePeers.FirstOrDefault(p => p.Position == tile) is { } peer)
    {
      selectedPlayer = peer.Name;
      RememberSelection(SelectedKind.Player, tile);
      if (doubleClick && (peer.Spirit || (world.Map.InSparringRoom(world.Position) && world.Map.InSparringRoom(tile))))
        ActivateInspectionTarget();
      return true;
    }
    if (world.ResidentAt(tile) is { } resident)
    {
      selectedResident = resident;
      selectedResidentIndex = world.Map.Residents.IndexOf(resident);
      RememberSelection(SelectedKind.Resident, tile);
      if (doubleClick) ActivateInspectionTarget();
      return true;
    }
    if (world.EnemyAt(tile) is { } mob)
    {
      selectedCreatureId = mob.Id;
      RememberSelection(SelectedKind.Creature, tile);
      world.SelectTarget(mob.Id);
      // Several living mobs on one tile open the target picker for that tile.
      if (world.Map.Mobs.Count(m => m.Alive && m.Occupies(tile)) > 1) targetPickerTile = tile;
      // A double-click attacks at once and calls Reject when the attack is refused.
      if (doubleClick && !world.Attack(tile)) Reject();
      return true;
    }
    if (world.Pet is { } pet && pet.Region == world.Depth && pet.Position == tile)
    {
      // Loot lying under the pet makes this return false without selecting the pet.
      if (world.Map.Loot.Any(l => l.Position == tile)) return false;
      RememberSelection(SelectedKind.Pet, tile);
      return true;
    }
    if (world.Map.Guards.Any(g => g.Health > 0 && g.Position == tile))
    {
      selectedGuard = world.Map.Guards.First(g => g.Health > 0 && g.Position == tile);
      selectedGuardPost = selectedGuard.Post;
      RememberSelection(SelectedKind.Guard, tile);
      return true;
    }
    if (world.Map.At(tile) is Ground.Monument or Ground.GuardTower
        || world.Map.Exits.ContainsKey(tile) || world.StorySiteAt(tile) is not null)
    {
      RememberSelection(SelectedKind.Object, tile);
      if (doubleClick) ActivateInspectionTarget();
      return true;
    }
    return false;
  }

  /// <summary>
  /// Any service not listed, including Citizen, gets "TALK".
  /// </summary>
  static string ResidentAction(Resident resident) => resident.Service switch
  {
    Service.Merchant => "TRADE",
    Service.Trainer => "TRAIN",
    Service.Healer => "HEAL",
    Service.Banker => "BANK",
    Service.Vault => "OPEN VAULT",
    Service.Tanner => "CRAFT",
    _ => "TALK"
  };
}
