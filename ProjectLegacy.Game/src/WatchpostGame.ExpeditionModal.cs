/*
 * Draws the bodies of the settings, journal and tanner modal windows and handles their clicks,
 * plus a set of art helpers (frost creatures, corpses, sanctuary props, a ring ornament, the realm
 * heading, the skills panel), chat formatting and a command-line smoke driver. Each Draw branch
 * has a matching Click branch that tests the same hard-coded rectangles, so moving a button in one
 * means moving it in the other. The two share state through fields such as modal, settingsTab,
 * bindingCapture and journalSelection: clicks set them and the next draw reads them.
 */
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace ProjectLegacy.Game;

public sealed partial class WatchpostGame : Microsoft.Xna.Framework.Game
{
    /// <summary>
    /// Returns true after drawing one of the three modals this method knows, and false for any
    /// other modal value so nothing is drawn here.
    /// </summary>
    bool DrawExpeditionModal()
    {
        var w = campaign;
        if (modal == "settings")
        {
            // A tab is highlighted when settingsTab equals its index, and ClickExpeditionModal
            // uses the same four rectangles.
            Button(new(170, 190, 180, 38), "AUDIO", settingsTab == 0, 0.85f);
            Button(new(365, 190, 220, 38), "KEYBOARD", settingsTab == 1, 0.85f);
            Button(new(600, 190, 180, 38), "DISPLAY", settingsTab == 2, 0.85f);
            Button(new(795, 190, 180, 38), "ITEMS", settingsTab == 3, 0.85f);
            // Tab 1 and any other settingsTab value fall through to the keyboard bindings view.
            if (settingsTab == 0) DrawAudioWindow();
            else if (settingsTab == 2) DrawZoomSettings();
            else if (settingsTab == 3) DrawItemPreferences();
            else
            {
                Text("Click a binding, then press a new key.", 170, 247, ink, 0.9f);
                var bindings = keyBindings.ToArray();
                for (int i = 0; i < bindings.Length; i++)
                {
                    // Bindings are laid out six per column, with columns 460 px apart and rows 58
                    // px apart; for example, i = 7 gives column 1 and row 1, so x = 630 and y =
                    // 358.
                    int x = 170 + i / 6 * 460, y = 300 + i % 6 * 58;
                    Text(bindings[i].Key == "Reply" ? "Reply to last tell" : bindings[i].Key, x, y + 10, ink, 0.9f);
                    // The button sits 205 px right of the label and shows the prompt text only for
                    // the binding currently being captured.
                    Button(new(x + 205, y, 200, 40), bindingCapture == bindings[i].Key ? "PRESS A KEY..." : bindings[i].Value.ToString(), bindingCapture == bindings[i].Key, 0.85f);
                }
                Text(bindingMessage, 170, 680, gold, 0.8f);
                // The F10 hint is included only when CanOpenGmTools is true.
                Text("Fixed: 1–5 action slots · Tab target" + (CanOpenGmTools ? " · F10 GM tools" : "") + " · V mute · Esc close", 170, 720, muted, 0.8f);
            }
            // A non-empty preferencesError replaces the saved notice.
            Text(preferencesError.Length > 0 ? preferencesError : "Settings saved automatically on this computer.", 170, 758, muted, 0.75f);
            return true;
        }
        if (modal == "journal")
        {
            Text("CHRONICLE OF YOUR JOURNEY", 170, 202, gold, 1.2f);
            Text("Accepted tasks and completed deeds", 170, 238, muted, 0.85f);
            // Quests keep catalog order and are listed if they are either accepted or completed.
            var quests = QuestCatalog.All.Where(q => w.AcceptedQuests.Contains(q.Id) || w.CompletedQuests.Contains(q.Id)).ToArray();
            // Returning here matters: with an empty list the clamp below would get a maximum of
            // -1, and Math.Clamp throws when min exceeds max.
            if (quests.Length == 0)
            {
                WrappedText("Your journal is waiting for its first story. Speak with King Aurelian in the Crown Hall or Sage Elowen beside the fountain.", 180, 310, 70, 30);
                return true;
            }
            // Keeps the selection inside the list even when the click handler set an index past
            // the listed count.
            journalSelection = Math.Clamp(journalSelection, 0, quests.Length - 1);
            for (int i = 0; i < quests.Length; i++)
            {
                var q = quests[i]; bool done = w.CompletedQuests.Contains(q.Id);
                Button(new(170, 290 + i * 92, 330, 78), q.Name, i == journalSelection, 0.8f);
                Text(done ? "COMPLETED" : "ACTIVE · " + w.QuestProgress(q.Id) + " / " + q.Goal, 184, 342 + i * 92, done ? Color.MediumAquamarine : gold, 0.7f);
            }
            var selected = quests[journalSelection];
            Panel(new(525, 284, 575, 430));
            Text(selected.Name, 548, 310, gold, 1.1f);
            WrappedText(selected.Description, 548, 362, 53, 28);
            Text(selected.Repeatable ? "REPEATABLE PATROL" : "ONE-TIME DISCOVERY", 548, 504, muted, 0.8f);
            Text($"Progress {w.QuestProgress(selected.Id)} / {selected.Goal}", 548, 546, ink, 0.95f);
            Fill(new(548, 581, 520, 8), Color.Black);
            // Multiplying before the integer division keeps precision; progress 3 of goal 10 gives
            // 520 * 3 / 10 = 156 px.
            Fill(new(548, 581, 520 * w.QuestProgress(selected.Id) / selected.Goal, 8), gold);
            Text($"Reward · {Money.Format(selected.Silver)} + {selected.Experience:N0} XP", 548, 610, gold, 0.9f);
            // When RewardFor returns null, no item icon or name row is drawn.
            string itemId = selected.RewardFor(w.Hero.Class);
            if (itemId != null)
            {
                SkillArt(Catalog.Items[itemId].Icon, new(548, 647, 42, 42));
                Text(Catalog.Items[itemId].Name, 604, 657, ink, 0.85f);
            }
            Text("Speak with the quest giver to collect your reward.", 170, 750, muted, 0.85f);
            return true;
        }
        if (modal == "tanner")
        {
            Text("HIDE & HEARTH", 175, 202, gold, 1.4f);
            Text("Turn recovered beast hides into practical armor.", 175, 246, ink, 0.95f);
            AtlasArt("world-props-v8", 3, 4, 2, new(175, 300, 250, 300));
            // Recipe rows are 155 px apart, and Count and ElementAt re-enumerate the recipes on
            // every pass.
            for (int i = 0; i < campaign.AvailableTanningRecipes.Count(); i++)
            {
                var recipe = campaign.AvailableTanningRecipes.ElementAt(i); var item = Catalog.Items[recipe.Item];
                int y = 310 + i * 155; Inspectable(new(450, y, 650, 142), recipe.Item);
                Panel(new(460, y, 620, 135));
                SkillArt(item.Icon, new(480, y + 22, 76, 76));
                Text(item.Name, 580, y + 15, gold, 1); Text($"{item.Slot} · armor +{item.Power} · {item.Weight:0.#} weight", 580, y + 46, ink, 0.8f);
                // The craft button's rectangle, x 580 and y + 78, is the one the tanner click
                // branch tests.
                Button(new(580, y + 78, 470, 38), $"CRAFT · {recipe.Hides} HIDES + {Money.Format(recipe.Silver)}", false, 0.85f);
            }
            // GetValueOrDefault shows 0 when the bag has no hide entry.
            Text($"Your materials: {w.Hero.Bag.GetValueOrDefault("hide")} hides · {Money.Format(w.Hero.Coins)}", 175, 650, gold, 0.95f);
            WrappedText(WindowFeedback, 175, 704, 94, 25);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true to consume the click whenever one of the three modals is open, even if no
    /// button was hit.
    /// </summary>
    bool ClickExpeditionModal(Point p)
    {
        if (modal == "settings")
        {
            // Leaving for the audio, display or items tab drops any pending key capture; clicking
            // the keyboard tab leaves it as it is.
            if (new Rectangle(170, 190, 180, 38).Contains(p)) { settingsTab = 0; bindingCapture = null; }
            if (new Rectangle(365, 190, 220, 38).Contains(p)) settingsTab = 1;
            if (new Rectangle(600, 190, 180, 38).Contains(p)) { settingsTab = 2; bindingCapture = null; }
            if (new Rectangle(795, 190, 180, 38).Contains(p)) { settingsTab = 3; bindingCapture = null; }
            // A tab click falls through in the same call to the handler of whichever tab is now
            // active.
            if (settingsTab == 0) ClickAudioWindow(p);
            else if (settingsTab == 2) ClickZoomSettings(p);
            else if (settingsTab == 3) ClickItemPreferences(p);
            else
            {
                // Row i here must name the same binding that the draw code listed as row i, so
                // both enumerations of keyBindings need the same order.
                var bindings = keyBindings.Keys.ToArray();
                // 375 is the drawn 170 plus the 205 px button offset. Clicking a button starts
                // capture for that binding.
                for (int i = 0; i < bindings.Length; i++) if (new Rectangle(375 + i / 6 * 460, 300 + i % 6 * 58, 200, 40).Contains(p)) { bindingCapture = bindings[i]; bindingMessage = "Press a key for " + bindings[i] + "; Esc cancels."; }
            }
            return true;
        }
        // One row is tested per catalog entry rather than per listed quest. An index past the
        // listed quests is clamped by the next draw.
        if (modal == "journal") { for (int i = 0; i < QuestCatalog.All.Length; i++) if (new Rectangle(170, 290 + i * 92, 330, 78).Contains(p)) journalSelection = i; return true; }
        // 388 is 310 + 78, the top of row i's craft button. A hit asks the campaign to tan that
        // recipe's item.
        if (modal == "tanner") { for (int i = 0; i < campaign.AvailableTanningRecipes.Count(); i++) if (new Rectangle(580, 388 + i * 155, 470, 38).Contains(p)) campaign.Tan(campaign.AvailableTanningRecipes.ElementAt(i).Item); return true; }
        return false;
    }

    /// <summary>
    /// Returns the kind's position among these eight frost kinds, or -1 for any other kind. Eight
    /// is also the number of cells in the 4 by 2 grid that DrawWinterCreature cuts.
    /// </summary>
    static int FrostIndex(string kind) => Array.IndexOf(new[] { "frostwolf", "icewraith", "icesentinel", "frostcultist", "rimegiant", "crystalspider", "snowgoblin", "frostking" }, kind);

    /// <summary>Render one creature from the frost atlas with a dark outline.</summary>
    void DrawWinterCreature(int index, Rectangle target)
    {
        // If the frost atlas is not loaded, nothing is drawn.
        if (!campaignArt.TryGetValue("frost-enemies-v8", out var art)) return;
        // The atlas is cut into 4 columns and 2 rows; for example, index 5 is column 1, row 1, so
        // the source starts at one quarter of the width and half the height.
        var source = new Rectangle(index % 4 * art.Width / 4, index / 4 * art.Height / 2, art.Width / 4, art.Height / 2);
        // Four dark copies shifted by one pixel in each direction form the outline, and the normal
        // sprite is drawn over them.
        foreach (var off in new[] { new Point(-1, 0), new Point(1, 0), new Point(0, -1), new Point(0, 1) })
            sprites.Draw(art, new Rectangle(target.X + off.X, target.Y + off.Y, target.Width, target.Height), source, new Color(15, 29, 47) * 0.9f);
        sprites.Draw(art, target, source, Color.White);
    }

    void DrawRemains(GroundLoot pile, Point p)
    {
        // A pile with a corpse kind is drawn as remains; otherwise it is drawn as a loot object.
        if (pile.CorpseKind != "")
        {
            // Picks a cell of the 3 by 2 corpse atlas; kinds not listed use frame 4.
            int frame = pile.CorpseKind switch
            {
                "wolf" or "frostwolf" => 0, "rat" or "bee" or "beetle" or "crystalspider" => 1,
                "skeleton" or "bonearcher" => 2, "dragon" => 3, "icewraith" or "frostking" or "cultist" or "frostcultist" => 5, _ => 4
            };
            AtlasArt("corpses-v8", frame, 3, 2, new(p.X + 4, p.Y + 16, 72, 52));
            return;
        }
        // A pile that still holds items uses frame 2 of the object atlas, and an empty one uses
        // frame 3.
        AtlasArt("objects-v2", pile.Items.Count > 0 ? 2 : 3, 4, 3, new(p.X + 8, p.Y + 8, 64, 64));
    }

    /// <summary>Deterministic v8 checks using the shipping click paths.</summary>
    bool ExpeditionSmoke(string[] args)
    {
        // Only the first argument with the v8 prefix is used. With none, this returns false and
        // nothing is run.
        var live = campaign; string cmd = args.FirstOrDefault(a => a.StartsWith("--campaign-v8-"));
        if (cmd is null) return false;
        switch (cmd)
        {
            case "--campaign-v8-main":
                // Two clicks at times 1.0 and 1.2 on the same slot drive the action bar through
                // its real click path.
                CampaignClick(ActionSlot(0).Center, 1.0); CampaignClick(ActionSlot(0).Center, 1.2);
                if (live.Warming is null) throw new Exception("Action bar failed to warm spell."); live.Advance(live.Turn);
                CampaignClick(CampaignWarmedBox.Center, 4); CampaignClick(CampaignWarmedBox.Center, 4.2);
                if (abilityCursor != live.Held?.Id) throw new Exception("Adjacent held spell box failed to arm cursor."); break;
            case "--campaign-v8-frost":
                live.Test("gm"); live.Test("frostmere"); SmokeWalkTo(new(24, 34)); break;
            case "--campaign-v8-temple":
                live.Test("gm"); live.Test("glasscrypt"); SmokeWalkTo(new(20, 15)); break;
            case "--campaign-v8-journal":
                // Walks to the sage, talks, and presses the quest button, then checks that the
                // journal opened with exactly one accepted quest.
                SmokeWalkTo(new(40, 46)); live.Talk(live.Map.Residents.Single(n => n.Name == "Sage Elowen"));
                CampaignClick(QuestButton.Center, 1);
                if (modal != "journal" || live.AcceptedQuests.Count != 1) throw new Exception("Journal not connected to accepted quests."); break;
            case "--campaign-v8-tanner":
                SmokeWalkTo(new(56, 59)); live.Test("hides"); live.Test("coins"); InteractCampaign(live.Nearby(Service.Tanner));
                ModalClick(new(957, 331), 1);
                if (!live.Hero.Bag.ContainsKey("tanned-jerkin")) throw new Exception("Tanner crafting UI failed."); break;
            case "--campaign-v8-settings":
                CampaignClick(SettingsButton.Center, 1); ModalClick(new(400, 210), 2);
                ModalClick(new(400, 310), 3);
                // Feeds K into the capture path and confirms that the Character binding now
                // resolves to K.
                CaptureBinding(new(Keys.K)); if (Bind("Character") != Keys.K) throw new Exception("Keyboard rebinding failed."); break;
            case "--campaign-v8-atlas":
                modal = "atlas"; break;
            case "--campaign-v8-wintergear":
                live.Hero.Gear["Main hand"] = "winterheart-staff"; modal = "character"; break;
            case "--campaign-v8-stairs":
                live.Test("floor1"); var sp = CampaignPoint(live.Position); CampaignClick(new(sp.X + 40, sp.Y + 40), 1); CampaignClick(new(sp.X + 40, sp.Y + 40), 1.2);
                if (live.Depth != 0 || live.Position != Region.HiddenDungeon) throw new Exception("Stair double click did not travel."); break;
            case "--campaign-v8-corpse":
                // The fixed id lets the check below compare selectedLoot with this exact pile.
                var corpse = new GroundLoot { Id = 909090, Position = new(live.Position.X - 1, live.Position.Y), Label = "Briar wolf remains", CorpseKind = "wolf" };
                Adventurer.Add(corpse.Items, "hide", 2); live.Map.Loot.Add(corpse); var cp = CampaignPoint(corpse.Position);
                CampaignClick(new(cp.X + 40, cp.Y + 40), 1); CampaignClick(new(cp.X + 40, cp.Y + 40), 1.2);
                if (modal != "loot" || selectedLoot != corpse.Id) throw new Exception("Double click corpse did not open correct loot."); break;
        }
        // Any argument with the prefix returns true, even a command with no matching case.
        return true;
    }

    /// <summary>
    /// The slices drop each prefix by its length: "[Who GM255] " is 12 characters, "[Who GM] " is 9
    /// and "[Emote] " is 8. Every other line goes through LootJournal.Display.
    /// </summary>
    static string ChatDisplay(string s) => s.StartsWith("[Who GM255] ") ? "[Who] [GM] " + s[12..] : s.StartsWith("[Who GM] ") ? "[Who] [GM] " + s[9..] : s.StartsWith("[Emote] ") ? s[8..] : LootJournal.Display(s);
    /// <summary>
    /// Checks run in order: first the one exact lantern message, then the Who variants, emotes,
    /// party, and tells in either direction. Anything else uses ink.
    /// </summary>
    Color ChatColor(string s) => s == "You step into the light and extinguish your lantern." ? Color.IndianRed : s.StartsWith("[Who] ") || s.StartsWith("[Who GM255] ") || s.StartsWith("[Who GM] ") ? Color.LightSkyBlue : s.StartsWith("[Emote] ") ? Color.Gold : s.StartsWith("[Party]") ? Color.MediumAquamarine : s.StartsWith("[From ") || s.StartsWith("[To ") ? Color.Plum : ink;
    void DrawCharacterSkills()
    {
        var w = campaign; var h = w.Hero;
        Text("PRACTICED SKILLS", 76, 244, gold, 1.1f);
        if (h.UsesMana) Text($"Mana recovery: {h.ManaRecoveryPerTick} per tick", 76, 288, ink, .85f);
        else Text("Improve through practice and training", 76, 288, muted, .85f);
        int displayIndex = 0;
        // Hides Casting without mana, Meditation unless the hero can meditate, and Throwing and
        // Shooting without a ranged slot. Archery is never shown.
        foreach (var name in Adventurer.SkillNames.Where(s => (h.UsesMana || s != "Casting") && (h.CanMeditate || s != "Meditation") && (h.HasRangedSlot || (s != "Throwing" && s != "Shooting")) && s != "Archery"))
        {
            // displayIndex counts only the skills shown, so hidden skills leave no gap between
            // rows.
            int y = 347 + displayIndex++ * 32;
            Text(name, 76, y, ink, .88f); Text(h.SkillTitle(name) + (name == "Meditation" ? $" · +{h.MeditationBonus} mana" : ""), 300, y, muted, .76f);
            // A skill at its cap shows MAX; otherwise P0 formats a fraction such as 0.456 as a
            // whole percent, about 46.
            Text(h.SkillRank(name) + " / " + h.SkillCap + " · " + (h.SkillRank(name) == h.SkillCap ? "MAX" : h.SkillProgress(name).ToString("P0")), 630, y, gold, .72f);
            // The dark track is 656 px wide, and the lighter fill is scaled by the skill's
            // progress fraction.
            Fill(new(76, y + 24, 656, 3), new(12, 15, 15)); Fill(new(76, y + 24, (int)(656 * h.SkillProgress(name)), 3), new(123, 161, 159));
        }
    }

    /// <summary>
    /// Draws a ring ornament around centre c with layered rings, 16 tick marks and four diamond
    /// arms; hover brightens the engraving colour.
    /// </summary>
    void DrawRingSetting(Vector2 c, bool hover)
    {
        var bronze = new Color(123, 93, 49); var e = hover ? new Color(247, 209, 128) : new Color(185, 149, 84);
        Halo(c, 86, new Color(3, 12, 9) * .8f); Ring(c, 37, new(5, 16, 12), 1, 8); Ring(c, 38, bronze, 1, 3);
        Ring(c, 35, e, 1, 1); Ring(c, 30, new(73, 90, 66), 1, 1);
        for (int i = 0; i < 16; i++)
        {
            // Ticks are 22.5 degrees apart and run from radius 36 to 40.
            float a = i * MathF.Tau / 16f; var u = new Vector2(MathF.Cos(a), MathF.Sin(a));
            DrawLine(c + u * 36, c + u * 40, e);
        }
        for (int i = 0; i < 4; i++) // Large intaglio heraldic arm with tiny gem studs.
        {
            // n is u turned a quarter turn. It gives the diamond its width and places the two
            // studs on either side of each arm.
            float a = i * MathF.PI / 2; var u = new Vector2(MathF.Cos(a), MathF.Sin(a)); var n = new Vector2(-u.Y, u.X); var p = c + u * 40;
            DrawLine(p - u * 4, p + n * 4, e); DrawLine(p + n * 4, p + u * 5, e); DrawLine(p + u * 5, p - n * 4, e); DrawLine(p - n * 4, p - u * 4, e);
            Ring(c + u * 43 + n * 7, 3, bronze); Ring(c + u * 43 - n * 7, 3, bronze);
        }
    }

    void DrawRealmHeading()
    {
        // Decorative three-dimensional engraved wordmark, with the fixed seal giving it a medallion finish.
        Text("U L T I A R I S", 42, 19, new(77, 49, 21), 1.5f);
        // Drawn 2 px up and left of the dark copy, which then shows as an engraved shadow.
        Text("U L T I A R I S", 40, 17, new(235, 197, 119), 1.5f);
        DrawLine(new(42, 53), new(227, 53), gold * .6f);
        Ring(new(135, 53), 4, gold);
        Text("E C H O E S   O F   T H E   V E I L", 46, 59, muted, .65f);
        // Inside an interior that contains the hero's position, the interior's name is used;
        // otherwise the map name is used.
        string place = campaign.Map.Interiors.FirstOrDefault(b => b.Contains(campaign.Position))?.Name ?? campaign.Map.Name;
        string family = WorldIdentity.Family(campaign.Depth);
        // A non-empty family heading is shown only outside interiors, and subtitles longer than 25
        // characters get a smaller size.
        if (family is { Length: > 0 } && !campaign.Map.Interiors.Any(b => b.Contains(campaign.Position)))
        {
            // Preserve entered-town continuity while retaining family and floor identity.
            Text(family, 335, 17, muted, .75f);
            string subtitle = WorldIdentity.Floor(campaign.Depth, place);
            Text(subtitle, 310, 36, gold, subtitle.Length > 25 ? .75f : .9f);
            return;
        }
        // The text is measured at the scaled pixel size and divided back by UiScale, so place is
        // centred on x = 440.
        float size = place.Length > 26 ? .85f : 1.1f;
        int width = (int)(nativeText.Get(place, (int)(16 * size * UiScale)).Width / UiScale);
        Text(place, 440 - width / 2, 29, gold, size);
    }

    void SanctuaryArt(int index, Rectangle destination)
    {
        if (!campaignArt.TryGetValue("sanctuary-v21", out var art)) return;
        int column = index % 4;
        // The sheet rows have different heights: indices 0 to 3 start at y 0, 4 to 7 at 317, 8 to
        // 11 at 690, and 12 and above at 966. For example, index 6 gives the source (626, 317,
        // 313, 374).
        Rectangle source = index < 4 ? new(column * 313, 0, 313, 313) :
            index < 8 ? new(column * 313, 317, 313, 374) : index < 12 ? new(column * 313, 690, 313, 278) : new(column * 313, 966, 313, 288);
        ReadableTexture(art, destination, source, Color.White);
    }

    /// <summary>Place the generated props at their art-facing house walls and courtyard positions.</summary>
    void DrawSanctuary()
    {
        // These props exist only at depth 21.
        if (campaign.Depth != 21) return;
        void Prop(int index, Tile tile, int width, int height)
        {
            // Props on tiles outside the visible set are skipped. Each prop's bottom edge sits on
            // its tile's bottom edge, so taller art rises upward.
            if (!campaign.Visible.Contains(tile)) return;
            var p = CampaignPoint(tile); SanctuaryArt(index, new(p.X, p.Y + TileSize - height, width, height));
        }
        Prop(4, new(19, 9), 155, 180);
        // Draws six copies of prop 6, at columns 13 and 26 crossed with rows 11, 16 and 20.
        foreach (int px in new[] { 13, 26 }) foreach (int py in new[] { 11, 16, 20 }) Prop(6, new(px, py), 60, 95);
        Prop(7, new(19, 21), 160, 145);
    }
}
