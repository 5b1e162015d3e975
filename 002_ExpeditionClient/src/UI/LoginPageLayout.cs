/*
 * Sizes the login page's left-hand stage column, and gives each named child inside it a fixed
 * height for the page's current rect. Refresh runs on enable, on Configure, and from LateUpdate
 * whenever the rect size changes. It reads LoginPageView.IsRegistering so the taller registration
 * form gets its own sizes. Three flags choose every size: compact below 840 high, tiny below 680
 * high when not registering, and dense when registering or tiny. Children are located by name
 * under the stage and the login card.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class LoginPageLayout : MonoBehaviour
    {
        [SerializeField] private RectTransform stage;

        /// <summary>
        /// This holds the size the last Refresh used, stored after the 1600x900 fallback. While the
        /// rect is still zero it never matches, so LateUpdate keeps refreshing until the rect has a
        /// real size.
        /// </summary>
        private Vector2 previousSize;

        private void OnEnable()
        {
            Refresh();
        }

        private void LateUpdate()
        {
            if (((RectTransform)transform).rect.size != previousSize)
            {
                Refresh();
            }
        }

        public void Configure(RectTransform loginStage)
        {
            stage = loginStage;
            Refresh();
        }

        public void Refresh()
        {
            if (stage == null)
            {
                return;
            }

            Vector2 size = ((RectTransform)transform).rect.size;
            // A rect with no width or height is laid out as if it were 1600x900, which gives the
            // full-size layout.
            if (size.x <= 0f || size.y <= 0f)
            {
                size = new Vector2(1600f, 900f);
            }

            previousSize = size;
            // Example: a 1280x720 page is compact but not tiny. A 1280x640 page is tiny and dense
            // when logging in, but only compact and dense when the registration form is shown.
            bool compact = size.y < 840f;
            bool registering = GetComponent<LoginPageView>().IsRegistering;
            bool tiny = !registering && size.y < 680f;
            bool dense = registering || tiny;

            stage.anchorMin = Vector2.zero;
            stage.anchorMax = new Vector2(0f, 1f);
            stage.pivot = new Vector2(0f, 0.5f);
            stage.anchoredPosition = Vector2.zero;
            // The column is anchored to the left edge at full height. Its width is 32% of the page
            // clamped to 400–520, never wider than the page: 1280 gives 409.6, 1920 gives 520, and
            // 360 gives 360.
            stage.sizeDelta = new Vector2(Mathf.Min(size.x, Mathf.Clamp(size.x * 0.32f, 400f, 520f)), 0f);

            VerticalLayoutGroup layout = stage.GetComponent<VerticalLayoutGroup>();
            layout.padding = compact ? new RectOffset(28, 28, 16, 16) : new RectOffset(40, 36, 48, 32);
            layout.spacing = compact ? 6f : 10f;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            Transform welcome = stage.Find("WelcomePlaque");
            Height(welcome, compact ? (dense ? 84f : 116f) : 146f);
            Height(welcome.Find("WelcomeTitle"), compact ? (dense ? 56f : 82f) : 104f);
            Height(welcome.Find("WelcomeSubtitle"), compact ? (dense ? 24f : 30f) : 36f);
            TMP_Text welcomeTitle = welcome.Find("WelcomeTitle").GetComponent<TMPro.TextMeshProUGUI>();
            welcomeTitle.fontSizeMax = compact ? (dense ? 32f : 44f) : 54f;
            welcomeTitle.fontSizeMin = compact && dense ? 26f : 38f;

            Transform card = stage.Find("LoginCard");
            Height(card, registering
                ? (compact ? 434f : 534f)
                : (tiny ? 290f : (compact ? 310f : 374f)));
            card.GetComponent<VerticalLayoutGroup>().spacing = compact ? 6f : 8f;
            Height(card.Find("FormTitle"), tiny ? 26f : (compact ? 28f : 36f));
            // Rows that are absent are skipped, so the same pass serves the login and registration
            // forms. Each row's input child carries the row's base name.
            foreach (string rowName in new[] { "Username", "Email", "Password", "ConfirmPassword" })
            {
                Transform row = card.Find(rowName + "Row");
                if (row == null)
                {
                    continue;
                }

                Height(row, tiny ? 54f : (compact ? 58f : 72f));
                Height(row.Find("Caption"), compact ? 18f : 20f);
                Height(row.Find(rowName), tiny ? 32f : (compact ? 36f : 46f));
            }

            Height(card.Find("Message"), tiny ? 40f : (compact ? 48f : 50f));
            Transform actions = card.Find("Actions");
            Height(actions, compact ? 90f : 112f);
            Height(actions.Find("SubmitButton"), compact ? 40f : 50f);
            Height(actions.Find("SecondaryActions"), compact ? 40f : 48f);
            LoginPageView page = GetComponent<LoginPageView>();
            if (page.RegisterButton != null)
            {
                Height(page.RegisterButton.transform, compact ? 40f : 48f);
            }

            if (page.WebsiteButton != null)
            {
                Height(page.WebsiteButton.transform, compact ? 40f : 48f);
            }

            Height(stage.Find("AccountHelp"), tiny ? 34f : (compact ? 42f : 44f));
            Height(stage.Find("BackButton"), compact ? 36f : 46f);
            // Heights were changed on LayoutElements, so the stage is marked for rebuild to apply
            // them.
            LayoutRebuilder.MarkLayoutForRebuild(stage);
        }

        /// <summary>
        /// Pins a node to exactly one height by setting preferred, min and max together, with no
        /// flexible height. It adds a LayoutElement when the node has none and ignores null nodes.
        /// </summary>
        private static void Height(Transform node, float height)
        {
            if (node == null)
            {
                return;
            }

            LayoutElement element = node.GetComponent<LayoutElement>();
            if (element == null)
            {
                element = node.gameObject.AddComponent<LayoutElement>();
            }
            element.preferredHeight = element.minHeight = element.maxHeight = height;
            element.flexibleHeight = 0f;
            element.maxWidth = float.MaxValue;
        }
    }
}
