/*
 * Plays a one-time win or loss flourish on a result medallion. Static Show attaches this component
 * to the owner, or reuses an existing one, and Present plays once per identity string. Present
 * shrinks the medallion, adds a glow behind its children and builds a tween sequence that scales
 * the medallion back up, plays sounds at set times and expands and fades the glow. Clear is the
 * single teardown: it restores the scale and destroys the glow, and runs on completion, on a new
 * result, on disable or destroy, and when the medallion goes inactive.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class FantasyResultFeedback : MonoBehaviour
    {
        private Sequence sequence;
        private RectTransform target;
        private Vector3 restScale;
        private GameObject halo;
        /// <summary>
        /// Shown and history together remember the last 64 identities: the set gives the lookup and
        /// the queue gives the eviction order. After 65 distinct identities, the first one is
        /// forgotten and could play again.
        /// </summary>
        private readonly HashSet<string> shown = new HashSet<string>();
        private readonly Queue<string> history = new Queue<string>();
        public int PresentedResultCount { get; private set; }

        public static void Show(
            MonoBehaviour owner,
            string identity,
            bool victory,
            RectTransform medallion,
            bool reward)
        {
            // Does nothing outside play mode, for an inactive owner, for an empty identity or
            // without a medallion.
            if (owner == null || !owner.isActiveAndEnabled || !Application.isPlaying
                || string.IsNullOrEmpty(identity) || medallion == null) return;
            FantasyResultFeedback feedback = owner.GetComponent<FantasyResultFeedback>();
            if (feedback == null) feedback = owner.gameObject.AddComponent<FantasyResultFeedback>();
            feedback.Present(identity, victory, medallion, reward);
        }

        private void Present(string identity, bool victory, RectTransform medallion, bool reward)
        {
            // A repeated identity returns before any state changes, so a running flourish is not
            // restarted.
            if (!shown.Add(identity)) return;
            history.Enqueue(identity);
            if (history.Count > 64) shown.Remove(history.Dequeue());
            // Clear runs before target is reassigned, so an earlier medallion gets its rest scale
            // back first.
            Clear();
            target = medallion;
            restScale = target.localScale;
            // With a rest scale of 1, the medallion starts at 0.78 and eases back to 1 over 0.3
            // seconds.
            target.localScale = restScale * 0.78f;

            RectTransform glowRoot = new GameObject(
                "ResultGlow",
                typeof(RectTransform)).GetComponent<RectTransform>();
            glowRoot.SetParent(target, false);
            // As first sibling the glow draws behind the medallion's other children, and the
            // offsets extend it 12 units past each edge.
            glowRoot.SetAsFirstSibling();
            glowRoot.anchorMin = Vector2.zero;
            glowRoot.anchorMax = Vector2.one;
            glowRoot.offsetMin = new Vector2(-12f, -12f);
            glowRoot.offsetMax = new Vector2(12f, 12f);
            ComicImpactGraphic glow = glowRoot.gameObject.AddComponent<ComicImpactGraphic>();
            glow.color = victory
                ? new Color(1f, 0.74f, 0.25f, 0.28f)
                : new Color(0.75f, 0.31f, 0.3f, 0.18f);
            // Keeps the glow from intercepting clicks meant for the medallion.
            glow.raycastTarget = false;
            halo = glowRoot.gameObject;
            PresentedResultCount += 1;

            // SetUpdate(true) makes the sequence ignore Time.timeScale, and SetLink ties its
            // lifetime to this GameObject.
            sequence = DOTween.Sequence().SetUpdate(true).SetLink(gameObject);
            sequence.Append(target.DOScale(restScale, 0.3f).SetEase(Ease.OutBack));
            sequence.InsertCallback(
                0.08f,
                delegate
                {
                    FantasyAudioPlayer.Play(this, victory ? "victory" : "defeat");
                });
            if (reward)
            {
                sequence.InsertCallback(
                    0.28f,
                    delegate
                    {
                        FantasyAudioPlayer.Play(this, "reward");
                    });
            }
            sequence.Join(
                glowRoot.DOScale(1.35f, 0.65f).SetEase(Ease.OutQuad));
            sequence.Join(FantasyMotion.Fade(glow, 0f, 0.65f));
            // On completion, Clear restores the scale and removes the glow.
            sequence.OnComplete(Clear);
        }
        public void Clear()
        {
            sequence?.Kill();
            sequence = null;
            if (target != null) target.localScale = restScale;
            target = null;
            if (halo != null)
            {
                // Destroy takes effect only at the end of the frame, so deactivating first hides
                // the glow at once.
                halo.SetActive(false);
                Destroy(halo);
            }
            halo = null;
        }

        private void OnDisable()
        {
            Clear();
            // Disabling also stops any playing result sound.
            FantasyAudioPlayer audio = GetComponent<FantasyAudioPlayer>();
            if (audio != null) audio.GetComponent<AudioSource>().Stop();
        }

        private void OnDestroy()
        {
            Clear();
        }

        private void LateUpdate()
        {
            // Catches the medallion going inactive while this component stays enabled, which
            // OnDisable would miss.
            if (target == null || target.gameObject.activeInHierarchy) return;
            Clear();
            FantasyAudioPlayer audio = GetComponent<FantasyAudioPlayer>();
            if (audio != null) audio.GetComponent<AudioSource>().Stop();
        }
    }
}
