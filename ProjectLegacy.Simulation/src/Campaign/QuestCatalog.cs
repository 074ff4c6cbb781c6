/*
 * Builds the game's fixed quest list once, when the class is first used, and exposes it as the
 * public All array. A few quests are written inline in All. The rest come from private iterator
 * methods, each yielding one themed group. All concatenates these groups in a fixed order, passes
 * every entry through ProgressionPacing.BalanceQuest, and copies the result into an array, so each
 * iterator runs exactly once. Story, Site and Kill are small factories: Story turns QuestStep
 * values into a definition whose target count is the sum of the steps' counts. Every Prerequisite
 * here is spelled exactly like the id of another entry in All, so renaming an id means updating
 * each string that spells it.
 */
namespace ProjectLegacy.Simulation.Campaign;
/// <summary>
/// Static, so there are no instances. All is the only public member; every helper and group method
/// is private and reached only from the All initializer.
/// </summary>
public static class QuestCatalog
{
  /// <summary>
  /// Yields two quests for each Profession value, in the order Enum.GetValues returns them. The
  /// controller text comes from givers[(int)profession], so each Profession value must cast to an
  /// index from 0 to 5. Any other value throws IndexOutOfRangeException during initialization. Ids
  /// and rewards come from the armor family: a family "x" gives "adventure-x-first" and
  /// "adventure-x-second", rewarding "adventure-x-weapon-0" and "-1". Two professions sharing a
  /// family would repeat those ids. Both quests are copied with `with` to pin RequiredClass, and
  /// the second also gets Prerequisite set to the first's id. Target counts are 4+1=5 and 6+1=7.
  /// </summary>
  private static IEnumerable<QuestDefinition> AdventureQuests(){string[] givers={"Captain Sen / Knight","Sister Alis / Cleric","Magister Orin / Wizard","Seer Nyra / Thaumaturge","Vessa / Rogue","Master Ren / Martial Artist"};foreach(Profession profession in Enum.GetValues<Profession>()){string family=Catalog.ArmorFamily(profession),id="adventure-"+family,controller=givers[(int)profession];yield return Story(id+"-first","A Weapon Earned",controller,4,"Test your training below Asterfall. Defeat four skeletons in the Drowned Halls, then Captain Nhal. Return for a weapon suited to your calling.",100,0,"adventure-"+family+"-weapon-0",Kill("skeleton",1,"Defeat four Drowned Halls skeletons.",4),Kill("drownedcaptain",1,"Defeat Captain Nhal.",1)) with{RequiredClass=profession};yield return Story(id+"-second","The Weight of Experience",controller,9,"Your next weapon must be earned farther afield. Defeat six inhabitants of Saltglass Caverns and Sereva, the Brine Widow, then return to your teacher.",220,0,"adventure-"+family+"-weapon-1",Kill("rat",5,"Defeat six Saltglass cave rats.",6),Kill("brinewidow",5,"Defeat Sereva, the Brine Widow.",1)) with{RequiredClass=profession,Prerequisite=id+"-first"};}}
  /// <summary>
  /// Four backpack quests in a strict chain: trail, winter, night, then legend. Each one after the
  /// first names the previous id as its Prerequisite.
  /// </summary>
  private static IEnumerable<QuestDefinition> BackpackQuests(){
    // Has no Prerequisite, so it starts the chain. Its step keys "prison-register" and "orc" are
    // the same strings used by royal-chains and iron-prisoner.
    yield return Story("pack-trail","A Pack for the Road","Edrin / Veilbinder",5,"The roads beyond Asterfall ask more of a traveller than these meadows do. Find the prison register in the Iron Warrens, then drive back six Briarclan orcs on the isle. Bring me word of what you find, and I will reinforce your pack and give it room for a longer journey.",0,512,"backpack",Site("prison-register",2,"Read the Iron Warrens prison register."),Kill("orc",0,"Defeat six Briarclan orcs.",6));
    // The Site key "winter-letters" also appears in emberwatch-supplies.
    yield return Story("pack-winter","Seams Against the Cold","Edrin / Veilbinder",10,"So, the northern roads are calling you. Read the expedition letters in the Rimebound Halls, then hunt eight frostwolves in Frostmere. Return safely, and I will stitch deeper pockets into your pack for the supplies those frozen trails demand.",0,2048,"expedition-pack",Site("winter-letters",9,"Read the expedition letters."),Kill("frostwolf",8,"Defeat eight frostwolves.",8)) with{Prerequisite="pack-trail"};
    // Three steps: two Site steps around a Kill of 12, keyed "hollowknight".
    yield return Story("pack-night","A Thread Through Night","Edrin / Veilbinder",20,"You have carried my stitching a long way. If you mean to venture into Nocturne, examine its first anchor, lay twelve hollow eclipse knights to rest, then renew the oath at the refuge. Come home to tell me of it, and I will remake your pack for the longest roads. Its binding will hold.",0,16384,"wayfarer-pack",Site("night-anchor",18,"Examine Nocturne's first anchor."),Kill("hollowknight",18,"Defeat twelve hollow eclipse knights.",12),Site("refuge-oath",18,"Renew the oath at Nocturne's refuge.")) with{Prerequisite="pack-winter"};
    // Four single Kill steps, so Story sums the target count to 1+1+1+1=4. The "eclipseking" key
    // also ends last-dawn.
    yield return Story("pack-legend","The Last Stitch","Edrin / Veilbinder",21,"There is one last piece of work I could do for you: a Worldwalker pack, the finest I know how to make. But first, finish the road we began. Face Varkesh in Cinderheart, then Vaelrith at the Crown of Absolute Winter. After them, bring down Oruun in the Verdant Maw, and finally Avaroth in the Palace of the Last Eclipse. Return from that journey, and the last stitch is yours.",0,32768,"legend-pack",Kill("dragon",4,"Defeat Varkesh, the Cinderheart.",1),Kill("icedragon",12,"Defeat Vaelrith.",1),Kill("ancienttreant",17,"Defeat Oruun.",1),Kill("eclipseking",19,"Defeat Avaroth.",1)) with{Prerequisite="pack-night"};
  }
  /// <summary>
  /// Built with the constructor rather than Story, so this code assigns no Steps. The target count
  /// is the fourth argument, given directly. Giver and level come from object initializers.
  /// </summary>
  private static IEnumerable<QuestDefinition> IgnarethQuests(){
    // The only quest in this group with a reward string. The target count is 1, and there is no
    // Prerequisite.
    yield return new("ignareth-lost-locket","Something Worth Bringing Home","Dagny lost his wife's silver locket in Emberhollow's split-chimney house, below the first ascent. He remembers a blue cup painted by the door, and a cold passage that breathed warm air. Travellers in Greywind may know the tale. Return the locket to The Copper Kettle in Asterfall.",1,0,16384,false,"ashwalker-band"){GiverName="Dagny",MinimumLevel=13};
    // No reward argument is passed, so the constructor's default for that parameter applies.
    yield return new("ignareth-road","Where Winter Loses Its Name","Maela's ballad names a mountain that never cools. A Greywind traveller spoke of warmth beneath the far ice, and a lone hearth beyond it. Seek the truth behind the story. Ask him about the mountain, then return to Maela with a traveller's account.",1,300,8192,false){GiverName="Maela",MinimumLevel=13};
    // Sets GiverRole instead of GiverName, so the giver is named by the role string
    // "ignareth-smith".
    yield return new("ignareth-forge","A Fire That Remembers","Torvin believes an Ever-Molten Core can hold the mountain's fire inside a weapon. Bring him a core, twelve Salamander Scales, ten Obsidian Shards and 45 gold; choose a commission at his forge, then speak of the finished work.",1,0,32768,false){GiverRole="ignareth-smith",MinimumLevel=15};
    // Shares the "ignareth-smith" GiverRole with the forge quest, but it does not list that quest
    // as a Prerequisite.
    yield return new("ignareth-wyrm","Above Good Sense","Vharaxis waits above the old forge. Take companions to the Throat of Ignareth, face the Everburning Wyrm and bring news of the victory to Torvin. Torvin awaits the tale of your victory, whether or not you carry the wyrm’s hide.",1,1000,65536,false){GiverRole="ignareth-smith",MinimumLevel=17};
  }
  /// <summary>
  /// Two separate chains: pale-cutters leads to pale-survey, and pale-eiris leads to pale-robe.
  /// Only the Eiris pair is marked CasterOnly.
  /// </summary>
  private static IEnumerable<QuestDefinition> PaleQuests(){
    // Has a single Site step and no Prerequisite, so it begins the surveyor chain.
    yield return Story("pale-cutters","Those Who Cut the Ice","Mara / Ice Surveyor",8,"Mara's brother vanished with an expedition beneath Glasswind March. A rope still hangs at the glacier mouth beyond the western watchroad. Find the cutters' roll in their abandoned shelter and return to Mara in Emberwatch. Take a lantern and oil; these are deep, unlit workings.",250,2048,"spellward-ring",Site("pale-roll",35,"Read the cutters' roll beside their abandoned shelter."));
    // Copied with `with` to add the Prerequisite. The step key "pale-survey" is the same string as
    // this quest's id.
    yield return Story("pale-survey","The Stars Beneath the Ice","Mara / Ice Surveyor",10,"The expedition went deeper than anyone in Emberwatch knew. Follow their ropes to the blue galleries and examine the frozen survey. Return to Mara. Beware the thin ice shelves: a careless step can drop you into the chamber below.",400,4096,"orb-icewall",Site("pale-survey",37,"Examine Ilyra's frozen survey in the blue galleries.")) with{Prerequisite="pale-cutters"};
    // The reward is null. The Kill key is a display name rather than a short lowercase key, and
    // `with` adds CasterOnly without a Prerequisite.
    yield return Story("pale-eiris","A Winter That Will Not Thaw","Wizard Eiris",12,"Eiris believes the glacier's deepest cold has taken a living shape. Seek the lost surveyor in the fourth descent. Defeat Ilyra, then return to Eiris in Emberwatch. She will explain how scales from the dragon below can be woven into a robe that carries winter without yielding to it.",500,8192,null,Kill("Ilyra, the Lost Surveyor",38,"Defeat Ilyra, the Lost Surveyor.",1)) with{CasterOnly=true};
    // A constructor-built quest with a target count of 2, one for each scale in the text. The
    // initializer must restate CasterOnly itself, because nothing carries it over from pale-eiris.
    yield return new("pale-robe","A Mantle of Buried Winter","Bring two Ice Dragon Scales from Aevriss to Wizard Eiris in Emberwatch. She will enchant them into the Robe of the Still Glacier. The scales are consumed in the weaving. Bring companions for the dragon's lair; its breath fills the deep ice with killing cold.",2,0,8192,false,"pale-robe"){GiverName="Wizard Eiris",MinimumLevel=14,CasterOnly=true,Prerequisite="pale-eiris"};
  }
  /// <summary>
  /// Class-locked weapon quests. Each sets RequiredClass, and its GiverName is the same text the
  /// givers array uses for that class. Target counts match the item totals in each description.
  /// </summary>
  private static IEnumerable<QuestDefinition> ReturningWeaponQuests()
  {
    // The target is 8: three ore plus five hides.
    yield return new("return-hammer","The Stone That Remembers","Captain Sen remembers an old oathsmith who taught black stone to seek its bearer. Bring three Black ore from Blackvein and five orc hides for the grip and binding. He will forge an Obsidian Returning Hammer for a Knight who has walked those guarded paths.",8,0,512,false,"returning-hammer"){GiverName="Captain Sen / Knight",RequiredClass=Profession.Knight,MinimumLevel=6};
    // The target is 4: one egg plus three ore. It requires return-hammer, and its level floor of
    // 10 is higher than the hammer's 6.
    yield return new("return-axe","The Unhatched Ember","Sen's hammer was only the beginning. In Cinderheart's depths, fire sometimes seals itself inside an obsidian egg. Bring one of those unhatched embers and three Black ore. Sen will split the shell into an axe edge and bind its living heat to your oath. Cinderheart's guardians may carry an egg; the dragon always guards one.",4,0,2048,false,"returning-axe"){GiverName="Captain Sen / Knight",RequiredClass=Profession.Knight,MinimumLevel=10,Prerequisite="return-hammer"};
    // The target is 2: one Yttril plus one Adamantium.
    yield return new("return-dagger","A Promise in Silver","Vessa keeps a silver blade that has waited years for the right hand. Its return-binding needs one Yttril from the guarded workings and one Adamantium from the Ossuary Warden in Greywind's Mourning Vein. Bring both, and she will teach the blade to remember you.",2,0,1024,false,"returning-dagger"){GiverName="Vessa / Rogue",RequiredClass=Profession.Rogue,MinimumLevel=7};
    // The target is 5: one Yttril plus four ore.
    yield return new("return-star","The Returning Moon","Ren's silver throwing star follows a circle rather than a straight path. Bring one Yttril from the guarded workings and four Black ore from Blackvein. The ore tempers his tools; the blue stone gives the silver a memory of the hand that released it.",5,0,1024,false,"returning-star"){GiverName="Master Ren / Martial Artist",RequiredClass=Profession.MartialArtist,MinimumLevel=7};
  }
  /// <summary>
  /// A three-step chain: royal-road, then royal-chains, then royal-oath. Only the last one has a
  /// reward string.
  /// </summary>
  private static IEnumerable<QuestDefinition> RoyalQuests(){
    // Two Site steps whose keys, "courier-east" and "courier-willow", are also used by
    // courier-letters.
    yield return Story("royal-road","The Crown's Trust I: A Road for Everyone","King Aurelian",3,"Aurelian will not send an untested traveller into an orc camp. Read the East Meadow Waystone, then the Willowcross Waystone west of the eastern outpost. Return with news of the road. Stay clear of the war camps.",100,128,null,Site("courier-east",0,"Read the East Meadow Waystone."),Site("courier-willow",0,"Read the Willowcross Waystone."));
    // Combines a Kill of 6 with two Site steps whose keys match iron-prisoner's steps.
    yield return Story("royal-chains","The Crown's Trust II: Names in Iron","King Aurelian",6,"The road reports point to prisoners below Asterfall. Defeat six Briarclan orcs on Asterfall Isle, then take a lantern into the Iron Warrens beneath the Drowned Halls. Read the Register of the Unbowed and break the Chain-Forge Seal. Return to Aurelian; do not seek the named gaoler yet.",250,512,null,Kill("orc",0,"Defeat six Briarclan orcs on Asterfall Isle.",6),Site("prison-register",2,"Read the Register of the Unbowed."),Site("chain-seal",2,"Break the Chain-Forge Seal.")) with{Prerequisite="royal-road"};
    // Requires royal-chains. It ends with the "iron-oathstone" key that knight-last-oath also
    // uses.
    yield return Story("royal-oath","The Crown's Trust III: The Unbroken Oath","King Aurelian",9,"The seal is broken, but the Iron Warrens' named gaoler still holds the prison. Defeat Gaoler Kharzug in his lair, then read the Unbroken Oathstone. Return to King Aurelian for the Crownward Signet and six gold. Bring supplies: this is a rare guardian, not an ordinary sentry.",600,1024,"crownward-signet",Kill("ironwarden",2,"Defeat the named Iron Warden in the Iron Warrens.",1),Site("iron-oathstone",2,"Read the Unbroken Oathstone.")) with{Prerequisite="royal-chains"};
  }
  /// <summary>
  /// A four-quest chain: metals, forging, resonance, enchantment. Each quest after the first names
  /// the previous id as its Prerequisite, and all four share MinimumLevel 6.
  /// </summary>
  private static IEnumerable<QuestDefinition> StillwaterQuests()
  {
    // The target is 2, one for each metal named, and no reward string is passed.
    yield return new("stillwater-metals","A Quiet Current","Miren believes Yttril can remember the rhythm of a living mind. Bring her one Yttril from Blackvein's guarded seams and one Adamantium from the Ossuary Warden in Greywind's Mourning Vein. The cave lies beneath a dark outcrop north of the western watchroad. She will inspect both metals; you keep them for the smith.",2,0,128,false){GiverName="Miren / Aether Scholar",MinimumLevel=6};
    // The target is 5: three ore plus Adamantium plus Yttril. The reward id is the unenchanted
    // necklace that later steps name.
    yield return new("stillwater-forging","A Chain to Hold the Current","Miren has sent you to Dain's small forge on Thornwatch's eastern lane. He needs three pieces of Black ore to replenish the stock promised to Thornwatch's watchmen. Bring those, plus the Adamantium and Yttril Miren inspected. Dain keeps the three Black ore as payment and uses your Adamantium and Yttril to forge the necklace. Return the finished, unenchanted necklace to Miren in Asterfall.",5,0,128,false,"adamantium-yttril-necklace-unenchanted"){GiverName="Dain / Silversmith",MinimumLevel=6,Prerequisite="stillwater-metals"};
    // The target is 1, and no reward is passed, so this quest only moves the chain forward.
    yield return new("stillwater-resonance","The Sleeping Blue","Show the unenchanted necklace to Miren at the Astral Archive. Dain has given the current a shape; Miren must find someone who can wake it. Keep the necklace in your pack while she examines it.",1,0,128,false){GiverName="Miren / Aether Scholar",MinimumLevel=6,Prerequisite="stillwater-forging"};
    // The target is 1. It rewards "adamantium-yttril-necklace", the enchanted form of the item
    // from stillwater-forging.
    yield return new("stillwater-enchantment","The Stillwater Enchantment","Miren has referred you to Selene, the enchanter in Lanternwake's Blue Lantern studio. Follow Mireveil's safe lantern paths when you are ready for that dangerous land. Bring the unenchanted necklace and 5 gold. Selene will awaken its blue current to help your spirit recover between battles.",1,0,512,false,"adamantium-yttril-necklace"){GiverName="Selene / Enchanter",MinimumLevel=6,Prerequisite="stillwater-resonance"};
  }
  /// <summary>
  /// Builds a step of kind "site". No count is passed, so the QuestStep constructor decides what a
  /// site contributes to Story's sum.
  /// </summary>
  private static QuestStep Site(string key,int region,string text)=>new("site",key,region,text);
  /// <summary>
  /// Builds a step of kind "kill". When count is omitted it is 1, so one named foe adds one to the
  /// target.
  /// </summary>
  private static QuestStep Kill(string key,int region,string text,int count=1)=>new("kill",key,region,text,count);
  /// <summary>
  /// The target count is steps.Sum(s=&gt;s.Count). For example, Kill counts 4 and 1 give 5, and an
  /// empty step list gives 0. The same array is stored in Steps, the seventh constructor argument
  /// is always false, and the caller's reward string, or null, is passed through unchanged.
  /// </summary>
  private static QuestDefinition Story(string id,string name,string giver,int level,string description,long silver,int experience,string? reward,params QuestStep[] steps)=>new(id,name,description,steps.Sum(s=>s.Count),silver,experience,false,reward){GiverName=giver,MinimumLevel=level,Steps=steps};
  /// <summary>
  /// The main storyline and side stories. The final six entries are class-locked: each sets
  /// RequiredClass together with a Prerequisite drawn from earlier quests.
  /// </summary>
  private static IEnumerable<QuestDefinition> StoryQuests(){
    // The only step here built with QuestStep directly, using the kind "event" instead of Site or
    // Kill. The reward is null.
    yield return Story("veilbinding","A Thread That Leads Home","Edrin / Veilbinder",1,"Find Edrin in The Threadbound Lantern, northeast of Asterfall's fountain, just north of Mira's Outfitters. His sixteen-slot pack costs 1 gold. You keep one backpack; later quests from Edrin upgrade its capacity and preserve its binding. The bound pack returns after death; worn gear and belt potions do not.",0,32,null,new QuestStep("event","veilbinding",0,"Buy Edrin's first bound pack."));
    // A single Kill with a count of 3 gives a target of 3.
    yield return Story("meadow-ward","Room for the Bees","Mae the gardener",1,"The meadows belong to us and the bees. Thin three meadow bees or moss beetles outside Asterfall, then return to Mae. Leave the distant war camps alone.",35,128,"meadow-charm",Kill("meadow",0,"Defeat three meadow insects.",3));
    yield return Story("first-lantern","A Light Before the Stair","Ilya / Healer",2,"Read the missing watchman's marker beside the northern forest stair. Ilya will give you a lantern before you attempt the dark below.",20,128,"lantern",Site("watchman-marker",0,"Read the northern watchman's marker."));
    // Three Site steps. The first two share keys with royal-road, and the third uses a different
    // region argument.
    yield return Story("courier-letters","The Road Remembers","Tomas the courier",3,"Tomas's route book was torn apart by the war. Read the three courier waystones in order: the eastern meadow, Willowcross outpost road, and Thornwatch approach across the Greywind passage. Report what became of the old road.",120,512,"courier-boots",Site("courier-east",0,"Read the eastern meadow waystone."),Site("courier-willow",0,"Read the Willowcross road waystone."),Site("courier-thorn",20,"Read the Thornwatch approach waystone."));
    yield return Story("tidewatch-names","Those the Tide Kept","Willowcross sage",5,"The old tidewatch was a rescue station, not a fortress. Recover its memorial names from the western ruins, then read the saltglass wreck inscription. Return their names to Willowcross.",180,768,"tidewatch-ring",Site("tidewatch-roll",0,"Read the tidewatch memorial."),Site("salt-wreck",5,"Read the wreck inscription inside Saltglass Caverns."));
    // Three Site steps in the Drowned Halls region argument, listed in the order the description
    // asks for.
    yield return Story("drowned-valves","The Water Remembers","Pumpkeeper Sella",3,"Three sluice wheels once protected Asterfall's wells. Reset the inlet, reservoir, and overflow controls in that order inside the Drowned Halls. Sella waits near the entrance.",140,512,"sluice-bracers",Site("sluice-inlet",1,"Reset the inlet wheel."),Site("sluice-reservoir",1,"Reset the reservoir wheel."),Site("sluice-overflow",1,"Reset the overflow wheel."));
    yield return Story("iron-prisoner","No Crown in Chains","Captain Sen / Knight",5,"The Iron Warrens still holds the oath ledger of prisoners who refused the Briarclan. Find its prison register, break the chain-forge seal, and bring the testimony to Sen.",240,1024,"unbroken-medallion",Site("prison-register",2,"Read the prison register."),Site("chain-seal",2,"Break the chain-forge seal."));
    // Two Site steps followed by a Kill whose key is the display name "Saltglass Warden".
    yield return Story("saltglass-mirrors","Three Faces of the Sea","Salt-reader Neri",7,"Saltglass was a sanctuary before its mirrors drowned. Align the brine mirror, touch the tide altar, then defeat the Saltglass Warden. Neri waits at the cavern mouth.",300,2048,"brine-mirror",Site("brine-mirror",5,"Align the brine mirror."),Site("tide-altar",5,"Wake the tide altar."),Kill("Saltglass Warden",5,"Defeat the Saltglass Warden.",1));
    // The steps use two different region arguments, with the Kill matched by the display name
    // "Mother of Thorns".
    yield return Story("root-song","The Song Under the Roots","Root-listener Edda",10,"The Hollowroot trees remember a spring before the war. Listen at the buried harp, then the heartroot echo, and silence the Mother of Thorns who twists the song.",500,4096,"root-listener-hood",Site("buried-harp",6,"Listen at the buried harp."),Site("heartroot-echo",14,"Listen at the heartroot echo."),Kill("Mother of Thorns",14,"Defeat the Mother of Thorns.",1));
    yield return Story("winter-road","The Last Warm Road","Waykeeper Aven",5,"Follow Frostmere's marked route and restore the three trail beacons from west to east. The last points toward Emberwatch, a distant refuge built around an ember that refuses to die.",350,2048,"waykeeper-mantle",Site("winter-beacon-west",8,"Restore the western beacon."),Site("winter-beacon-mid",8,"Restore the glacier beacon."),Site("winter-beacon-east",8,"Restore Emberwatch's beacon."));
    yield return Story("emberwatch-supplies","Letters Never Sent","Emberwatch sage",10,"Find the abandoned expedition's letter chest in the Rimebound Halls, then the glass archivist's final record below the glacier. Emberwatch deserves to know why the rescue never came.",550,4096,"emberwatch-signet",Site("winter-letters",9,"Read the expedition letters."),Site("glass-record",10,"Read the glass archivist's record."));
    // A Kill of 1 on "rimedrake", the same key martial-stillstorm uses.
    yield return Story("mountain-witness","A Name Above the Storm","Emberwatch sage",14,"Climb Shatterspine, defeat Skeld the rime drake, and read the summit witness-stone beyond him. Do not mistake victory over the drake for readiness to challenge Vaelrith.",900,16384,"stormwitness-ring",Kill("rimedrake",11,"Defeat Skeld, the rime drake.",1),Site("summit-witness",12,"Read the summit witness-stone."));
    yield return Story("bellwater-names","A Bell for Every Name","Sister Meriel",11,"Bellwater's dead were promised names, not numbers. Read the abbey font, the drowned transept memorial, and the cantor's ledger in order. Return to Meriel in Lanternwake.",600,8192,"bellkeepers-chain",Site("abbey-font",16,"Read the ruined baptismal font."),Site("abbey-memorial",16,"Read the transept memorial."),Site("cantor-ledger",16,"Read the cantor's ledger."));
    yield return Story("fen-lights","The Ones Who Light the Way","Nessa the lamplighter",8,"Three abandoned lantern posts still mark the dry crossing to Lanternwake. Tend the ferry wick, the reedwatch wick, and the chapel wick. Each flame remembers a traveller.",280,2048,"wickkeeper-gloves",Site("fen-ferry-wick",15,"Tend the ferry wick."),Site("fen-reed-wick",15,"Tend the reedwatch wick."),Site("fen-chapel-wick",15,"Tend the chapel wick."));
    // Prerequisite names the inline quest "sage-Thornwatch sage"; the space in that id is part of
    // the string.
    yield return Story("dark-threshold","Where the Stars Go","Astronomer Cael",16,"Read the broken star lens in the Ashen Observatory, cross its night gate, and examine the first anchor inside Nocturne. Carry a lit lantern: that hungry darkness swallows even its light before it reaches far.",1000,32768,"nocturne-compass",Site("broken-star-lens",7,"Read the broken star lens."),Site("night-anchor",18,"Examine Nocturne's first anchor.")) with{Prerequisite="sage-Thornwatch sage"};
    // Requires dark-threshold. The Kill shares "eclipseking" with pack-legend, and the Site key
    // "eclipse-east" also appears in rogue-unbroken-shadow.
    yield return Story("last-dawn","The Dawn We Owe","Keeper Isolde",19,"Nocturne is the shadow cast by a stolen sunrise. Break the western and eastern eclipse anchors, enter the Palace of the Last Eclipse, and defeat Avaroth. Return to Isolde with a dawn that belongs to everyone.",2200,131072,"dawn-returned",Site("eclipse-west",18,"Break the western eclipse anchor."),Site("eclipse-east",18,"Break the eastern eclipse anchor."),Kill("eclipseking",19,"Defeat Avaroth, King of the Last Eclipse.",1)) with{Prerequisite="dark-threshold"};
    // A Knight-only quest that requires iron-prisoner. Two of its Site keys also appear in
    // royal-oath and pack-night.
    yield return Story("knight-last-oath","The Shield That Stayed","Captain Sen / Knight",16,"A true oath protects those who cannot repay it. Recover the Iron Warrens oathstone, defeat Hroth in the Rimebound Halls, then renew the oath at Nocturne's refuge. Return to Sen for Oathkeeper's Aegis.",1200,32768,"oathkeeper-aegis",Site("iron-oathstone",2,"Recover the oathstone."),Kill("Hroth, the Bell Keeper",9,"Defeat Hroth.",1),Site("refuge-oath",18,"Renew the oath at the refuge.")) with{RequiredClass=Profession.Knight,Prerequisite="iron-prisoner"};
    // Cleric-only, and requires bellwater-names. The Kill key is "bellwraith".
    yield return Story("cleric-last-mercy","Mercy After the Bells","Sister Alis / Cleric",16,"Read Bellwater's mercy tablet, free Mother Veyra from her drowned hymn, then offer a final prayer at Nocturne's lost chapel. Alis will awaken Dawn's Morrow.",1200,32768,"dawns-morrow",Site("mercy-tablet",16,"Read the mercy tablet."),Kill("bellwraith",16,"Defeat Mother Veyra.",1),Site("lost-chapel",18,"Offer the last prayer.")) with{RequiredClass=Profession.Cleric,Prerequisite="bellwater-names"};
    // Wizard-only. It shares the "sage-Thornwatch sage" prerequisite and the "broken-star-lens"
    // key with dark-threshold.
    yield return Story("wizard-star-memory","The Star That Remembered","Magister Orin / Wizard",17,"Tune the Ashen Observatory's star lens, defeat Aevren in the Glass Sepulchre, and read the impossible constellation in Nocturne. Orin will set its memory into a staff.",1200,49152,"star-memory",Site("broken-star-lens",7,"Tune the broken star lens."),Kill("Aevren, the Unthawed",10,"Defeat Aevren.",1),Site("unwritten-stars",18,"Read the impossible constellation.")) with{RequiredClass=Profession.Wizard,Prerequisite="sage-Thornwatch sage"};
    // Thaumaturge-only, and requires dark-threshold. It reuses "heartroot-echo" and
    // "ancienttreant".
    yield return Story("thaumaturge-covenant","A Covenant Without Chains","Seer Nyra / Thaumaturge",17,"Learn the root-spirit's true name in Heartroot, defeat Oruun, then release the bound shade at the Palace's covenant altar. Return to Nyra: a willing companion is stronger than a stolen soul.",1200,49152,"veil-covenant",Site("heartroot-echo",14,"Learn the root-spirit's true name."),Kill("ancienttreant",17,"Defeat Oruun.",1),Site("covenant-altar",19,"Release the bound shade.")) with{RequiredClass=Profession.Thaumaturge,Prerequisite="dark-threshold"};
    // Rogue-only, and requires courier-letters. It has only Site steps, so it has no Kill count.
    yield return Story("rogue-unbroken-shadow","The Theft of a Shadow","Vessa / Rogue",16,"Read the Thornwatch dead drop in Greywind March, recover the hidden seal in the Ashen Observatory, then steal back the nightglass from the eastern eclipse anchor. Return to Vessa. There is no kill requirement: your task is to get in and out alive.",1200,32768,"nightglass-fang",Site("rogue-dead-drop",20,"Read the dead drop."),Site("ashen-hidden-seal",7,"Recover the hidden seal."),Site("eclipse-east",18,"Recover the nightglass.")) with{RequiredClass=Profession.Rogue,Prerequisite="courier-letters"};
    // Martial Artist-only, and requires winter-road.
    yield return Story("martial-stillstorm","The Stillness Inside Thunder","Master Ren / Martial Artist",17,"Meditate at the drowned stillwater basin, defeat Skeld on Shatterspine, then meditate at the eye of Nocturne's silent storm. Return to Ren with patience earned under pressure.",1200,49152,"stillstorm-wraps",Site("stillwater-basin",1,"Meditate at the stillwater basin."),Kill("rimedrake",11,"Defeat Skeld.",1),Site("silent-storm",18,"Meditate at the silent storm.")) with{RequiredClass=Profession.MartialArtist,Prerequisite="winter-road"};
  }
  /// <summary>
  /// Mixes a Story quest with a constructor-built quest.
  /// </summary>
  private static IEnumerable<QuestDefinition> UpdateNineQuests()
  {
    // A Site step followed by a Kill keyed by the display name "Ser Caldris, the Tidebound".
    yield return Story("tidebound-watch","A Watch Without Dawn","Sage Elowen",8,"Swim to Tidebound Keep in Asterfall's northeastern waters. Reach its southern landing, then walk through the opening in the south wall. Within, read the sunken oath before challenging Ser Caldris and releasing him from his endless watch. Bring a companion and leave strength for the return crossing.",180,2048,"tideward-pendant",Site("tidebound-oath",0,"Read the sunken oath inside Tidebound Keep."),Kill("Ser Caldris, the Tidebound",0,"Defeat Ser Caldris.",1));
    // The target is 2: one black ore plus one Yttril fragment. No Steps are assigned.
    yield return new("nighttide-forging","The Fire in Black Stone","Orcs and goblins guard Blackvein Mine beside their northwest camp. Bring Torren one piece of black ore and one rarer blue-sparking Yttril fragment from its two levels. He will forge a one-handed blade of black steel and blue fire.",2,0,1024,false,"nighttide-longsword"){GiverName="Torren / Swordsmith",MinimumLevel=7};
  }
  private static IEnumerable<QuestDefinition> HomecomingQuests()
  {
    // A single Site step reusing "courier-east". No silver amount is given and the reward is an
    // orb.
    yield return Story("asterfall-homecoming","A Road Back Home","Tomas the courier",3,"Tomas turns a small orb between his weathered hands. 'Every road should remember where it began. Follow the road through Asterfall's east gate and read the old waystone in the meadow, then bring its first words back to me. The farther stones can wait. When you return, this orb will remember Asterfall for you.'",0,128,"orb-asterfall",Site("courier-east",0,"Read the East Meadow Waystone, then return to Tomas in Asterfall."));
  }
  private static IEnumerable<QuestDefinition> LotusQuests()
  {
    // Copied with `with` to set CasterOnly. Its three step keys, "rootboar", "heartroot-echo" and
    // "brine-mirror", reuse strings from other quests.
    yield return Story("black-lotus","A Bloom Beyond the Sun","Root-listener Edda",10,"Edda speaks of a black lotus that drinks the current beneath the earth. Quiet Old Bracken in Hollowroot, listen for the First Root's Echo in the depths beyond, then turn the Brine Mirror in Saltglass toward the remembered light. Return to Edda; she will bind the awakened bloom within an orb for one who walks a caster's path.",0,2048,"orb-black-lotus",Kill("rootboar",6,"Quiet Old Bracken in Hollowroot Den.",1),Site("heartroot-echo",14,"Listen to the First Root's Echo in Heartroot Depths."),Site("brine-mirror",5,"Turn the Brine Mirror in Saltglass Caverns.")) with{CasterOnly=true};
  }
  /// <summary>
  /// Inline entries come first, then each group in the order listed, and that order is the array's
  /// order. Every entry, inline ones included, goes through ProgressionPacing.BalanceQuest. Only
  /// crown-orcs passes true as the seventh argument. The inline armor quests take ClassRewards from
  /// Catalog.ClassArmor, keyed by slot strings such as "chest". Any exception raised here,
  /// including one from a helper call or the givers index, surfaces as a
  /// TypeInitializationException the first time QuestCatalog is used.
  /// </summary>
  public static readonly QuestDefinition[] All=new QuestDefinition[]{
      new("crown-orcs","The Crown's Road","Defeat five Briarclan orcs, then return to King Aurelian.",5,250,128,true,null),
      new("sage-Sage Elowen","Echoes Below the Grove","Seek the sunken stair in the woods north of Asterfall. Venture deep into the Drowned Halls and discover what remains beneath our feet, then bring word to Elowen.",30,100,128,false,null),
      new("sage-Willowcross sage","Salt and Memory","Venture into Saltglass Caverns and explore its salt-worn passages. Bring word of what lies beneath the shore to the sage at Willowcross outpost.",30,100,128,false,null),
      new("sage-Thornwatch sage","An Ember Against the Dark","Explore the Ashen Observatory and defeat six of its inhabitants. Cross the Greywind passage east of Willowcross and return to the Thornwatch sage in Greywind March for the Ring of the Cinder Oath.",6,500,8192,false,"cinder-oath"),
      new("greenwood-patrol","Greenwood Patrol","The forest roads need a patient guardian. After accepting, defeat eight bears, boars, bandits or Briarclan orcs in Asterfall's wilds. Elowen will commission armor suited to your calling.",8,220,256,false,null){GiverName="Sage Elowen",MinimumLevel=4,Prerequisite="sage-Sage Elowen",ClassRewards=Catalog.ClassArmor("chest")},
      new("hold-the-lantern","Hold the Lantern","Keep Emberwatch's supply trails open. After accepting, defeat six frostwolves, snow goblins or frost cultists in Frostmere Reach. Return to the Emberwatch sage for your discipline's bracers.",6,450,2048,false,null){GiverName="Emberwatch sage",MinimumLevel=8,ClassRewards=Catalog.ClassArmor("bracers")},
      new("bells-beneath-mire","Bells Beneath the Mire","The abbey bell still rings beneath the marsh. Enter Bellwater Abbey and defeat Mother Veyra, the Drowned Cantor after accepting this task. Return to Lanternwake for armor lined against the fen's poison.",1,900,8192,false,null){GiverName="Lanternwake sage",MinimumLevel=10,ClassRewards=Catalog.ClassArmor("legs")},
      new("root-that-remembers","The Root That Remembers","Veyra's bell has fallen silent, but the roots still drink the land. Defeat Oruun, Root of Ruin in the Verdant Maw after accepting this task. The sage will awaken a relic armor for your calling.",1,1600,32768,false,null){GiverName="Lanternwake sage",MinimumLevel=14,Prerequisite="bells-beneath-mire",ClassRewards=Catalog.ClassArmor("relic")}}
    .Concat(StoryQuests()).Concat(RoyalQuests()).Concat(AdventureQuests()).Concat(BackpackQuests()).Concat(UpdateNineQuests()).Concat(IgnarethQuests())
    .Concat(StillwaterQuests()).Concat(ReturningWeaponQuests()).Concat(LotusQuests()).Concat(HomecomingQuests()).Concat(PaleQuests())
    .Select(ProgressionPacing.BalanceQuest).ToArray();
}
