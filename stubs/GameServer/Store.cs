// Stand-in for the game's API server, not the server. The one in-memory store: accounts with
// hashed passwords, bearer tokens issued and revoked, login-device markers, characters with their
// stats, gold, backpack and equipment, and pending website sign-ins. Take `lock (store.Sync)` around
// every read and change (Api.ForAccount / Api.ForCharacter do it for endpoint handlers).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace FenvoVio.GameServer
{
    public sealed class Account
    {
        public int Id;
        public string Username;
        public string Email;
        public byte[] PasswordSalt;
        public byte[] PasswordHash;
        public bool EmailVerified;
        public string VerificationToken;
        /// <summary>Login-device markers issued to this account (X-FenvoVio-Login-Device).</summary>
        public readonly HashSet<string> LoginDevices = new HashSet<string>();

        public bool CheckPassword(string password) =>
            password != null && CryptographicOperations.FixedTimeEquals(Store.HashPassword(password, PasswordSalt), PasswordHash);
    }

    public sealed class TokenRecord
    {
        public string Token;
        public int AccountId;
        public DateTime IssuedAt;
        public bool Revoked;
    }

    /// <summary>A website sign-in started by the client (POST /auth/client-login/start).</summary>
    public sealed class ClientLogin
    {
        public string RequestId;
        public string PollToken;
        public string CodeChallenge;
        public string DisplayCode;
        public DateTime ExpiresAt;
        /// <summary>Set by the website's approval; 0 while pending.</summary>
        public int ApprovedAccountId;
    }

    /// <summary>One item a character owns, in its backpack or an equipment slot. Copied from a template
    /// and then free to change (upgrades, rolls).</summary>
    public sealed class Item
    {
        public int Id;
        public string TemplateKey;
        public string Name;
        public string Slot;
        public string Rarity;
        public string AllowedClass;
        public string PrototypeKey;
        public string Description;
        public int ItemLevel;
        public double Atk, Def, Spd, Crit, CritDamage;
        public int Hp;
        /// <summary>Weapons only; 0 and 0 elsewhere.</summary>
        public double MinDamage, MaxDamage;
        public double Gearscore, BaseGearscore;
        public int Value;
        public int UpgradeLevel;
        /// <summary>The set this item belongs to, or null.</summary>
        public ItemSet Set;

        public int SellValue => Math.Max(1, Value / 2);
        public int RarityRank => Math.Max(0, Array.IndexOf(GameContent.Rarities, Rarity));
        public bool RequiresSellConfirmation => RarityRank >= GameContent.SellConfirmationRank;
        public bool IsWeapon => Slot == "weapon";
    }

    public sealed class Character
    {
        public int Id;
        public int AccountId;
        public string Name;
        public string ClassKey;
        public int Level = 1;
        public int Xp;
        public int Hp;
        public long Gold;
        /// <summary>Boss tokens and other materials by currency key (e.g. boss_token_t1); gold is Gold.</summary>
        public readonly Dictionary<string, int> Tokens = new Dictionary<string, int>();
        public DateTime CreatedAt;
        public readonly List<Item> Backpack = new List<Item>();
        /// <summary>Slot name (GameContent.EquipmentSlots) to the item worn there; an empty slot has no entry.</summary>
        public readonly Dictionary<string, Item> Equipment = new Dictionary<string, Item>();

        public ClassInfo Class => GameContent.Classes[ClassKey];
        public IEnumerable<Item> Equipped => GameContent.EquipmentSlots.Where(Equipment.ContainsKey).Select(slot => Equipment[slot]);
        public int InventoryCapacity => GameContent.InventoryCapacity;
        public bool MaxLevel => Level >= GameContent.LevelCap;

        public int MaxHp => Class.MaxHp + Class.HpPerLevel * (Level - 1) + Equipped.Sum(item => item.Hp);
        public double Atk => Class.Atk + Class.AtkPerLevel * (Level - 1) + Equipped.Sum(item => item.Atk);
        public double Def => Class.Def + Class.DefPerLevel * (Level - 1) + Equipped.Sum(item => item.Def);
        public double Spd => Class.Spd + Class.SpdPerLevel * (Level - 1) + Equipped.Sum(item => item.Spd);
        public double Crit => Class.Crit + Equipped.Sum(item => item.Crit);
        public double CritDamage => Class.CritDamage + Equipped.Sum(item => item.CritDamage);
        public double CritMultiplier => 1.75 + CritDamage;
        /// <summary>Against an attacker of the same level: Def / (Def + 10 + 2.5 × level), at most 0.75.</summary>
        public double DefenseMitigation => Math.Min(0.75, Def / (Def + 10 + 2.5 * Level));
        public double Gearscore => Equipped.Sum(item => item.Gearscore);
        /// <summary>The equipped weapon's damage, or bare hands (1–2).</summary>
        public (double Min, double Max) WeaponDamage =>
            Equipment.TryGetValue("weapon", out var weapon) ? (weapon.MinDamage, weapon.MaxDamage) : (1, 2);

        public Item FindItem(int itemId) =>
            Backpack.FirstOrDefault(item => item.Id == itemId) ?? Equipped.FirstOrDefault(item => item.Id == itemId);

        /// <summary>Moves a backpack item into its slot; whatever was worn there goes back to the backpack.</summary>
        public void Equip(Item item)
        {
            if (!Backpack.Contains(item)) throw new ApiException(404, "NOT_FOUND", "That item is not in your backpack.");
            if (!GameContent.EquipmentSlots.Contains(item.Slot)) throw new ApiException(409, "ITEM_NOT_EQUIPPABLE", "That item cannot be equipped.");
            if (item.AllowedClass != null && item.AllowedClass != ClassKey)
                throw new ApiException(409, "ITEM_CLASS_MISMATCH", "Only a " + GameContent.Classes[item.AllowedClass].Label + " can use " + item.Name + ".");
            KeepHealth(() =>
            {
                Backpack.Remove(item);
                if (Equipment.TryGetValue(item.Slot, out var worn)) Backpack.Add(worn);
                Equipment[item.Slot] = item;
            });
        }

        public Item Unequip(string slot)
        {
            if (!Equipment.TryGetValue(slot, out var worn)) throw new ApiException(409, "SLOT_EMPTY", "Nothing is equipped in that slot.");
            if (Backpack.Count >= InventoryCapacity) throw new ApiException(409, "INVENTORY_FULL", "Your backpack is full.");
            KeepHealth(() =>
            {
                Equipment.Remove(slot);
                Backpack.Add(worn);
            });
            return worn;
        }

        /// <summary>Removes a backpack item and adds its sell value to the gold; returns the gold gained.</summary>
        public int Sell(Item item)
        {
            if (Equipped.Contains(item)) throw new ApiException(409, "ITEM_EQUIPPED", "Unequip the item before selling it.");
            if (!Backpack.Remove(item)) throw new ApiException(404, "NOT_FOUND", "That item is not in your backpack.");
            Gold += item.SellValue;
            return item.SellValue;
        }

        /// <summary>Adds experience; returns each level reached (empty when none).</summary>
        public List<int> AddXp(int amount)
        {
            var reached = new List<int>();
            Xp += Math.Max(0, amount);
            while (!MaxLevel && Xp >= GameContent.XpToNext(Level))
            {
                Xp -= GameContent.XpToNext(Level);
                KeepHealth(() => Level++);
                reached.Add(Level);
            }
            if (MaxLevel) Xp = 0;
            return reached;
        }

        /// <summary>A character at full health stays at full health when its maximum changes.</summary>
        void KeepHealth(Action change)
        {
            bool full = Hp >= MaxHp;
            change();
            Hp = full ? MaxHp : Math.Min(Hp, MaxHp);
        }
    }

    public sealed class Store
    {
        /// <summary>The one lock around every read and change of the store.</summary>
        public readonly object Sync = new object();
        public readonly GameServerSettings Settings;
        public readonly Dictionary<int, Account> Accounts = new Dictionary<int, Account>();
        public readonly Dictionary<string, TokenRecord> Tokens = new Dictionary<string, TokenRecord>();
        public readonly Dictionary<int, Character> Characters = new Dictionary<int, Character>();
        public readonly Dictionary<string, ClientLogin> ClientLogins = new Dictionary<string, ClientLogin>();
        readonly Dictionary<Type, object> modules = new Dictionary<Type, object>();
        int nextAccountId, nextCharacterId, nextItemId;

        public Store(GameServerSettings settings) { Settings = settings ?? new GameServerSettings(); }

        /// <summary>Per-store state of a later endpoint module (one T per store, made on first use), so
        /// modules keep their own data without changing this file. Call it under Sync.</summary>
        public T Module<T>() where T : class, new()
        {
            if (!modules.TryGetValue(typeof(T), out var state)) modules[typeof(T)] = state = new T();
            return (T)state;
        }

        public static string NewToken(int bytes = 32) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

        internal static byte[] HashPassword(string password, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 20000, HashAlgorithmName.SHA256, 32);

        // ---- accounts and tokens

        public Account FindAccount(string username) =>
            Accounts.Values.FirstOrDefault(account => string.Equals(account.Username, username?.Trim(), StringComparison.OrdinalIgnoreCase));

        public Account CreateAccount(string username, string email, string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var account = new Account
            {
                Id = ++nextAccountId, Username = username.Trim(), Email = email?.Trim() ?? string.Empty,
                PasswordSalt = salt, PasswordHash = HashPassword(password, salt), VerificationToken = NewToken(16),
            };
            Accounts[account.Id] = account;
            return account;
        }

        public string IssueToken(Account account)
        {
            var token = NewToken();
            Tokens[token] = new TokenRecord { Token = token, AccountId = account.Id, IssuedAt = DateTime.UtcNow };
            return token;
        }

        /// <summary>The account of an issued, unrevoked token; null for a missing, unknown or revoked one.</summary>
        public Account AccountForToken(string token) =>
            token != null && Tokens.TryGetValue(token, out var record) && !record.Revoked ? Accounts.GetValueOrDefault(record.AccountId) : null;

        public bool RevokeToken(string token)
        {
            if (token == null || !Tokens.TryGetValue(token, out var record) || record.Revoked) return false;
            record.Revoked = true;
            return true;
        }

        /// <summary>Returns the presented marker when it is one this account was given, otherwise a new one
        /// (matching the client's [A-Za-z0-9_.-]{1,128}).</summary>
        public string IssueLoginDevice(Account account, string presented)
        {
            if (presented != null && account.LoginDevices.Contains(presented)) return presented;
            var marker = "device_" + NewToken(16);
            account.LoginDevices.Add(marker);
            return marker;
        }

        // ---- characters and items

        public List<Character> CharactersOf(Account account) =>
            Characters.Values.Where(character => character.AccountId == account.Id).OrderBy(character => character.Id).ToList();

        /// <summary>The character with this id when it belongs to the account, else null.</summary>
        public Character CharacterOf(Account account, int characterId) =>
            Characters.TryGetValue(characterId, out var character) && character.AccountId == account.Id ? character : null;

        public Character CreateCharacter(Account account, string name, string classKey)
        {
            var character = new Character
            {
                Id = ++nextCharacterId, AccountId = account.Id, Name = name, ClassKey = classKey,
                Gold = GameContent.StartingGold, CreatedAt = DateTime.UtcNow,
            };
            foreach (var key in GameContent.StartingKits[classKey]) character.Backpack.Add(CreateItem(key));
            character.Hp = character.MaxHp;
            Characters[character.Id] = character;
            return character;
        }

        public void DeleteCharacter(Character character) => Characters.Remove(character.Id);

        /// <summary>A new item with a fresh id, copied from GameContent.Items[templateKey].</summary>
        public Item CreateItem(string templateKey) => CreateItem(GameContent.Items[templateKey]);

        /// <summary>A new item with a fresh id, copied from a template (also a module's own).</summary>
        public Item CreateItem(ItemTemplate t)
        {
            return new Item
            {
                Id = ++nextItemId, TemplateKey = t.Key, Name = t.Name, Slot = t.Slot, Rarity = t.Rarity, AllowedClass = t.AllowedClass,
                PrototypeKey = t.PrototypeKey, Description = t.Description, ItemLevel = t.ItemLevel, Atk = t.Atk, Def = t.Def, Hp = t.Hp,
                Spd = t.Spd, Crit = t.Crit, CritDamage = t.CritDamage, MinDamage = t.MinDamage, MaxDamage = t.MaxDamage,
                Gearscore = t.Gearscore, BaseGearscore = t.Gearscore, Value = t.Value, Set = t.Set,
            };
        }
    }
}
