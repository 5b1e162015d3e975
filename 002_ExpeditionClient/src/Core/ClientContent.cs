/*
 * Keeps shared, reference-counted handles to addressable assets keyed by manifest key, and groups
 * them into per-route pages. A page loads its route's manifest entries in batches, then downloads
 * the scene's dependencies, reporting progress along the way. Pages live in one of four places:
 * retained (committed), installed (preloaded at startup), warm (prepared ahead), or foreground
 * (being navigated to). A page's assets are released only when the last page using them is
 * disposed. While navigating, background pages pause so the foreground page loads first. Warm
 * pages are capped by count and by estimated memory, oldest first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace Expedition.Client.Core
{
    public static partial class ClientContent
    {
        public static bool UsesAddressables
        {
            get { return true; }
        }
        public static bool PreloadsInstalledContent
        {
            get { return true; }
        }

        /// <summary>
        /// Coroutine that prepares one page per eligible route in turn, forwarding each page's
        /// yields. It returns at once if preloading is off or has already finished.
        /// </summary>
        public static IEnumerator PrepareInstalledContent(Action<float> progress, Func<bool> cancelled)
        {
            if (!PreloadsInstalledContent || installedPrepared)
                yield break;

            if (installedResources == null)
                installedResources = Resources.LoadAll<UnityEngine.Object>(string.Empty);

            // Bootstrap, Inventory and Equipment are never preloaded here.
            var routes = ((GameRoute[])Enum.GetValues(typeof(GameRoute))).Where(route => route != GameRoute.Bootstrap && route != GameRoute.Inventory && route != GameRoute.Equipment).ToArray();
            for (var routeIndex = 0; routeIndex < routes.Length && !cancelled(); routeIndex++)
            {
                var route = routes[routeIndex];
                // Routes already installed by an earlier run are skipped, so a run that was
                // cancelled resumes where it stopped.
                if (installed.Any(existing => existing.Route == route))
                    continue;
                var page = new Page();
                var preparation = page.Prepare(route, initial: true);
                while (preparation.MoveNext())
                {
                    // Cancelling makes the page dispose itself on its next step, so it ends not
                    // ready and is disposed below.
                    if (cancelled())
                        page.Cancel();
                    // Overall fraction: finished routes plus the current page's share. For
                    // example, route index 2 of 5 with the page at 0.5 gives 2.5 / 5 = 0.5.
                    progress((routeIndex + page.Progress) / routes.Length);
                    yield return preparation.Current;
                }
                // Only fully ready pages are kept; failed or cancelled ones release their asset
                // references.
                if (page.IsReady)
                    installed.Add(page);
                else
                    page.Dispose();
            }
            // Stays false after a cancellation, so the next call runs again.
            installedPrepared = !cancelled();
        }

        /// <summary>
        /// One manifest row: the addressable key, its kind ("sprites" loads a sprite array,
        /// anything else loads a single object), and the integer values of the routes that need it.
        /// </summary>
        [Serializable]
        public sealed class Entry
        {
            public string key;
            public string path;
            public string kind;
            public int[] routes;
        }
        [Serializable]
        public sealed class Manifest
        {
            public Entry[] assets;
        }
        /// <summary>
        /// Shared asset handles by key, each counting how many pages hold it.
        /// </summary>
        static readonly Dictionary<string, Loaded> loaded = new Dictionary<string, Loaded>(StringComparer.Ordinal);
        static readonly Dictionary<GameRoute, Page> retained = new Dictionary<GameRoute, Page>();
        static readonly List<Page> installed = new List<Page>();
        /// <summary>
        /// Pages prepared ahead of navigation; capped by WarmPageLimit and WarmMemoryLimit.
        /// </summary>
        static readonly Dictionary<GameRoute, Page> warm = new Dictionary<GameRoute, Page>();

        static Dictionary<string, Entry> entries;
        static UnityEngine.Object[] installedResources;
        static bool installedPrepared;
        static Page foreground;
        static bool navigating;
        /// <summary>
        /// Positive ordering stamps for acquired or committed pages; warmOrder counts downward, so
        /// freshly warmed pages sort below every used page.
        /// </summary>
        static long useOrder;
        static long warmOrder;
        public const int WarmPageLimit = 4;
        /// <summary>
        /// 256 MiB, which is 268,435,456 bytes.
        /// </summary>
        public const long WarmMemoryLimit = 256L * 1024L * 1024L;

        /// <summary>
        /// Raised after a warm page is evicted by trimming.
        /// </summary>
        public static event Action<GameRoute> WarmPageEvicted;

        public static bool IsNavigating
        {
            get { return navigating; }
        }
        /// <summary>
        /// True if a retained, installed or warm page for the route is ready. The foreground page
        /// is not checked.
        /// </summary>
        public static bool IsPrepared(GameRoute route)
        {
            if ((retained.TryGetValue(route, out var page) && page.IsReady)
                || installed.Any(item => item.Route == route && item.IsReady)
                || (warm.TryGetValue(route, out var warmed) && warmed.IsReady))
                return true;
            return false;
        }
        public static int PreparedPageCount
        {
            get { return warm.Values.Count(page => page.IsReady); }
        }

        /// <summary>
        /// Takes the warm page for the route if it is still usable, otherwise a fresh one. It then
        /// removes that page from the warm set and makes it the foreground page, so its Prepare
        /// runs at priority while other pages wait. The caller now owns the returned page.
        /// </summary>
        public static Page AcquirePage(GameRoute route)
        {
            navigating = true;
            if (!warm.TryGetValue(route, out var page) || page.IsDisposed || page.Cancelled || page.Error != null)
            {
                page?.Dispose();
                page = new Page();
            }
            warm.Remove(route);
            foreground = page;
            page.LastUsed = ++useOrder;
            return page;
        }
        public static void BeginNavigation()
        {
            navigating = true;
            foreground = null;
        }
        /// <summary>
        /// Ends the foreground priority and re-applies the warm limits, since the foreground page's
        /// keys no longer shield shared assets from the memory count.
        /// </summary>
        public static void EndNavigation()
        {
            navigating = false;
            foreground = null;
            TrimWarmPages();
        }

        /// <summary>
        /// Returns the existing usable warm page or registers a new one. The caller is expected to
        /// run its Prepare.
        /// </summary>
        public static Page WarmPage(GameRoute route)
        {
            if (!warm.TryGetValue(route, out var page) || page.IsDisposed || page.Cancelled || page.Error != null)
            {
                page?.Dispose();
                // The first warmed page gets -1 and the next gets -2, so these always sort older
                // than acquired pages.
                page = new Page { LastUsed = --warmOrder };
                warm[route] = page;
            }
            return page;
        }
        public static void ForgetWarmPage(GameRoute route, Page page)
        {
            // Acts only if the stored page is this exact instance, so a stale reference cannot
            // evict a replacement.
            if (!warm.TryGetValue(route, out var storedPage) || storedPage != page) return;
            warm.Remove(route);
            page.Cancel();
            page.Dispose();
        }

        public static void KeepLikelyPages(GameRoute[] routes)
        {
            // Iterates over a copy because ForgetWarmPage removes entries from warm.
            foreach (var item in warm.ToArray())
                if (!routes.Contains(item.Key))
                    ForgetWarmPage(item.Key, item.Value);
            TrimWarmPages();
        }
        public static void ClearWarmPages()
        {
            foreach (var item in warm.ToArray())
                ForgetWarmPage(item.Key, item.Value);
        }
        /// <summary>
        /// Estimates bytes held only by warm pages. Keys also used by retained, installed or
        /// foreground pages are excluded, and each asset object is counted once, since several keys
        /// can resolve to the same texture.
        /// </summary>
        public static long WarmMemoryBytes
        {
            get
            {
                var retainedKeys = new HashSet<string>(retained.Values.SelectMany(page => page.Keys));
                retainedKeys.UnionWith(installed.SelectMany(page => page.Keys));
                if (foreground != null) retainedKeys.UnionWith(foreground.Keys);
                var counted = new HashSet<UnityEngine.Object>();
                long total = 0;
                foreach (var key in warm.Values.SelectMany(page => page.Keys).Distinct())
                {
                    if (retainedKeys.Contains(key) || !loaded.TryGetValue(key, out var item) || item.Asset == null || !counted.Add(item.Asset)) continue;
                    var size = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(item.Asset);
                    // When the profiler reports zero or less, textures are estimated from their
                    // format, and any other asset counts as 4096 bytes.
                    total += size > 0 ? size : item.Asset is Texture2D texture ? TextureMemoryBytes(texture) : 4096;
                }
                return total;
            }
        }
        /// <summary>
        /// Evicts the lowest LastUsed page until both limits hold. The memory total is recomputed
        /// each pass because evictions release shared assets.
        /// </summary>
        public static void TrimWarmPages()
        {
            while (warm.Count > WarmPageLimit || (warm.Count > 0 && WarmMemoryBytes > WarmMemoryLimit))
            {
                var oldest = warm.OrderBy(pair => pair.Value.LastUsed).First();
                ForgetWarmPage(oldest.Key, oldest.Value);
                WarmPageEvicted?.Invoke(oldest.Key);
            }
        }
        /// <summary>
        /// Sums the block-rounded size of every mip level. For example, a 256x256 texture with 4x4
        /// blocks of 8 bytes has a top level of 64 * 64 * 8 = 32768 bytes.
        /// </summary>
        static long TextureMemoryBytes(Texture2D texture)
        {
            var format = texture.graphicsFormat;
            var blockWidth = (int)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockWidth(format);
            var blockHeight = (int)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockHeight(format);
            var blockSize = (int)UnityEngine.Experimental.Rendering.GraphicsFormatUtility.GetBlockSize(format);
            if (blockWidth <= 0 || blockHeight <= 0 || blockSize <= 0)
                return texture.width * (long)texture.height * 4L;
            long total = 0;
            for (var mip = 0; mip < texture.mipmapCount; mip++)
            {
                var width = Mathf.Max(1, texture.width >> mip);
                var height = Mathf.Max(1, texture.height >> mip);
                total += ((width + blockWidth - 1) / blockWidth) * (long)((height + blockHeight - 1) / blockHeight) * blockSize;
            }
            // Readable textures are counted twice, for the extra CPU-side copy.
            return texture.isReadable ? total * 2L : total;
        }

        /// <summary>
        /// Loads the manifest from Resources on first use and caches it until Reset. A missing
        /// asset or a missing array yields an empty map, and duplicate keys make ToDictionary
        /// throw.
        /// </summary>
        static Dictionary<string, Entry> Entries
        {
            get
            {
                if (entries != null) return entries;
                var asset = Resources.Load<TextAsset>("FenvoVio/ContentManifest");
                var manifest = asset != null ? JsonUtility.FromJson<Manifest>(asset.text) : null;
                entries = (manifest == null || manifest.assets == null ? Array.Empty<Entry>() : manifest.assets).ToDictionary(entry => entry.key, StringComparer.Ordinal);
                return entries;
            }
        }
        public static TextureRequest LoadTextureAsync(string key)
        {
            return new TextureRequest(key);
        }
        /// <summary>
        /// Loads one texture: from Addressables if the manifest lists the key, otherwise through
        /// Load. Callbacks queued before completion run once, and none run after Dispose.
        /// </summary>
        public sealed class TextureRequest : IDisposable
        {
            AsyncOperationHandle<Texture2D> handle;
            bool released;
            bool done;
            Action<Texture2D> callback;
            public Texture2D Asset { get; private set; }

            internal TextureRequest(string key)
            {
                if (!UsesAddressables || !Entries.ContainsKey(key))
                {
                    Asset = Load<Texture2D>(key);
                    done = true;
                    return;
                }
                handle = Addressables.LoadAssetAsync<Texture2D>(key);
                handle.Completed += operation =>
                {
                    if (released) return;
                    Asset = operation.Status == AsyncOperationStatus.Succeeded ? operation.Result : null;
                    done = true;
                    // The callback is cleared before it is invoked, so each listener fires exactly
                    // once.
                    var ready = callback;
                    callback = null;
                    ready?.Invoke(Asset);
                };
            }
            public void WhenComplete(Action<Texture2D> ready)
            {
                if (released) return;
                // Completed requests call back immediately, including synchronous Load results.
                if (done) ready(Asset);
                else callback += ready;
            }
            public void Dispose()
            {
                if (released) return; released = true; callback = null;
                if (handle.IsValid()) Addressables.Release(handle);
            }
        }

        /// <summary>
        /// A shared handle for one key; Users counts the pages referencing it, and the handle is
        /// released when the count reaches zero.
        /// </summary>
        sealed class Loaded : IDisposable
        {
            public AsyncOperationHandle Handle;
            public UnityEngine.Object Asset;
            public Sprite[] Sprites;
            public int Users;
            public void Dispose() { if (Handle.IsValid()) Addressables.Release(Handle); }
        }

        /// <summary>
        /// The assets and scene dependencies for one route. Every key appended to keys holds one
        /// Users reference, which Dispose gives back.
        /// </summary>
        public sealed class Page : IDisposable
        {
            internal GameRoute Route { get; private set; }
            internal long LastUsed;
            internal IEnumerable<string> Keys { get { return keys; } }
            public bool IsReady { get; private set; }
            public bool IsDisposed { get { return disposed; } }
            public string Error { get; private set; }
            public bool Cancelled { get; private set; }
            public float Progress { get; private set; }
            readonly List<string> keys = new List<string>();
            AsyncOperationHandle sceneDownload;
            bool disposed;
            bool started;

            public void Cancel() { Cancelled = true; }

            /// <summary>
            /// Loads the route's entries, then its scene dependencies. Asset loading maps to 0 to
            /// 0.85 of Progress and the scene download to 0.85 to 1. A second call does not load
            /// again; it waits until the first run finishes, fails or is cancelled.
            /// </summary>
            public IEnumerator Prepare(GameRoute route, bool initial = false)
            {
                if (started)
                {
                    while (!IsReady && Error == null && !Cancelled && !disposed)
                        yield return null;
                    yield break;
                }
                if (Cancelled || disposed) yield break;
                started = true;
                Route = route;
                if (!UsesAddressables)
                {
                    Progress = 1f;
                    IsReady = true;
                    yield break;
                }
                var selected = Entries.Values.Where(entry => entry.routes.Contains((int)route)).ToArray();
                var offset = 0;
                while (offset < selected.Length)
                {
                    // Background pages idle while another page is the foreground of a navigation;
                    // initial preloads never wait.
                    while (!initial && navigating && foreground != this && !Cancelled && !disposed)
                        yield return null;
                    if (Cancelled || disposed) { Dispose(); yield break; }
                    var priority = initial || foreground == this;
                    // Foreground and initial pages request 4 entries at a time, background pages
                    // one at a time.
                    var batchSize = priority ? 4 : 1;
                    var batch = selected.Skip(offset).Take(batchSize).ToArray();
                    var requested = false;
                    foreach (var entry in batch)
                    {
                        // Existing handles are reused and only their count rises, so pages that
                        // share keys load each asset once.
                        if (!loaded.TryGetValue(entry.key, out var item))
                        {
                            item = new Loaded();
                            requested = true;
                            try
                            {
                                item.Handle = entry.kind == "sprites"
                                    ? Addressables.LoadAssetAsync<Sprite[]>(entry.key)
                                    : Addressables.LoadAssetAsync<UnityEngine.Object>(entry.key);
                            }
                            catch (Exception)
                            {
                                Error = "This page could not finish downloading. Check your connection and try again.";
                                // The break comes before loaded.Add and Users++, so the failed
                                // entry is never recorded or counted.
                                break;
                            }
                            loaded.Add(entry.key, item);
                        }
                        item.Users++;
                        keys.Add(entry.key);
                    }
                    if (Error != null) { Dispose(); yield break; }
                    while (!Cancelled && !disposed && batch.Any(entry => !loaded[entry.key].Handle.IsDone))
                    {
                        if (Cancelled) { Dispose(); yield break; }
                        // Example: 10 entries, offset 4, a 4-entry batch at 50% each gives 0.85 *
                        // (4 + 2) / 10 = 0.51.
                        Progress = 0.85f * (offset + batch.Sum(entry => loaded[entry.key].Handle.PercentComplete)) / selected.Length;
                        yield return null;
                    }
                    if (Cancelled || disposed) { Dispose(); yield break; }
                    foreach (var entry in batch)
                    {
                        var item = loaded[entry.key];
                        if (item.Handle.Status != AsyncOperationStatus.Succeeded)
                        {
                            Error = "This page could not finish downloading. Check your connection and try again.";
                            Dispose();
                            yield break;
                        }
                        if (entry.kind == "sprites")
                        {
                            item.Sprites = item.Handle.Convert<Sprite[]>().Result;
                            // A sprite entry's memory is tracked through the texture of its first
                            // sprite.
                            item.Asset = item.Sprites.FirstOrDefault()?.texture;
                        }
                        else item.Asset = item.Handle.Result as UnityEngine.Object;
                    }
                    offset += batch.Length;
                    // Background pages give up a frame after starting new loads, spreading the
                    // work across frames.
                    if (!priority && requested) yield return null;
                }
                while (!initial && navigating && foreground != this && !Cancelled && !disposed)
                    yield return null;
                if (Cancelled || disposed) { Dispose(); yield break; }
                try { sceneDownload = Addressables.DownloadDependenciesAsync(SceneAddress(route), false); }
                catch (Exception) { Error = "This page could not finish downloading. Check your connection and try again."; }
                if (Error != null) { Dispose(); yield break; }
                while (!sceneDownload.IsDone)
                {
                    if (Cancelled) { Dispose(); yield break; }
                    // The scene download fills the last 15%.
                    Progress = 0.85f + 0.15f * sceneDownload.GetDownloadStatus().Percent;
                    yield return null;
                }
                if (sceneDownload.Status != AsyncOperationStatus.Succeeded)
                {
                    Error = "This page could not finish downloading. Check your connection and try again.";
                    Dispose();
                    yield break;
                }
                Progress = 1f;
                IsReady = true;
            }

            /// <summary>
            /// Records the page as the retained one for its route, replacing any earlier entry in
            /// the map.
            /// </summary>
            public void Commit()
            {
                LastUsed = ++useOrder;
                retained[Route] = this;
            }
            public void Dispose()
            {
                // Idempotent. It removes the retained entry only if that entry is this page,
                // releases the scene download, and releases each asset whose user count drops to
                // zero.
                if (disposed) return; disposed = true;
                IsReady = false;
                if (retained.TryGetValue(Route, out var existing) && existing == this) retained.Remove(Route);
                if (sceneDownload.IsValid()) Addressables.Release(sceneDownload);
                foreach (var key in keys)
                    if (loaded.TryGetValue(key, out var item))
                        if (--item.Users <= 0) { loaded.Remove(key); item.Dispose(); }
                keys.Clear();
            }
        }

        public static string SceneAddress(GameRoute route)
        {
            return "scene/" + GameRouteCatalog.SceneName(route);
        }
        /// <summary>
        /// Loads a scene by name through SceneManager instead of Addressables.
        /// </summary>
        public static AsyncOperation LoadEditorSceneAsync(string scene, UnityEngine.SceneManagement.LoadSceneMode mode = UnityEngine.SceneManagement.LoadSceneMode.Single)
        {
            return UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(scene, mode);
        }
        /// <summary>
        /// Runs before the first scene loads, clearing static state that would otherwise survive
        /// between play sessions when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            foreach (var page in retained.Values.ToArray()) page.Dispose(); retained.Clear();
            foreach (var page in installed) page.Dispose(); installed.Clear();
            installedResources = null; installedPrepared = false;
            ClearWarmPages(); foreground = null; navigating = false; useOrder = 0; warmOrder = 0; WarmPageEvicted = null;
            // Pages are disposed first so their counts are returned; anything left in loaded is
            // then released directly.
            foreach (var item in loaded.Values) item.Dispose(); loaded.Clear(); entries = null;
        }
    }
}
