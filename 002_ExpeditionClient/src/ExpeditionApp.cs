/*
 * An empty component that the empty menu path keeps off Unity's Add Component menu.
 */
using UnityEngine;

[AddComponentMenu("")]
public sealed class ExpeditionApp : MonoBehaviour
{
}
