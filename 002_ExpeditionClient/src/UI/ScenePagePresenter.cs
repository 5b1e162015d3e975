using UnityEngine;

namespace Expedition.Client.UI
{
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public sealed class ScenePagePresenter : MonoBehaviour
    {
    }
}
