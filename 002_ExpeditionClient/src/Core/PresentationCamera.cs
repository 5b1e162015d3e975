/*
 * Sets up a single persistent camera that draws only a solid clear colour behind every other
 * camera. It also holds a fallback audio listener that stays enabled only while no other active
 * listener exists, and this is rechecked after each scene load.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Expedition.Client.Core
{
    [DisallowMultipleComponent, RequireComponent(typeof(Camera))]
    public sealed class PresentationCamera : MonoBehaviour
    {
        AudioListener fallbackListener;

        void Awake()
        {
            name = "Expedition Presentation Camera";
            gameObject.tag = "MainCamera";
            DontDestroyOnLoad(gameObject);
            var camera = GetComponent<Camera>();
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.047f, .086f, .149f, 1);
            // A culling mask of 0 renders no layers, and a depth of -100 puts this camera beneath
            // any camera with a higher depth.
            camera.cullingMask = 0;
            camera.depth = -100;
            camera.targetDisplay = 0;
            camera.orthographic = true;
            camera.enabled = true;
            fallbackListener = GetComponent<AudioListener>();
            // Reuses a listener already on the object, so only one fallback exists.
            if (fallbackListener == null) fallbackListener = gameObject.AddComponent<AudioListener>();
            SceneManager.sceneLoaded += HandleSceneLoaded;
            RefreshAudioListener();
        }

        void HandleSceneLoaded(Scene scene, LoadSceneMode mode) => RefreshAudioListener();

        /// <summary>
        /// Disables the fallback as soon as any other enabled listener on an active object is
        /// found; the fallback is enabled only when the search finds none.
        /// </summary>
        void RefreshAudioListener()
        {
            foreach (var listener in FindObjectsByType<AudioListener>())
                if (listener != fallbackListener && listener.isActiveAndEnabled)
                {
                    fallbackListener.enabled = false;
                    return;
                }
            fallbackListener.enabled = true;
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
        }
    }
}
