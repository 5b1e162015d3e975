/*
 * Warms up the content of screens a player is likely to open next, working in the background at
 * low loading priority. At startup, PrepareEntry loads a fixed set of entry screens and reports
 * its progress. After each screen is shown, PageReady picks up to four likely next screens and
 * starts the PrepareLikely loop if it isn't already running. That loop prepares one screen at a
 * time and puts a timed block on any screen that fails or is evicted. A low-memory warning clears
 * warm pages and pauses both paths for 60 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Expedition.Client.Core
{
    public sealed class PageContentWarmup : MonoBehaviour
    {
        /// <summary>
        /// Up to four routes from LikelyPages; PrepareLikely rereads it on every pass, so PageReady
        /// can replace it while the loop runs.
        /// </summary>
        GameRoute[] likely = Array.Empty<GameRoute>();
        /// <summary>
        /// Realtime-clock times before which PrepareLikely skips a route; entries are overwritten
        /// but never removed.
        /// </summary>
        readonly Dictionary<GameRoute, float> retryAfter = new();
        SceneFlowController flow;
        /// <summary>
        /// running keeps a single PrepareLikely loop alive, stopping ends it, and preparing tells
        /// LateUpdate that a background Prepare is in flight.
        /// </summary>
        bool running, stopping, preparing;
        float memoryPauseUntil;
        ThreadPriority originalPriority;

        public float EntryProgress { get; private set; }

        /// <summary>
        /// Must run before PageReady, because the loop exits at once while flow is null; the
        /// priority captured here is what every later restore returns to.
        /// </summary>
        public void Initialize(SceneFlowController owner)
        {
            flow = owner;
            originalPriority = Application.backgroundLoadingPriority;
            Application.lowMemory += OnLowMemory;
            ClientContent.WarmPageEvicted += OnWarmPageEvicted;
        }

        /// <summary>
        /// The result always contains first; e.g. Town gives Town, Roster, Adventure, Character,
        /// while Results gives only Results, Town, Adventure after Distinct.
        /// </summary>
        public static GameRoute[] EntryPages(GameRoute first)
        {
            if (first is GameRoute.MainMenu or GameRoute.Login)
                return new[] { GameRoute.MainMenu, GameRoute.Login, GameRoute.Roster, GameRoute.Town };
            if (first is GameRoute.Combat or GameRoute.Results or GameRoute.Dungeons)
                return new[] { first, GameRoute.Results, GameRoute.Town, GameRoute.Adventure }.Distinct().ToArray();
            return new[] { first, GameRoute.Roster, GameRoute.Town, GameRoute.Adventure, GameRoute.Character }
                .Distinct().Take(4).ToArray();
        }

        /// <summary>
        /// Example: with current Town and previous Shop, the table gives Adventure, Character,
        /// Dungeons, Forge; Shop is inserted at index 2, and Take(4) then drops Forge.
        /// </summary>
        public static GameRoute[] LikelyPages(GameRoute current, GameRoute previous)
        {
            var routes = current switch
            {
                GameRoute.MainMenu => new[] { GameRoute.Login, GameRoute.Roster, GameRoute.Town, GameRoute.Adventure },
                GameRoute.Login => new[] { GameRoute.Roster, GameRoute.Town, GameRoute.Adventure, GameRoute.MainMenu },
                GameRoute.Roster => new[] { GameRoute.Town, GameRoute.Adventure, GameRoute.Recruit, GameRoute.Character },
                GameRoute.Recruit => new[] { GameRoute.Town, GameRoute.Adventure, GameRoute.Roster, GameRoute.Character },
                GameRoute.Town => new[] { GameRoute.Adventure, GameRoute.Character, GameRoute.Dungeons, GameRoute.Forge },
                GameRoute.Adventure => new[] { GameRoute.Town, GameRoute.Combat, GameRoute.Results, GameRoute.Character },
                GameRoute.Combat => new[] { GameRoute.Results, GameRoute.Adventure, GameRoute.Town, GameRoute.Character },
                GameRoute.Results => new[] { GameRoute.Town, GameRoute.Adventure, GameRoute.Character, GameRoute.Forge },
                GameRoute.Character => new[] { GameRoute.Forge, GameRoute.Shop, GameRoute.Town, GameRoute.Adventure },
                GameRoute.Forge => new[] { GameRoute.Character, GameRoute.Shop, GameRoute.Town, GameRoute.Adventure },
                GameRoute.Shop => new[] { GameRoute.Character, GameRoute.Forge, GameRoute.Town, GameRoute.Adventure },
                GameRoute.Dungeons => new[] { GameRoute.Combat, GameRoute.Results, GameRoute.Town, GameRoute.Character },
                _ => new[] { GameRoute.Town, GameRoute.Adventure, GameRoute.Character, GameRoute.AbilityBook }
            };
            var filtered = routes.Where(route => route != current).ToList();
            // Each table holds four distinct routes, so filtered keeps at least three and index 2
            // is in range; previous is skipped when it is the enum default or already listed.
            if (previous != default(GameRoute) && previous != current && !filtered.Contains(previous))
                filtered.Insert(2, previous);
            return filtered.Distinct().Take(4).ToArray();
        }

        /// <summary>
        /// Progress covers only the pages other than first, which always leaves at least two, so it
        /// never divides by zero; e.g. with three routes, the second at half progress gives (1 +
        /// .5) / 3 = .5.
        /// </summary>
        public IEnumerator PrepareEntry(GameRoute first, Func<bool> cancelled)
        {
            if (!ClientContent.UsesAddressables)
            {
                EntryProgress = 1;
                yield break;
            }
            var routes = EntryPages(first).Where(route => route != first).ToArray();
            for (var index = 0; index < routes.Length; index++)
            {
                // Cancelling or a memory pause ends the loop early and skips the final
                // EntryProgress = 1.
                if (cancelled() || Time.realtimeSinceStartup < memoryPauseUntil) yield break;
                var route = routes[index];
                var page = ClientContent.WarmPage(route);
                var preparation = page.Prepare(route, true);
                while (preparation.MoveNext())
                {
                    // While cancelled, Cancel is requested on every step, but the enumerator is
                    // still driven until it finishes.
                    if (cancelled()) page.Cancel();
                    EntryProgress = (index + page.Progress) / routes.Length;
                    yield return preparation.Current;
                }
                if (page.Error != null || page.Cancelled) ClientContent.ForgetWarmPage(route, page);
                else WebPlayerPerformance.PagePreloaded(route);
                ClientContent.TrimWarmPages();
            }
            EntryProgress = 1;
        }

        public void NavigationStarted()
        {
            Application.backgroundLoadingPriority = originalPriority;
        }

        public void PageReady(GameRoute current, GameRoute previous)
        {
            if (!ClientContent.UsesAddressables) return;
            likely = LikelyPages(current, previous);
            ClientContent.KeepLikelyPages(likely);
            if (!running) StartCoroutine(PrepareLikely());
        }

        IEnumerator PrepareLikely()
        {
            running = true;
            while (!stopping && flow != null)
            {
                if (!flow.IsPageReady || Time.realtimeSinceStartup < memoryPauseUntil)
                {
                    yield return null;
                    continue;
                }
                // Takes the first route, in likely order, that isn't prepared and whose block has
                // passed; if there is none, it checks again every half second.
                var next = likely.Where(route => !ClientContent.IsPrepared(route)
                    && (!retryAfter.TryGetValue(route, out var blockedUntil)
                        || Time.realtimeSinceStartup >= blockedUntil)).Take(1).ToArray();
                if (next.Length == 0) { yield return new WaitForSecondsRealtime(.5f); continue; }
                var route = next[0];
                var page = ClientContent.WarmPage(route);
                preparing = true;
                Application.backgroundLoadingPriority = ThreadPriority.Low;
                yield return page.Prepare(route, false);
                preparing = false;
                Application.backgroundLoadingPriority = originalPriority;
                if (page.Error != null || page.Cancelled || page.IsDisposed)
                {
                    ClientContent.ForgetWarmPage(route, page);
                    retryAfter[route] = Time.realtimeSinceStartup + 30;
                }
                else WebPlayerPerformance.PagePreloaded(route);
                ClientContent.TrimWarmPages();
                // This runs after trimming, so a route dropped by the trim is also blocked;
                // whenever the route isn't prepared, this 60-second block overwrites the 30-second
                // one set on failure.
                if (!ClientContent.IsPrepared(route)) retryAfter[route] = Time.realtimeSinceStartup + 60;
                yield return new WaitForSecondsRealtime(.15f);
            }
            running = false;
        }

        void LateUpdate()
        {
            // Keeps Low priority only while a background Prepare runs on a ready page and no
            // navigation is under way; otherwise it holds the captured priority.
            var target = preparing && !ClientContent.IsNavigating && flow != null && flow.IsPageReady
                ? ThreadPriority.Low : originalPriority;
            if (Application.backgroundLoadingPriority != target)
                Application.backgroundLoadingPriority = target;
        }

        void OnLowMemory()
        {
            memoryPauseUntil = Time.realtimeSinceStartup + 60;
            ClientContent.ClearWarmPages();
        }

        void OnWarmPageEvicted(GameRoute route) =>
            retryAfter[route] = Time.realtimeSinceStartup + 60;

        /// <summary>
        /// The loop only sees stopping at its next check, so the priority and warm pages are
        /// restored here directly.
        /// </summary>
        void OnDestroy()
        {
            stopping = true;
            Application.lowMemory -= OnLowMemory;
            ClientContent.WarmPageEvicted -= OnWarmPageEvicted;
            Application.backgroundLoadingPriority = originalPriority;
            ClientContent.ClearWarmPages();
        }
    }
}
