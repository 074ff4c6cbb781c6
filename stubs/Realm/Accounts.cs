// STAND-IN: the account store of the Zennevo realm (play.zennevo.example) for GameRoutes.cs. Accounts (name,
// PBKDF2 password hash, roster of CharacterChoice) live in <data>/accounts.json; each character's world is saved
// with the library's StateCodec in <data>/characters/<account>/<name>.json, and the items the game minted while
// playing (Catalog entries with a DefinitionId) in <data>/items.json, so characters are kept between sessions.
using System.Security.Cryptography;
using System.Text.Json;
using ProjectLegacy.Simulation;
using ProjectLegacy.Simulation.Campaign;
using ProjectLegacy.Simulation.Online;

namespace Zennevo.Realm
{
    sealed class Account
    {
        public string Name { get; set; }
        public string Salt { get; set; }
        public string Hash { get; set; }
        public List<CharacterChoice> Characters { get; set; } = new();
    }

    /// <summary>A character between sessions: its world fields, what it has explored, and its lobby overview.</summary>
    sealed record CharacterSave(Dictionary<string, JsonElement> Self, Tile[][] Explored, CharacterOverview Overview);

    sealed class Accounts
    {
        readonly string folder;
        readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);

        public Accounts(string folder)
        {
            this.folder = folder;
            string file = Path.Combine(folder, "accounts.json");
            if (File.Exists(file)) foreach (Account account in JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(file))) accounts[account.Name] = account;
            string items = Path.Combine(folder, "items.json");
            if (File.Exists(items))
                foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, Item>>(File.ReadAllText(items), StateCodec.Options)) Catalog.Items[pair.Key] = pair.Value;
        }

        public static bool ValidName(string name) => name is { Length: >= 3 and <= 24 } && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

        public Account Find(string name) => name != null && accounts.TryGetValue(name, out Account account) ? account : null;

        public Account Create(string name, string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account { Name = name, Salt = Convert.ToBase64String(salt), Hash = Convert.ToBase64String(Derive(password, salt)) };
            accounts[name] = account;
            Save();
            return account;
        }

        public static bool Check(Account account, string password) =>
            CryptographicOperations.FixedTimeEquals(Derive(password ?? "", Convert.FromBase64String(account.Salt)), Convert.FromBase64String(account.Hash));

        static byte[] Derive(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

        /// <summary>Character names are unique in the realm, whatever account holds them.</summary>
        public bool NameTaken(string name) => accounts.Values.Any(a => a.Characters.Any(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));

        public void Save() => Write(Path.Combine(folder, "accounts.json"), JsonSerializer.Serialize(accounts.Values.ToList(), RealmServer.JsonOptions));

        string SavePath(Account account, string name) => Path.Combine(folder, "characters", account.Name.ToLowerInvariant(), name.ToLowerInvariant() + ".json");

        public CharacterSave Load(Account account, string name) =>
            File.Exists(SavePath(account, name)) ? JsonSerializer.Deserialize<CharacterSave>(File.ReadAllText(SavePath(account, name)), StateCodec.Options) : null;

        public void Store(Account account, CampaignWorld world)
        {
            var save = new CharacterSave(StateCodec.Capture(world), world.Regions.Select(r => r.Explored.ToArray()).ToArray(), new CharacterOverview(world.Hero.Level, world.Map.Name));
            Write(SavePath(account, world.Hero.Name), JsonSerializer.Serialize(save, StateCodec.Options));
            Write(Path.Combine(folder, "items.json"), JsonSerializer.Serialize(Catalog.Items.Where(p => p.Value.DefinitionId != null).ToDictionary(), StateCodec.Options));
        }

        public void Delete(Account account, CharacterChoice choice)
        {
            account.Characters.Remove(choice);
            Save();
            File.Delete(SavePath(account, choice.Name));
        }

        /// <summary>Level and region of each character; one never saved yet stands at level 1 in no region.</summary>
        public Dictionary<string, CharacterOverview> Overview(Account account) => account.Characters.ToDictionary(c => c.Name,
            c => File.Exists(SavePath(account, c.Name)) ? JsonDocument.Parse(File.ReadAllText(SavePath(account, c.Name))).RootElement.GetProperty("Overview").Deserialize<CharacterOverview>() : new CharacterOverview(1, ""));

        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", text);
            File.Move(path + ".tmp", path, true);
        }
    }
}
