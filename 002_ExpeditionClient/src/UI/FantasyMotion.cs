/*
 * Wraps DOTween.To and DOTween.Punch to move, fade and shake UI elements. Each helper reads and
 * writes the live anchoredPosition or colour alpha through lambdas, and sets the rect or graphic
 * as the tween target so callers can find or kill tweens by that object.
 */
using DG.Tweening;
using UnityEngine;
namespace Expedition.Client.UI
{
    internal static class FantasyMotion
    {
        public static Tween Move(RectTransform rect, Vector2 end, float duration)
        {
            return DOTween.To(() => rect.anchoredPosition, value => rect.anchoredPosition = value, end, duration).SetTarget(rect);
        }
        public static Tween Fade(UnityEngine.UI.Graphic graphic, float end, float duration)
        {
            // Only alpha is tweened; RGB is read fresh on each step, so colour changes made in
            // between are kept.
            return DOTween.To(() => graphic.color.a, value => { Color color = graphic.color; color.a = value; graphic.color = color; }, end, duration).SetTarget(graphic);
        }
        public static Tween Punch(RectTransform rect, Vector2 strength, float duration)
        {
            return DOTween.Punch(() => rect.anchoredPosition, value => rect.anchoredPosition = value, strength, duration, 4, 0.4f).SetTarget(rect);
        }
    }
}
