/*
 * Account and currency models. CurrencyData accepts either a list of balances or a single gold
 * amount and presents both the same way.
 */
using System;

namespace Expedition.Client.Core
{
    [Serializable]
    public class AccountData
    {
        public int id;
        public string username;
        public string email;
        public bool email_verified;
        public bool google_linked;
        public bool has_password;
    }

    [Serializable]
    public class CurrencyData
    {
        public long total;
        public CurrencyBalanceData[] balances;
        public long gold;

        public long GoldAmount
        {
            // A nonzero total wins over gold, and negative results clamp to 0. For example, total
            // 0 with gold 120 gives 120, and total -5 gives 0.
            get { return Math.Max(0, total != 0 ? total : gold); }
        }

        public CurrencyBalanceData[] DisplayBalances()
        {
            // With no balances, a single gold entry is built from GoldAmount. Otherwise the same
            // array is returned without copying.
            if (balances == null || balances.Length == 0)
            {
                return new[]
                {
                    new CurrencyBalanceData { key = "gold", label = "Gold", amount = GoldAmount },
                };
            }
            return balances;
        }
    }

    [Serializable]
    public class CurrencyBalanceData
    {
        public string key;
        public string label;
        public long amount;
    }
}
