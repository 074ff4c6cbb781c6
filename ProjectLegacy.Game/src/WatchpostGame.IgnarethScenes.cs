/*
 * Builds fixed Ignareth test scenes and draws some of them. Service scenes clear all creatures and
 * place the hero beside one resident. They open that resident's forge or recovery service and
 * drive its buttons through CampaignClick, checking the results. Presentation scenes check
 * backdrop opacity, sound loading and art atlases, then set the hero's depth and tile for a view.
 * Placement always writes Depth and Position through reflection and then calls
 * RefreshOnlineVision. The shared modal string decides which service panel is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;
using GameLaunch = Microsoft.Xna.Framework.Game;
using System.Text.Json;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame
{
	/// <summary>
	/// Returns false for unknown scenes so the caller can try other setups. Any failed Verify
	/// throws InvalidOperationException carrying its description.
	/// </summary>
	private bool SetupIgnarethServiceScene(string scene)
	{
		if (!IgnarethServiceScenes.Contains(scene))
		{
			return false;
		}
		var world = campaign;
		foreach (var area in world.Regions)
		{
			// Clearing mobs in every region keeps creatures out of the staged services.
			area.Mobs.Clear();
		}
		cursorItem = null;
		modal = "";
		sidebarTab = 0;
		frontError = "";
		// check counts passed Verify calls for the closing console line.
		var check = 0;
		void Verify(bool success, string description)
		{
			if (!success)
			{
				throw new InvalidOperationException(description);
			}
			check++;
		}
		// The inn scene uses region 0; every other service scene uses region 27.
		var depth = scene == "ignareth-inn" ? 0 : 27;
		// Forge and torvin use the smith, and any other scene in the set (recovery, collection)
		// uses the recovery resident.
		var role = scene == "ignareth-inn" ? "ignareth-bard"
			: scene is "ignareth-forge" or "ignareth-torvin" ? "ignareth-smith"
			: "ignareth-recovery";
		// Single throws unless exactly one resident in that region has the role.
		var npc = world.Regions[depth].Residents.Single(resident => resident.Role == role);
		// Scans a 5-wide, 3-tall block around the resident, rows from dy = -1 downward. It keeps
		// open tiles in the resident's row or column at distance 1 to 2. For a resident at
		// (10,10), (10,9) is tried first. First throws if none qualifies.
		var position = Enumerable.Range(-1, 3)
			.SelectMany(dy => Enumerable.Range(-2, 5).Select(dx => new Tile(npc.Position.X + dx, npc.Position.Y + dy)))
			.First(tile => (tile.X == npc.Position.X || tile.Y == npc.Position.Y)
				&& CampaignWorld.Distance(tile, npc.Position) is > 0 and <= 2
				&& world.Regions[depth].Open(tile));
		// Depth and Position are written through reflection, like SetHeroFunds, before vision is
		// recomputed.
		typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(world, depth);
		typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, position);
		world.RefreshOnlineVision();
		frontError = world.ReleaseFront();
		BeginConversation(npc);
		// The inn starts the bard's conversation, then moves the hero to (27,28) and forces the
		// survey map on. Clearing modal leaves the map view instead of the dialogue.
		if (scene == "ignareth-inn")
		{
			typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, new Tile(27, 28));
			worldZoomIndex = 0;
			if (!world.RevealMap)
			{
				world.ToggleSurvey();
			}
			world.RefreshOnlineVision();
			modal = "";
			return true;
		}
		if (scene == "ignareth-torvin")
		{
			modal = "merchant";
			return true;
		}
		if (scene == "ignareth-forge")
		{
			// Resets the bag to known materials and funds to 45000 carried and 0 banked, so the
			// fee check is exact.
			world.Hero.Bag.Clear();
			world.Hero.Bag["ever-molten-core"] = 3;
			world.Hero.Bag["salamander-scales"] = 36;
			world.Hero.Bag["obsidian-shards"] = 30;
			world.Hero.Bag["vharaxis-hide"] = 1;
			SetHeroFunds(45000, 0);
			SelectConversationTopic(world.ConversationTopics(npc).Single(topic => topic.Id == "ignareth-open-forge"));
			Verify(modal == "mountain forge", "discovered forge topic opens its own service");
			var recipe = world.IgnarethAvailableRecipes.First();
			CampaignClick(IgnarethServiceAction(0).Center, 1);
			// Expects one crafted item and 40500 coins, so the first recipe's fee must be 4500
			// taken from carried coins.
			Verify(world.Hero.Bag.GetValueOrDefault(recipe.Item) == 1 && world.Hero.Coins == 40500, "forge click consumes fee and creates shown item");
			frontError = world.ReleaseFront();
			serviceFeedback = "";
		}
		else
		{
			// The remote corpse is placed in region 29 and owned by the hero at level 18, holding
			// three item kinds.
			var loot = LootLifetime.Timed(92001, new Tile(36, 24), $"{world.Hero.Name}'s fallen pack", LootOrigin.Dropped, "", 350);
			typeof(GroundLoot).GetProperty(nameof(GroundLoot.RecoveryOwner))!.SetValue(loot, world.Hero.Name);
			typeof(GroundLoot).GetProperty(nameof(GroundLoot.RecoveryLevel))!.SetValue(loot, 18);
			loot.Items["flameforged-blade"] = 1;
			loot.Items["forgegrip-gloves"] = 1;
			loot.Items["balm"] = 5;
			world.Regions[29].Loot.Add(loot);
			// 120 carried against 3000 banked, so the check below proves the fee is paid from the
			// bank.
			SetHeroFunds(120, 3000);
			SelectConversationTopic(world.ConversationTopics(npc).Single(topic => topic.Id == "ignareth-open-recovery"));
			Verify(modal == "ashrunner recovery" && world.IgnarethRecoveryCases.Count == 1, "recovery topic lists owned remote corpse");
			// Snapshot of the listed cases, so the charged fee can be compared with the one shown.
			displayedRecoveryCases = world.IgnarethRecoveryCases.ToArray();
			if (scene == "ignareth-collection")
			{
				var before = displayedRecoveryCases[0].Fee;
				CampaignClick(IgnarethServiceAction(0).Center, 1);
				frontError = world.ReleaseFront();
				// Expects all three item kinds recovered, the bank reduced by exactly the shown
				// fee and the case list empty.
				Verify(world.IgnarethRecoveredItems.Count == 3 && world.Hero.BankCoins == 3000 - before && world.IgnarethRecoveryCases.Count == 0,
					"recovery button moves actual contents and charges displayed fee");
				// This click at (500,220) must switch ignarethCollectionTab on after the retrieval
				// list is emptied.
				CampaignClick(new Point(500, 220), 2);
				Verify(ignarethCollectionTab, "collection tab is independent from retrieval list");
				serviceFeedback = "";
			}
		}
		// Parks the pointer outside the service rows and drops text focus after the scripted
		// clicks.
		pointerPosition = new Point(1200, 850);
		textFocus = "";
		Console.WriteLine($"Ignareth service UI: {scene}: {check} checks passed.");
		return true;
	}
	/// <summary>
	/// Rows are 101 pixels apart from y 285. The action button sits inside each row, e.g. index 1
	/// spans x 825 to 1062 at y 415.
	/// </summary>
	static Rectangle IgnarethServiceRow(int index) => new(170, 285 + index * 101, 910, 92);
	static Rectangle IgnarethServiceAction(int index) => new(825, 314 + index * 101, 237, 39);
	/// <summary>
	/// Sets the hero's carried and banked coins directly; both setters are internal to the library,
	/// so they are written through reflection like the scene's other placements.
	/// </summary>
	void SetHeroFunds(long coins, long bank)
	{
		typeof(Adventurer).GetProperty(nameof(Adventurer.Coins))!.SetValue(campaign.Hero, coins);
		typeof(Adventurer).GetProperty(nameof(Adventurer.BankCoins))!.SetValue(campaign.Hero, bank);
	}
	/// <summary>
	/// Matches the two modal names set by OpenIgnarethService.
	/// </summary>
	bool IgnarethServiceOpen => modal is "mountain forge" or "ashrunner recovery";
	/// <summary>
	/// Resets page, tab and feedback, then refreshes recovery quotes so the list shows current
	/// fees.
	/// </summary>
	void OpenIgnarethService(bool recovery)
	{
		modal = recovery ? "ashrunner recovery" : "mountain forge";
		ignarethServicePage = 0;
		ignarethCollectionTab = false;
		serviceFeedback = "";
		campaign.RefreshIgnarethRecoveryQuotes();
	}
	private bool SetupIgnarethPresentationScene(string scene)
	{
		// The stored scene is read by DrawIgnarethPresentationScene; null there means no
		// presentation override.
		ignarethPresentationScene = IgnarethPresentationScenes.Contains(scene) ? scene : null;
		if (ignarethPresentationScene is null)
		{
			return false;
		}
		var world = campaign;
		modal = "";
		sidebarTab = 3;
		// Visual-fix scenes are handled elsewhere and skip every check below.
		if (SetupIgnarethVisualFixScene(scene)) return true;
		if (scene == "ignareth-legacy-startup")
		{
			world.Map.Mobs.Clear();
			// Needs two free visible open tiles at distance 2 to 3, with no resident or guard on
			// them.
			var victims = world.Visible.Where(tile => world.Map.Open(tile)
				&& CampaignWorld.Distance(tile, world.Position) is >= 2 and <= 3
				&& !world.Map.Residents.Any(n => n.Position == tile)
				&& !world.Map.Guards.Any(g => g.Position == tile)).Take(2).ToArray();
			if (victims.Length != 2) throw new InvalidOperationException("Legacy rendering fixture needs two visible actors.");
			for (var index = 0; index < victims.Length; index++)
			{
				// Each wolf is serialized to a JSON node and edited like an old save. Every
				// Ignareth-prefixed property is removed, and the second wolf also gets three of
				// them as explicit nulls. It is then deserialized into the map.
				var node = System.Text.Json.JsonSerializer.SerializeToNode(new Creature { Id = 99800 + index, Kind = "wolf", Name = "Legacy saved wolf" }, StateCodec.Options)!.AsObject();
				foreach (var key in new[] { "Position", "Home", "Telegraph" }) node[key] = System.Text.Json.JsonSerializer.SerializeToNode(victims[index], StateCodec.Options);
				node["Health"] = 40; node["MaxHealth"] = 75; node["Clock"] = 1000; node["State"] = System.Text.Json.JsonSerializer.SerializeToNode(Behavior.WindingUp, StateCodec.Options);
				foreach (var key in node.Select(p => p.Key).Where(k => k.StartsWith("Ignareth")).ToArray()) node.Remove(key);
				if (index == 1) foreach (var key in new[] { "IgnarethMarkers", "IgnarethAttack", "IgnarethBurnOwner" }) node[key] = null;
				world.Map.Mobs.Add(System.Text.Json.JsonSerializer.Deserialize<Creature>(node, StateCodec.Options)!);
			}
			world.RefreshOnlineVision();
			Console.WriteLine("Legacy startup fixture: native renderer receives missing-field and explicit-null saved creatures.");
			return true;
		}
		var backdropMap = world.Regions[28];
		var backdropTile = new Tile(27, 39);
		// Tile (27,39) in region 28 must count as backdrop yet stay blocked and not see-through.
		if (!IsIgnarethBackdrop(backdropMap, backdropTile) || backdropMap.Open(backdropTile) || backdropMap.SeeThrough(backdropTile))
		{
			throw new InvalidOperationException("Cliff backdrop must preserve collision and combat opacity.");
		}
		foreach (var (regionIndex, tile) in new[] { (27, new Tile(12, 43)), (28, new Tile(18, 35)), (29, new Tile(37, 19)) })
		{
			if (IsIgnarethBackdrop(world.Regions[regionIndex], tile) || world.Regions[regionIndex].SeeThrough(tile)) throw new InvalidOperationException("House walls and forge pillars must stay opaque.");
		}
		// Region 26 (1,1) and floor (27,41) must not be backdrop, while outdoor lava at (39,29)
		// must be.
		if (IsIgnarethBackdrop(world.Regions[26], new Tile(1, 1)) || IsIgnarethBackdrop(backdropMap, new Tile(27, 41)) || !IsIgnarethBackdrop(backdropMap, new Tile(39, 29)))
		{
			throw new InvalidOperationException("Backdrop must cover outdoor lava, never cave or walkable floor.");
		}
		Console.WriteLine("Ignareth backdrop: cliff/lava presentation preserves server sight, collision and structural opacity.");
		// The sound count is only checked when audio is loaded; exactly 36 "ignareth-" keys are
		// required.
		if (!mutedAudio && !bypassAudio && !bypassAmbience)
		{
			var soundCount = regionalAudio.Keys.Count(key => key.StartsWith("ignareth-", StringComparison.Ordinal));
			if (soundCount != 36) throw new InvalidOperationException("Ignareth native sound load: expected 36, got " + soundCount);
			Console.WriteLine("Ignareth native PCM decode: all 36 sounds loaded.");
		}
		// Every creature, item and armor key must resolve to a cut whose atlas is loaded, or setup
		// throws.
		foreach (var key in IgnarethIllustrations.CreatureKeys)
		{
			var cut = IgnarethIllustrations.Creature(key);
			if (cut is null || !campaignArt.ContainsKey(cut.Atlas)) throw new InvalidOperationException("Missing Ignareth creature: " + key);
		}
		foreach (var key in IgnarethIllustrations.ItemKeys.Concat(IgnarethIllustrations.ArmorKeys))
		{
			var cut = IgnarethIllustrations.Item(key);
			if (cut is null || !campaignArt.ContainsKey(cut.Atlas)) throw new InvalidOperationException("Missing Ignareth item: " + key);
		}
		if (scene.StartsWith("ignareth-rig"))
		{
			// A "wizard" suffix equips robe and staff, any other rig scene cuirass and blade; head
			// and arms are emptied.
			world.Hero.Gear["Chest"] = scene.EndsWith("wizard") ? "everburning-robe" : "wyrmforged-cuirass";
			world.Hero.Gear["Main hand"] = scene.EndsWith("wizard") ? "everburning-staff" : "flameforged-blade";
			world.Hero.Gear["Head"] = null;
			world.Hero.Gear["Arms"] = null;
		}
		// Atlas and rig scenes keep the hero in place, since DrawIgnarethPresentationScene draws
		// them whole.
		if (scene is "ignareth-creatures" or "ignareth-items" || scene.StartsWith("ignareth-rig"))
		{
			return true;
		}
		// Unknown presentation scenes fall through to region 26.
		var region = scene == "ignareth-base" ? 27
			: scene == "ignareth-terraces" ? 28
			: scene == "ignareth-shelf" ? 29
			: scene == "ignareth-rim" ? 30
			: 26;
		var map = world.Regions[region];
		// Region 27 aims at (12,47). Regions 29 and up aim at the first kharzun or vharaxis,
		// shifted one tile left and one down; First throws if neither is present. Others aim at
		// the map centre.
		var desired = region == 27
			? new Tile(12, 47)
			: region >= 29
				? map.Mobs.First(m => m.Kind is "kharzun" or "vharaxis").Position
			: new Tile(map.Width / 2, map.Height / 2);
		if (region >= 29) desired = new Tile(desired.X - 1, desired.Y + 1);
		// Picks the interior tile nearest the target that is open and free of living mobs. OrderBy
		// is stable, so ties keep x-then-y scan order.
		var position = Enumerable.Range(1, map.Width - 2)
			.SelectMany(x => Enumerable.Range(1, map.Height - 2).Select(y => new Tile(x, y)))
			.Where(t => map.Open(t) && !map.Mobs.Any(m => m.Alive && m.Occupies(t)))
			.OrderBy(t => CampaignWorld.Distance(t, desired))
			.First();
		typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Depth))!.SetValue(world, region);
		typeof(CampaignWorld).GetProperty(nameof(CampaignWorld.Position))!.SetValue(world, position);
		if (!world.RevealMap) world.ToggleSurvey();
		// Marks every tile of the region explored.
		for (var y = 0; y < map.Height; y++)
		{
			for (var x = 0; x < map.Width; x++)
			{
				map.Explored.Add(new Tile(x, y));
			}
		}
		world.RefreshOnlineVision();
		Console.WriteLine("Ignareth presentation assets: 40 semantic cuts valid; scene " + scene);
		return true;
	}
	private bool DrawIgnarethPresentationScene()
	{
		if (ignarethPresentationScene?.StartsWith("ignareth-fire-") == true)
		{
			for (var index = 0; index < ignarethImpacts.Count; index++)
			{
				// Re-running this on each draw pins every impact 0.34 seconds into its animation.
				ignarethImpacts[index] = ignarethImpacts[index] with { Started = uiTime - .34 };
			}
		}
		if (ignarethPresentationScene?.StartsWith("ignareth-rig") == true)
		{
			DrawRigValidation();
			return true;
		}
		// Returns false for other scenes so normal drawing continues.
		if (ignarethPresentationScene is not "ignareth-creatures" and not "ignareth-items") return false;
		var creatures = ignarethPresentationScene == "ignareth-creatures";
		Text(creatures ? "IGNARETH / ORIGINAL CREATURE ATLAS" : "IGNARETH / FORGE AND LEGENDARY TREASURES", 25, 18, gold, 1.1f);
		var keys = creatures ? IgnarethIllustrations.CreatureKeys : IgnarethIllustrations.ItemKeys.Concat(IgnarethIllustrations.ArmorKeys).ToArray();
		// Creatures use 4 columns of 312 pixels, items 6 of 208, both 207 tall. Item index 5 lands
		// at x 1057, y 60, and creature index 5 at x 329, y 267.
		var columns = creatures ? 4 : 6;
		var cardWidth = creatures ? 312 : 208;
		var cardHeight = creatures ? 207 : 207;
		for (var index = 0; index < keys.Length; index++)
		{
			var destination = new Rectangle(17 + index % columns * cardWidth, 60 + index / columns * cardHeight, cardWidth - 8, cardHeight - 8);
			Panel(destination);
			if (creatures) Illustration(IgnarethIllustrations.Creature(keys[index])!, new Rectangle(destination.X + 16, destination.Y + 5, cardWidth - 42, cardHeight - 47));
			else DrawIgnarethArtwork(keys[index], new Rectangle(destination.X + 22, destination.Y + 8, cardWidth - 52, cardHeight - 50));
			// The label drops the "ignareth-" prefix.
			Text(keys[index].Replace("ignareth-", ""), destination.X + 8, destination.Y + cardHeight - 31, ink, .55f);
		}
		return true;
	}
}
