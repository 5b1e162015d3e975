/*
 * Turns daily boss reward and equipment set data into display strings, each fragment fetched from
 * UiText by key with an English fallback template and arguments filled by position.
 */
using System.Text; using Expedition.Client.Core;
namespace Expedition.Client.UI {
/// <summary>Daily Boss reward is localized shared item data plus player-set identity.</summary>
public static class DailyBossPresentation {
    public static string Reward(DailyBossRewardData reward) {
        if (reward == null || !reward.IsComplete) return UiText.Get("dailyboss.reward.unavailable", "Reward information unavailable.", System.Array.Empty<object>());
        // Only the kind "token" gets the amount line; any other kind is formatted as a set piece
        // and reads reward.set.
        if (reward.kind == "token") return UiText.Get("dailyboss.reward.token", "{0} {1} | Tier {2}", new object[] { reward.amount, reward.label, reward.tier });
        return UiText.Get("dailyboss.reward.set", "{0} | {1}\n{2} | Tier {3}\n{4}", new object[] { reward.label, ItemPresentation.Capitalize(reward.slot), reward.set.label, reward.tier, reward.set.identity });
    }
    public static string SetBonuses(SetInfoData set) {
        if (set == null || !set.IsComplete) return string.Empty;
        StringBuilder bonuses = new StringBuilder(UiText.Get("dailyboss.set.heading", "{0} | Tier {1}", new object[] { set.label, set.tier }));
        // The equipped count and Active/Inactive markers appear only when piece_total is positive,
        // e.g. 2 of 4 gives " | 2/4 equipped".
        if (set.piece_total > 0)
            bonuses.Append(UiText.Get("dailyboss.set.equipped", " | {0}/{1} equipped", new object[]{set.equipped_pieces, set.piece_total}));
        bonuses.Append("\n").Append(set.identity);
        // Each bonus goes on its own line, such as "2 pieces: description (Active)".
        foreach (SetBonusData bonus in set.bonuses) bonuses.Append("\n").Append(UiText.Get("dailyboss.set.bonus", "{0} pieces: {1}", new object[] { bonus.pieces, bonus.description })).Append(set.piece_total > 0 ? bonus.active ? UiText.Get("dailyboss.set.active", " (Active)", System.Array.Empty<object>()) : UiText.Get("dailyboss.set.inactive", " (Inactive)", System.Array.Empty<object>()) : string.Empty);
        return bonuses.ToString();
    }
}
}
