/*
 * Applies a themed style variant to the button on this object. On enable it styles the button only
 * when its target graphic sits on this same object, while Configure sets a new variant and
 * restyles the button unconditionally.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent, RequireComponent(typeof(Button))]
    public sealed class FantasyButtonStyle : MonoBehaviour
    {
        [SerializeField] FantasyButtonVariant variant;
        public FantasyButtonVariant Variant => variant;

        void OnEnable()
        {
            Button button = GetComponent<Button>();
            if (button.targetGraphic != null && button.targetGraphic.transform == transform)
                FantasyUiTheme.StyleControl(button, variant);
        }

        public void Configure(FantasyButtonVariant value)
        {
            variant = value;
            FantasyUiTheme.StyleControl(GetComponent<Button>(), variant);
        }
    }

}
