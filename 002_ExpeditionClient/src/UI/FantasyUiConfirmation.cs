/*
 * Plays a confirmation cue once per receipt string. It remembers the last 128 receipts in a set,
 * with a queue that evicts the oldest, so a receipt plays again only after 128 newer ones.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Expedition.Client.UI
{
    public static class FantasyUiConfirmation
    {
        private static readonly HashSet<string> seen = new HashSet<string>();
        private static readonly Queue<string> order = new Queue<string>();
        public static bool Present(MonoBehaviour owner, string receipt, string cue)
        {
            // Returns false without sound for a missing or inactive owner, outside play mode, for
            // an empty receipt or cue, or for a receipt already seen; HashSet.Add also records a
            // new one.
            if (owner == null || !owner.isActiveAndEnabled || !Application.isPlaying || string.IsNullOrEmpty(receipt)
                || string.IsNullOrEmpty(cue) || !seen.Add(receipt)) return false;
            order.Enqueue(receipt);
            while (order.Count > 128) seen.Remove(order.Dequeue());
            FantasyAudioPlayer.Play(owner, cue, null);
            return true;
        }
    }
}
