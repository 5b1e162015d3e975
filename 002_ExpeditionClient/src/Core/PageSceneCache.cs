/*
 * Keeps scenes that were loaded as pages alive after use, so a later visit can show them again
 * instead of reloading them. Pages are keyed by Scene and tagged with an identity revision;
 * lookups match on scene name and that revision, and DiscardStale unloads any entry that no longer
 * qualifies. Each Page records a snapshot of its root objects' active flags and its EventSystems'
 * enabled flags, so hiding and showing it again returns to the last captured state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

namespace Expedition.Client.Core
{
    internal sealed class PageSceneCache
    {
        private readonly Dictionary<Scene, Page> pages = new Dictionary<Scene, Page>();

        /// <summary>
        /// Registering a scene that is already cached returns the existing Page unchanged and
        /// ignores the new revision, content and unload arguments.
        /// </summary>
        internal Page Remember(
            Scene scene,
            int identityRevision,
            ClientContent.Page content = null,
            Action unload = null)
        {
            if (pages.TryGetValue(scene, out Page page))
                return page;
            page = new Page(scene, identityRevision, content, unload);
            pages[scene] = page;
            return page;
        }

        internal bool TryGet(
            string sceneName,
            int identityRevision,
            out Page page)
        {
            // Only valid, loaded scenes with the same name and revision match, and the first such
            // entry wins.
            page = pages.Values.FirstOrDefault(value =>
                value.Scene.IsValid() &&
                value.Scene.isLoaded &&
                value.Scene.name == sceneName &&
                value.IdentityRevision == identityRevision);
            return page != null;
        }

        internal void DiscardStale(int identityRevision)
        {
            Scene activeScene = SceneManager.GetActiveScene();
            // Iterates over a copy so entries can be removed inside the loop.
            foreach (var cached in pages.ToArray())
            {
                Scene scene = cached.Value.Scene;
                // The active scene is never discarded here, even when it is stale.
                if (scene == activeScene)
                    continue;
                // An entry is dropped when its scene is gone, it belongs to another revision, its
                // name maps to no known route, or it maps to the Bootstrap route.
                if (!scene.IsValid() ||
                    !scene.isLoaded ||
                    cached.Value.IdentityRevision != identityRevision ||
                    !GameRouteCatalog.TryFromSceneName(
                        scene.name,
                        out GameRoute route) ||
                    route == GameRoute.Bootstrap)
                {
                    pages.Remove(cached.Key);
                    cached.Value.Discard();
                }
            }
        }

        internal sealed class Page
        {
            internal readonly Scene Scene;
            internal readonly int IdentityRevision;
            internal readonly ClientContent.Page Content;
            private readonly Action unload;
            private GameObject[] roots;
            private bool[] activeRoots;
            private ReusablePagePresenter[] presenters;
            private EventSystem[] eventSystems;
            private bool[] enabledEvents;

            internal Page(
                Scene scene,
                int identityRevision,
                ClientContent.Page content,
                Action unload)
            {
                Scene = scene;
                IdentityRevision = identityRevision;
                Content = content;
                this.unload = unload;
                CaptureRoots();
            }

            /// <summary>
            /// Disposes the content first. It then runs the caller's unload action if one was
            /// given, otherwise it unloads the scene asynchronously if it is still loaded.
            /// </summary>
            internal void Discard()
            {
                Content?.Dispose();
                if (unload != null)
                    unload();
                else if (Scene.IsValid() && Scene.isLoaded)
                    SceneManager.UnloadSceneAsync(Scene);
            }

            /// <summary>
            /// Records the root objects and their active flags, plus every presenter and
            /// EventSystem beneath them, including inactive ones.
            /// </summary>
            private void CaptureRoots()
            {
                roots = Scene.GetRootGameObjects();
                activeRoots = roots.Select(root => root.activeSelf).ToArray();
                presenters = roots
                    .SelectMany(root => root.GetComponentsInChildren<
                        ReusablePagePresenter>(true))
                    .ToArray();
                eventSystems = roots
                    .SelectMany(root => root.GetComponentsInChildren<
                        EventSystem>(true))
                    .ToArray();
                enabledEvents = eventSystems.Select(events => events.enabled)
                    .ToArray();
            }

            /// <summary>
            /// Captures again first, so the snapshot holds the states from just before suspension,
            /// and then turns off the EventSystems. Show(true) later re-enables only those that
            /// were enabled in that snapshot.
            /// </summary>
            internal void Suspend()
            {
                CaptureRoots();
                foreach (var presenter in presenters)
                {
                    if (presenter != null)
                        presenter.SuspendPage();
                }
                foreach (var events in eventSystems)
                {
                    if (events != null)
                        events.enabled = false;
                }
            }

            internal void Show(bool visible)
            {
                for (int index = 0; index < roots.Length; index++)
                {
                    // A root becomes active only if it was active in the snapshot, Show(false)
                    // hides every root, and destroyed roots are skipped.
                    if (roots[index] != null)
                        roots[index].SetActive(visible && activeRoots[index]);
                }
                for (int index = 0; index < eventSystems.Length; index++)
                {
                    if (eventSystems[index] != null)
                        eventSystems[index].enabled =
                            visible && enabledEvents[index];
                }
            }
        }
    }
}
