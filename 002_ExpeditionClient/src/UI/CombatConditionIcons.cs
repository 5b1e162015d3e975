/*
 * Picks the icon texture for a status effect. An explicit icon path on the status wins. Otherwise
 * a fixed condition name is chosen from the status kind, or from which stat a multiplier changes
 * and in which direction, and loaded from the conditions folder. A null status or no matching rule
 * gives null.
 */
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI
{
    public static class CombatConditionIcons
    {
        private const string Root = "QuaveZo/Art/Combat/Conditions/";

        public static Texture2D Resolve(StatusData status)
        {
            if (status == null) return null;
            Texture2D explicitIcon = string.IsNullOrEmpty(status.icon) ? null : ClientContent.Load<Texture2D>(status.icon);
            if (explicitIcon != null) return explicitIcon;
            string key = null;
            if (status.kind == "mark") key = "mark";
            else if (status.kind == "shield") key = "protection";
            else if (status.kind == "set_charge") key = "empowered";
            else if (status.kind == "dot" && (status.dot == "poison" || status.dot == "burn")) key = status.dot;
            else if (status.multiplier > 0f && !Mathf.Approximately(status.multiplier, 1f))
            {
                // Reached only for a multiplier above 0 and not about 1. For example, speed at 0.8
                // gives "slow" and defense at 0.7 gives "armor_broken".
                bool buff = status.multiplier > 1f;
                switch (status.stat)
                {
                    case "speed": key = buff ? "haste" : "slow"; break;
                    // For damage_taken a multiplier above 1 maps to vulnerable and one below 1
                    // maps to protection. A stat not listed leaves no icon.
                    case "damage_taken": key = buff ? "vulnerable" : "protection"; break;
                    case "defense": key = buff ? "protection" : "armor_broken"; break;
                    case "attack": case "damage_dealt": key = buff ? "empowered" : "weakened"; break;
                }
            }
            return key != null ? ClientContent.Load<Texture2D>(Root + key) : null;
        }
    }
}
