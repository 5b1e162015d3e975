// Stand-in for the Unity engine's render pipeline hooks (UnityEngine.Rendering); not the engine.
// Nothing is rendered, so endCameraRendering is never raised; handlers are kept.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void RaiseEndCameraRendering(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }
}
