/*
 * Holds a confirmation dialog's title, message and two buttons. SetContent writes null as empty
 * text and skips unassigned fields. The buttons are exposed unchanged.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Expedition.Client.UI
{
    [DisallowMultipleComponent]
    public sealed class ModalDialogView : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI title, message;
        [SerializeField] private Button confirmButton, cancelButton;

        public Button ConfirmButton => confirmButton;
        public Button CancelButton => cancelButton;

        public void SetContent(string heading, string body)
        {
            if (title != null) title.text = heading ?? string.Empty;
            if (message != null) message.text = body ?? string.Empty;
        }
    }
}
