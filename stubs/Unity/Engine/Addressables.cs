// Stands in for the Addressables package (UnityEngine.AddressableAssets and
// UnityEngine.ResourceManagement); it is not the package. Keys resolve as Resources paths of the client's
// packaged data; "scene/<Name>" loads the named, empty scene like SceneManager. Operations complete on a
// later frame of the stand-in's player loop.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceProviders;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None = 0, Succeeded = 1, Failed = 2 }

    public struct DownloadStatus
    {
        readonly float m_Percent;

        internal DownloadStatus(float percent) { m_Percent = percent; }

        public float Percent => m_Percent;
    }

    internal sealed class ResourceOperation
    {
        internal object Result;
        internal AsyncOperationStatus Status;
        internal bool IsDone;
        internal bool Released;
        readonly List<KeyValuePair<Delegate, Action>> m_Completed = new List<KeyValuePair<Delegate, Action>>();

        internal void Complete(AsyncOperationStatus status, object result)
        {
            if (IsDone) return;
            Status = status;
            Result = result;
            IsDone = true;
            var callbacks = m_Completed.ToArray();
            m_Completed.Clear();
            foreach (var callback in callbacks) Invoke(callback.Value);
        }

        // A handler added after completion runs on the next update, as the package does.
        internal void AddCompleted(Delegate key, Action callback)
        {
            if (IsDone) StandInPlayer.Schedule(() => Invoke(callback));
            else m_Completed.Add(new KeyValuePair<Delegate, Action>(key, callback));
        }

        internal void RemoveCompleted(Delegate key)
        {
            int index = m_Completed.FindIndex(pair => Equals(pair.Key, key));
            if (index >= 0) m_Completed.RemoveAt(index);
        }

        static void Invoke(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public struct AsyncOperationHandle
    {
        internal readonly ResourceOperation m_Op;

        internal AsyncOperationHandle(ResourceOperation op) { m_Op = op; }

        public bool IsDone => m_Op != null && m_Op.IsDone;
        /// <summary>
        /// Only 0 or 1 here; the package reports the progress in between.
        /// </summary>
        public float PercentComplete => IsDone ? 1f : 0f;
        public object Result => m_Op?.Result;
        public AsyncOperationStatus Status => m_Op != null ? m_Op.Status : AsyncOperationStatus.None;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(m_Op);
        public DownloadStatus GetDownloadStatus() => new DownloadStatus(IsDone ? 1f : 0f);
        public bool IsValid() => m_Op != null && !m_Op.Released;
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal readonly ResourceOperation m_Op;

        internal AsyncOperationHandle(ResourceOperation op) { m_Op = op; }

        public bool IsDone => m_Op != null && m_Op.IsDone;
        public TObject Result => m_Op != null && m_Op.Result is TObject value ? value : default(TObject);
        public AsyncOperationStatus Status => m_Op != null ? m_Op.Status : AsyncOperationStatus.None;
        public bool IsValid() => m_Op != null && !m_Op.Released;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (m_Op == null || value == null) return;
                AsyncOperationHandle<TObject> self = this;
                Action<AsyncOperationHandle<TObject>> handler = value;
                m_Op.AddCompleted(value, () => handler(self));
            }
            remove
            {
                m_Op?.RemoveCompleted(value);
            }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<TObject> obj) => new AsyncOperationHandle(obj.m_Op);
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public enum SceneReleaseMode { ReleaseSceneWhenSceneUnloaded = 0 }

    public struct SceneInstance
    {
        internal readonly Scene m_Scene;

        internal SceneInstance(Scene scene) { m_Scene = scene; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        const string ScenePrefix = "scene/";

        public static AsyncOperationHandle DownloadDependenciesAsync(object key, bool autoReleaseHandle = false)
        {
            var op = new ResourceOperation();
            // Nothing is downloaded and the handle is done on return; the package fetches the
            // key's dependencies first.
            op.Complete(AsyncOperationStatus.Succeeded, null);
            if (autoReleaseHandle) op.Released = true;
            return new AsyncOperationHandle(op);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new ResourceOperation();
            // Only string keys resolve here, so any other key fails; the package also accepts
            // other kinds of key, such as asset references.
            string path = key as string;
            StandInPlayer.Schedule(() =>
            {
                Type type = typeof(TObject);
                if (type.IsArray)
                {
                    // Sub-assets (e.g. a sprite sheet's sprites) are not rebuilt: an empty array.
                    Type element = type.GetElementType();
                    Array items = Array.CreateInstance(element, 0);
                    op.Complete(AsyncOperationStatus.Succeeded, items);
                    return;
                }
                Object asset = path != null ? Resources.Load(path, type) : null;
                if (asset != null) op.Complete(AsyncOperationStatus.Succeeded, asset);
                else
                {
                    Debug.LogError("InvalidKeyException: No Location found for Key=" + key + " (type " + type.Name + ").");
                    op.Complete(AsyncOperationStatus.Failed, null);
                }
            });
            return new AsyncOperationHandle<TObject>(op);
        }

        public static AsyncOperationHandle<SceneInstance> LoadSceneAsync(object key, LoadSceneMode loadMode = LoadSceneMode.Single, bool activateOnLoad = true, int priority = 100, SceneReleaseMode releaseMode = SceneReleaseMode.ReleaseSceneWhenSceneUnloaded)
        {
            var op = new ResourceOperation();
            string address = key as string;
            string sceneName = address != null && address.StartsWith(ScenePrefix, StringComparison.Ordinal) ? address.Substring(ScenePrefix.Length) : address;
            // activateOnLoad, priority and releaseMode are ignored here and the scene is always
            // activated on load; the package can hold the scene until it is activated.
            StandInPlayer.Schedule(() =>
            {
                if (!Scenes.InBuild(sceneName))
                {
                    Debug.LogError("InvalidKeyException: No Location found for Key=" + key + " (scene).");
                    op.Complete(AsyncOperationStatus.Failed, null);
                    return;
                }
                SceneData scene = Scenes.LoadNow(sceneName, loadMode);
                op.Complete(AsyncOperationStatus.Succeeded, new SceneInstance(new Scene(scene.handle)));
            });
            return new AsyncOperationHandle<SceneInstance>(op);
        }

        public static void Release(AsyncOperationHandle handle)
        {
            // Only marks the handle invalid; the package also counts references and unloads the
            // asset once none remain.
            if (handle.m_Op != null) handle.m_Op.Released = true;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.m_Op != null) handle.m_Op.Released = true;
        }

        public static AsyncOperationHandle<SceneInstance> UnloadSceneAsync(AsyncOperationHandle<SceneInstance> handle, bool autoReleaseHandle = true)
        {
            var op = new ResourceOperation();
            ResourceOperation loaded = handle.m_Op;
            StandInPlayer.Schedule(() =>
            {
                if (loaded == null || !(loaded.Result is SceneInstance instance))
                {
                    op.Complete(AsyncOperationStatus.Failed, null);
                    return;
                }
                SceneData data = instance.m_Scene.Data;
                if (data != null) Scenes.UnloadNow(data);
                loaded.Released = true;
                op.Complete(AsyncOperationStatus.Succeeded, instance);
                if (autoReleaseHandle) op.Released = true;
            });
            return new AsyncOperationHandle<SceneInstance>(op);
        }
    }
}
