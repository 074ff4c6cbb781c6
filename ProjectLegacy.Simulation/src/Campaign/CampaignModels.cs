namespace ProjectLegacy.Simulation.Campaign;

/// <summary>Initial character creation choice.</summary>
public sealed record CharacterChoice(string Name, Campaign.Profession Class, int Portrait, int[] Scores, int Body = 0, int ProfileFace = -1, int ProfileLook = 0, string Surname = "")
{
    /// <summary>
    /// Every class preset sums to Pool*3 (72), so it passes Validate: the base array sums to 62,
    /// the primary stat gets +6, and Wisdom gets +4, or Intelligence when Wisdom is primary. Stat
    /// values index the array directly, so they must fall in 0–5.
    /// </summary>
    /// <summary>The realm dimension the character was chosen in, sent with its online deletion; one realm
    /// has one dimension, left empty.</summary>
    public string SelectedDimension { get; init; } = "";
    public const int Pool = 24; public static int[] Preset(Campaign.Profession p){int[] s=[10,10,12,10,10,10]; int a=(int)Campaign.Catalog.Class(p).Primary; s[a]+=6; s[a==(int)Campaign.Attribute.Wisdom?(int)Campaign.Attribute.Intelligence:(int)Campaign.Attribute.Wisdom]+=4; return s;}
    /// <summary>
    /// Returns null when the choice is valid.
    /// </summary>
    public string FullName=>string.IsNullOrWhiteSpace(Surname)?Name:Name+" "+Surname; public string? Validate() { if(string.IsNullOrWhiteSpace(Name)||Name.Trim().Length>20||Name.Trim().Any(c=>!char.IsLetterOrDigit(c)&&c!='-')) return "Choose a one-word first name, up to 20 letters, digits or hyphens."; if(Surname?.Trim().Length>24||(Surname??"").Trim().Any(c=>!char.IsLetter(c)&&c!='-'&&c!='\'')) return "A surname is optional: up to 24 letters, hyphens or apostrophes."; if(!Enum.IsDefined(Class)||Portrait<0||Portrait>4||Body<0||Body>1) return "Select a class and portrait."; if(ProfileFace<-1||ProfileFace>7||ProfileLook<0||ProfileLook>1) return "Select an available portrait face and look."; if(Scores.Length!=6||Scores.Any(s=>s<8||s>18)||Scores.Sum()!=Pool*3) return "Distribute all 24 points; each starting score must be 8–18."; return null; }
}

/// <summary>Authored gameplay action.</summary>
public sealed record Ability(string Id,string Name,Campaign.Profession Class,int Level,Effect Effect,int Power,int Cost,int Range,bool Magic,string Icon,string Description);

/// <summary>Currency scale: 1 gold = 100 silver, 1 platinum = 100 gold / 10,000 silver; 1 palladium = 100 platinum / 1,000,000 silver.</summary>
public static class Money
{
    public const long Gold = 100, Platinum = Gold * 100, Palladium = Platinum * 100;
    /// <summary>
    /// Tiers equal to zero are skipped, so 1,050,203 gives "1 palladium 5 platinum 2 gold 3
    /// silver".
    /// </summary>
    public static string Format(long silver){ if(silver==0) return "0 silver"; List<string> parts=new(); foreach(var (value,name) in new[]{(Palladium,"palladium"),(Platinum,"platinum"),(Gold,"gold"),(1L,"silver")}){long n=silver/value;silver%=value;if(n!=0)parts.Add($"{n:N0} {name}");} return string.Join(" ",parts); }
}
