// Stand-in for the Unity engine (enums the game client names); not the engine. Only the values the
// client uses, with Unity's numbers.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
    }

    public enum FullScreenMode
    {
        FullScreenWindow = 1,
        Windowed = 3,
    }

    public enum CameraClearFlags
    {
        SolidColor = 2,
    }

    public enum TransparencySortMode
    {
        CustomAxis = 3,
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
    }

    [Flags]
    public enum AdditionalCanvasShaderChannels
    {
        TexCoord1 = 1,
    }
}
