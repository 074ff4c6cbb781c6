/*
 * Maps inventory art keys to rectangles on named illustration sheets and derives such keys from
 * items. Key builds a string: a boss signature, an "item-art-N" key, or the item's raw icon name.
 * Cut resolves a key by trying a fixed chain of matches and returns the first hit, or null if
 * nothing matches. The two rectangle tables are read only for "item-art-" keys.
 */
namespace ProjectLegacy.Simulation.Campaign;
public static class InventoryArtwork {
 /// <summary>
 /// Rectangles for item-art numbers 0 to 35, read as (x, y, w, h), where the array index equals the
 /// number.
 /// </summary>
 static readonly (int x,int y,int w,int h)[] first={(30,28,173,180),(233,30,185,172),(448,41,159,152),(646,37,164,156),(852,37,165,156),(1061,35,163,160),(27,241,176,161),(235,238,173,162),(442,238,174,161),(652,223,155,187),(845,233,187,178),(1064,217,170,200),(23,424,182,203),(252,434,132,185),(432,425,192,202),(641,432,183,191),(846,434,184,187),(1079,465,137,134),(42,667,139,132),(238,672,169,128),(454,662,137,145),(627,656,206,161),(843,648,189,181),(1045,649,194,166),(24,848,185,165),(259,836,140,183),(435,836,160,189),(631,852,205,154),(878,838,135,185),(1082,836,132,188),(26,1045,183,180),(241,1049,161,165),(422,1060,205,156),(646,1058,190,147),(874,1045,153,185),(1078,1045,137,180)};
 /// <summary>
 /// Rectangles for item-art numbers 36 to 51, indexed by the number minus 36; its 16 entries plus
 /// 36 give the 52-key limit that Cut checks.
 /// </summary>
 static readonly (int x,int y,int w,int h)[] second={(62,5,221,301),(368,10,237,298),(682,7,225,302),(995,4,239,305),(54,318,263,301),(331,320,300,299),(646,320,298,299),(979,344,262,262),(58,646,259,257),(398,624,196,280),(691,624,227,272),(1027,658,187,229),(65,928,250,297),(378,928,257,295),(698,928,231,296),(978,928,286,275)};
 /// <summary>
 /// Matching is case-sensitive, and any other key gives -1, which Cut treats as no ranged match.
 /// </summary>
 public static int RangedIndex(string key){return key switch{"ranged-bow"=>0,"ranged-warbow"=>1,"ranged-frostbow"=>2,"arrow-basic"=>3,"arrow-steel"=>4,"arrow-silver"=>5,"throwing-dagger"=>6,"steel-throwing-dagger"=>7,"throwing-star"=>8,"steel-throwing-star"=>9,_=>-1};}
 /// <summary>
 /// Ring art is checked first, so it wins over every later rule in this method.
 /// </summary>
 public static IllustrationCut Cut(string key){var ring=RingArtwork.Cut(key);if(ring!=null)return ring;if(key=="orb-dawns-reprieve")return new("aether-dawns-reprieve-v1",0,0,1280,1280,1280,1280);if(key=="orb-black-lotus")return new("aether-black-lotus",0,0,1024,1024,1024,1024);
  int o=Array.IndexOf(new[]{"orb-echo","orb-stillwater","orb-asterfall"},key);if(o>=0)return new("aether-utility-orbs",o*724,0,724,724,2172,724);
  // The offset uses integer division, so area-orb-poison (index 1) starts at 1983/4 = 495.
  int a=Array.IndexOf(new[]{"area-orb-lightning","area-orb-poison","area-poison-cloud","area-whirlwind"},key);if(a>=0)return new("moving-area-icons",a*1983/4,0,495,793,1983,793);
  if(key.StartsWith("outfit-art-")&&int.TryParse(key[11..],out int outfit)&&outfit>=0&&outfit<24)return new("itemization-armor",outfit%6*256,outfit/6*256,256,256,1536,1024);
  // utility/4 is integer division done before the multiply, so utility-art-5 gives 1*271.5 =
  // 271.5, which is truncated to 271.
  if(key.StartsWith("utility-art-")&&int.TryParse(key[12..],out int utility)&&utility>=0&&utility<16)return new("itemization-utility",utility%4*362,(int)(utility/4*271.5),362,271,1448,1086);
  int ranged=RangedIndex(key);if(ranged>=0)return new("aether-ranged",ranged%4*362,ranged/4*362,362,362,1448,1086);
  int i=key switch{"orb-wayfarer"=>0,"orb-lanternwake"=>1,"orb-cinderburst"=>2,"orb-starshard"=>3,"orb-mercy"=>4,"returning-hammer"=>11,"returning-axe"=>12,"returning-dagger"=>13,"returning-star"=>14,"obsidian-egg"=>15,_=>-1};
  // Any focus- key overrides i: spellbook picks 5 or 8, hex-doll picks 6 or 9, and anything else
  // picks 7 or 10, taking the larger value when the key ends in master or exalted;
  // focus-spellbook-master gives 8, which lands at 0, 626.
  if(key.StartsWith("focus-")){bool m=key.EndsWith("master")||key.EndsWith("exalted");i=key.Contains("spellbook")?(m?8:5):key.Contains("hex-doll")?(m?9:6):(m?10:7);} if(i>=0)return new("aether-items",i%4*313,i/4*313,313,313,1254,1254);
  if(key is"world-reedwatch-buckler"or"world-reedwatch-mantle")return new("world-reedwatch-gear-v5",key.EndsWith("buckler")?0:887,0,887,887,1774,887);
  // Only 8 to 15 are accepted; indices below 12 take one row offset and height and indices from 12
  // up take the other, so sanctuary-13 gives 313, 966, 313, 288.
  if(key.StartsWith("sanctuary-")&&int.TryParse(key[10..],out int s)&&s>=8&&s<16)return new("sanctuary-v21",s%4*313,s<12?690:966,313,s<12?278:288,1254,1254);
  // Numbers from 36 up switch both the table and the sheet, so item-art-40 reads second[4].
  if(!key.StartsWith("item-art-"))return null;if(!int.TryParse(key[9..],out int n)||n<0||n>=52)return null;bool second=n>=36;var v=second?InventoryArtwork.second[n-36]:first[n];return new(second?"inventory-items-v20b":"inventory-items-v20",v.x,v.y,v.w,v.h,second?1271:1254,second?1238:1254);}
 /// <summary>
 /// A BossChronicle signature short-circuits everything else; otherwise n starts at -1 and the
 /// later checks run in order, each overwriting n on a match, so a sword whose name contains both
 /// mace and dagger ends at 15.
 /// </summary>
 public static string Key(Item item){if(BossChronicle.SignatureArt(item)is string signature)return signature;int n=-1;var name=item.Name.ToLowerInvariant();if(item.Icon=="mace")n=11;if(item.Icon=="focusstaff")n=12;if(item.Icon=="boots")n=1;
  if(item.Icon=="gloves")n=item.Slot=="Bracers"?(name.Contains("steel")?30:31):name.Contains("wrap")?44:name.Contains("gauntlet")?43:0;
  // This also catches Ring-slot items with buff- icons, and any unlisted buff icon falls to 2.
  if(item.Icon=="ring"||(item.Slot=="Ring"&&item.Icon.StartsWith("buff-")))n=item.Icon switch{"buff-strength"=>3,"buff-dexterity"=>4,"buff-breath"=>5,"buff-fire"=>6,"buff-ice"=>7,"buff-storm"=>8,_=>2};
  if(item.Icon=="necklace")n=name.Contains("meadow")||name.Contains("fox")||name.Contains("serpent")?34:name.Contains("ember")||name.Contains("ox")?35:9;
  if(item.Icon=="focus")n=name.Contains("mirror")?45:name.Contains("compass")?46:10;
  if(item.Slot=="Off hand"&&item.Icon=="veil-covenant")n=10;if(item.Icon=="poison"&&item.Slot=="Reagent")n=13;if(item.Icon=="bow")n=14;if(item.Icon=="sword"&&name.Contains("mace"))n=11;if(item.Icon=="sword"&&name.Contains("dagger"))n=15;if(item.Icon=="pack")n=16;
  if(item.Icon=="gem")n=name.Contains("sapphire")?17:name.Contains("garnet")?18:name.Contains("diamond")?19:name.Contains("agate")?47:20;
  if(item.Icon=="hide")n=name.Contains("dragon")||name.Contains("drake")?23:name.Contains("frost")?22:21;
  if(item.Icon=="armor")n=item.Slot switch{"Arms"=>name.Contains("pauldron")?32:24,"Legs"=>name.Contains("greave")?28:29,"Chest"=>name.Contains("plate")?42:name.Contains("mail")?41:name.Contains("adept")?40:name.Contains("embroidered")?39:name.Contains("robe")?38:name.Contains("scout")?37:36,_=>36};
  // When no rule set n, the raw icon string is returned, and Cut matches it against its other
  // branches.
  if(item.Icon=="staff")n=name.Contains("grave")||name.Contains("veil")?50:name.Contains("ember")?49:48;return n<0?item.Icon:"item-art-"+n;}
}
