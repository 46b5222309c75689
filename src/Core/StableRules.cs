using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TameLab.Core {
    /// <summary>One creature kind of the stable</summary>
    public sealed class Good {
        public Good(string prefab, string name, string description, string prices, LimitGroup group = LimitGroup.Shop) {
            Prefab = prefab;
            Name = name;
            Description = description;
            DefaultPrices = prices;
            Group = group;
        }

        /// <summary>Vanilla prefab name of the good</summary>
        public string Prefab { get; }

        public string Name { get; }
        public string Description { get; }

        /// <summary>Prices of the three tiers as text; null for goods that are not sold</summary>
        public string DefaultPrices { get; }

        public LimitGroup Group { get; }

        public bool Sold => DefaultPrices != null;

        /// <summary>True for goods that fly.</summary>
        public bool Flyer => Group == LimitGroup.Bats || Group == LimitGroup.Voltures;
    }

    /// <summary>Settled data and arithmetic of the administration window</summary>
    public static class StableRules {
        /// <summary>Number of star tiers of every sellable good.</summary>
        public const int Tiers = 3;

        public const string ChestRole = "bank.chest";
        public const string SignRole = "bank.sign";
        public const string OnlyCoins = "Этот сундук принимает только монеты.";
        public const string SignText = "Счёт: кладите монеты. Покупки в окне F8";

        public const float DefaultHealthMultiplier = 3f;

        public const float DefaultRegenMinutes = 15f;

        public const float DefaultBatFollowDistance = 10f;

        /// <summary>Speed along the orbit of a flying pet around its player.</summary>
        public const float OrbitSpeed = 4f;
        public const float OrbitHeightMin = 3f;
        public const float OrbitHeightMax = 8f;

        public const float DefaultCallCooldownSeconds = 60f;

        /// <summary>Point of the circle around the player at a moment; the seed shifts the phase so neighbours do not move alike.</summary>
        public static void Orbit(float radius, double time, int seed, out float x, out float height, out float z) {
            // A radius below one is raised to one, which also keeps the angular speed finite.
            double r = Math.Max(1, radius);
            // Only the low 16 bits of the seed, scattered by a golden-ratio factor so that
            // consecutive ids sit far apart, set the phase, mapped onto 0..2π.
            double offset = ((seed * 40503) & 0xFFFF) / 65536.0 * 2 * Math.PI;
            // Dividing by the radius keeps the speed along the path at OrbitSpeed: at radius 10
            // the angle grows by 0.4 rad per second.
            double angle = time * OrbitSpeed / r + offset;
            x = (float)(Math.Cos(angle) * r);
            z = (float)(Math.Sin(angle) * r);
            // The height has its own slow period and a tripled phase, so it does not rise and fall
            // in step with the circle.
            double oscillation = (Math.Sin(time * 0.5 + offset * 3) + 1) / 2; // 0..1
            height = (float)(OrbitHeightMin + oscillation * (OrbitHeightMax - OrbitHeightMin));
        }

        /// <summary>New health after the maximum changes: keeps the share of the bar, at most full</summary>
        public static float ScaleHealth(float health, float oldMax, float newMax) {
            // With no known old maximum the creature is set to full; a dead or negative health
            // stays at zero.
            if (oldMax <= 0 || health <= 0)
                return health <= 0 ? 0 : newMax;
            // Health above the old maximum counts as full. Example: 50 of 100, then the maximum
            // becomes 300, gives 150.
            float share = health >= oldMax ? 1 : health / oldMax;
            return share * newMax;
        }

        /// <summary>
        /// Only entries with prices are sold; the others exist for administrator spawning and their
        /// group limits.
        /// </summary>
        public static readonly Good[] Goods = {
            new Good("GoblinBrute", "Брут", "Брут фулингов", "10000,20000,30000"),
            new Good("SeekerBrute", "Искатель-солдат", "Искатель-солдат", "20000,40000,60000"),
            new Good("Bat", "Летучая мышь", "Летучая мышь", null, LimitGroup.Bats),
            new Good("Volture", "Стервулканник", "Стервулканник", null, LimitGroup.Voltures),
            new Good("GoblinBruteBros_nochest", "Тангр", "Тангр (мини-босс Хильдир)", null, LimitGroup.Bosses),
            new Good("Fenring_Cultist_Hildir_nochest", "Гейрафа", "Гейрафа (мини-босс Хильдир)", null, LimitGroup.Bosses),
        };

        public static IEnumerable<Good> SoldGoods => Goods.Where(g => g.Sold);

        /// <summary>
        /// Exact, case-sensitive prefab match; null when the prefab is not one of the goods.
        /// </summary>
        public static Good GoodOf(string prefab) => Goods.FirstOrDefault(g => g.Prefab == prefab);

        /// <summary>Good named by an administrator console: by prefab or by name, ignoring case.</summary>
        public static Good Find(string text) {
            string t = (text ?? "").Trim();
            return Goods.FirstOrDefault(g => string.Equals(g.Prefab, t, StringComparison.OrdinalIgnoreCase)
                || string.Equals(g.Name, t, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The level a tier spawns at: the tier plus one.</summary>
        public static int Level(int tier) => tier + 1;

        /// <summary>Parses "10000,20000,30000"; null when the text is not three positive numbers</summary>
        public static long[] ParsePrices(string text) {
            // Commas, semicolons and spaces all separate, and empty entries are dropped, so
            // "10000, 20000, 30000" parses.
            string[] parts = (text ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != Tiers)
                return null;
            var prices = new long[Tiers];
            for (int i = 0; i < Tiers; i++) {
                // Zero or negative prices reject the whole text rather than a single tier.
                if (!long.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out prices[i]) || prices[i] <= 0)
                    return null;
            }
            return prices;
        }

        /// <summary>The only question a purchase asks: position first, then balance against price, then owned against the limit</summary>
        public static Deal Decide(long balance, long price, int owned, int limit, bool near) {
            // The order decides which refusal the player sees: a player far away with too few
            // coins is told about the distance.
            if (!near)
                return Deal.TooFar;
            if (balance < price)
                return Deal.NeedCoins;
            // A limit of zero or below always yields LimitReached.
            return owned < limit ? Deal.Buy : Deal.LimitReached;
        }

        /// <summary>Parses the buy argument "GoblinBrute:1"; false when the prefab is not sold or the tier is outside 0..2</summary>
        public static bool TryParseBuy(string arg, out Good good, out int tier) {
            good = null;
            tier = 0;
            string[] parts = (arg ?? "").Split(':');
            // The tier must be 0..2 exactly.
            if (parts.Length != 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out tier) || tier < 0 || tier >= Tiers)
                return false;
            good = GoodOf(parts[0]);
            // Goods that exist but are not sold are refused, so the client cannot buy them.
            return good != null && good.Sold;
        }

        /// <summary>
        /// Invariant culture keeps the tier digits parseable by TryParseBuy on any locale.
        /// </summary>
        public static string BuyArg(Good good, int tier) => $"{good.Prefab}:{tier.ToString(CultureInfo.InvariantCulture)}";

        public static string Deposited(long coins, long balance) => $"Зачислено монет: {coins}. На счету: {balance}.";

        public static string Bought(Good good, int tier, long balance)
            => $"{good.Name} {Stars(tier)} куплен. Остаток на счету: {balance}.";

        /// <summary>Player's reason for a refused purchase</summary>
        public static string Refusal(Deal deal, Good good, long balance, long price, int limit) {
            switch (deal) {
                case Deal.NeedCoins:
                    // Only reached when the balance is below the price, so the shortfall is
                    // positive.
                    return $"На счету {balance}, не хватает {price - balance}.";
                case Deal.TooFar:
                    return "Покупать можно только в Чертоге славы.";
                default:
                    return $"У вас уже достаточно купленных существ (предел {limit}).";
            }
        }

        /// <summary>Seconds left on the cooldown, or zero when the player may call now; rounds up so the player never sees zero while still refused</summary>
        public static int CallWait(double now, double lastCall, float cooldown) {
            double left = lastCall + cooldown - now;
            // Example: 0.2 s left shows 1 rather than 0.
            return left <= 0 ? 0 : (int)Math.Ceiling(left);
        }

        public static string Called(int count) => count == 0
            ? "Ваших живых существ нет."
            : $"Ваши существа ({count}) рядом с вами и идут за вами.";

        public static string CallRefused(int wait) => $"Позвать снова можно через {wait} с.";

        /// <summary>
        /// Tier 2 reads "с 2 звёздами".
        /// </summary>
        public static string Stars(int tier) {
            switch (tier) {
                case 0: return "без звёзд";
                case 1: return "с 1 звездой";
                default: return $"с {tier} звёздами";
            }
        }
    }

    /// <summary>One sold good as the shop sees it: its owned count and three prices</summary>
    public sealed class ShopItem {
        public string Prefab = "";
        public int Owned;
        public long[] Prices = new long[StableRules.Tiers];
    }

    /// <summary>What the shop window shows, and its wire form; names and descriptions are not carried.</summary>
    public sealed class ShopState {
        public long Balance;
        public int Limit;
        public bool Near;
        public readonly List<ShopItem> Items = new List<ShopItem>();

        /// <summary>Creatures of this client in the world when the list was built</summary>
        public int Pets;

        /// <summary>Seconds until the player may call again; zero when calling is allowed</summary>
        public int CallWait;

        public int TotalOwned => Items.Sum(x => x.Owned);

        public string Serialize() {
            var inv = CultureInfo.InvariantCulture;
            var parts = new List<string> {
                Balance.ToString(inv), Limit.ToString(inv), Near ? "1" : "0",
                Pets.ToString(inv) + "," + CallWait.ToString(inv),
            };
            // Fields use ';' and item parts use '|', so a prefab containing either would break
            // Parse.
            parts.AddRange(Items.Select(x => x.Prefab + "|" + x.Owned.ToString(inv) + "|" + string.Join(",", x.Prices.Select(p => p.ToString(inv)))));
            return string.Join(";", parts);
        }

        public static ShopState Parse(string text) {
            string[] parts = (text ?? "").Split(';');
            var inv = CultureInfo.InvariantCulture;
            var s = new ShopState();
            // Balance, limit, near flag, then pet count and call wait.
            if (parts.Length < 4 || !long.TryParse(parts[0], NumberStyles.Integer, inv, out s.Balance)
                || !int.TryParse(parts[1], NumberStyles.Integer, inv, out s.Limit)
                || (parts[2] != "0" && parts[2] != "1"))
                return null;
            s.Near = parts[2] == "1";
            string[] counts = parts[3].Split(',');
            // NumberStyles.None refuses a sign, so a negative pet count or wait fails the whole
            // message.
            if (counts.Length != 2 || !int.TryParse(counts[0], NumberStyles.None, inv, out s.Pets) || !int.TryParse(counts[1], NumberStyles.None, inv, out s.CallWait))
                return null;
            // Any malformed item rejects the whole state rather than dropping that item.
            for (int i = 4; i < parts.Length; i++) {
                string[] itemParts = parts[i].Split('|');
                var item = new ShopItem();
                if (itemParts.Length != 3 || itemParts[0] == "" || !int.TryParse(itemParts[1], NumberStyles.Integer, inv, out item.Owned))
                    return null;
                item.Prefab = itemParts[0];
                // Prices must be three positive numbers, exactly as ParsePrices demands.
                item.Prices = StableRules.ParsePrices(itemParts[2]);
                if (item.Prices == null)
                    return null;
                s.Items.Add(item);
            }
            return s;
        }
    }

    /// <summary>One existing companion as the administration module reports it</summary>
    public sealed class PetInfo {
        public string Uid = "";
        public string Prefab = "";
        public int Level = 1;
        public string OwnerId = "";
        public string OwnerName = "";
        public float X, Z;
        /// <summary>Health and its maximum; negative when unknown, in which case they read as full.</summary>
        public float Health = -1;
        public float MaxHealth = -1;
    }

    /// <summary>One editable module setting</summary>
    public sealed class OptionInfo {
        public string Key = "";
        public string Value = "";
        public string Description = "";
        public string Allowed = "";
    }
}
