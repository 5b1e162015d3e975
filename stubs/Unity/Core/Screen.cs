// Stand-in for the Unity engine (Screen, Display, SystemInfo, frame timing); not the engine. A fixed
// 1920x1080 display with a 1920x1080 window on it; no GPU timings.
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public struct Resolution
    {
        int m_Width;
        int m_Height;

        internal Resolution(int width, int height) { m_Width = width; m_Height = height; }

        public int width => m_Width;
        public int height => m_Height;

        public override string ToString() => m_Width + " x " + m_Height;
    }

    public static class Screen
    {
        static int s_Width = 1920;
        static int s_Height = 1080;
        static FullScreenMode s_Mode = FullScreenMode.Windowed;

        public static int width => s_Width;
        public static int height => s_Height;
        public static bool fullScreen => s_Mode != FullScreenMode.Windowed;
        internal static FullScreenMode fullScreenMode => s_Mode;

        // The desktop's resolution, which is the display's.
        public static Resolution currentResolution => new Resolution(Display.main.systemWidth, Display.main.systemHeight);

        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width > 0) s_Width = width;
            if (height > 0) s_Height = height;
            s_Mode = fullscreenMode;
        }
    }

    public class Display
    {
        static readonly Display s_Main = new Display(1920, 1080);
        readonly int m_Width;
        readonly int m_Height;

        internal Display(int width, int height) { m_Width = width; m_Height = height; }

        public static Display main => s_Main;
        public int systemWidth => m_Width;
        public int systemHeight => m_Height;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed name here; Unity reports the name of the graphics device in use.
        /// </summary>
        public static string graphicsDeviceName => "Null Device";
        public static int maxTextureSize => 16384;
        /// <summary>
        /// The process architecture and logical processor count, where Unity reports the
        /// processor's model name.
        /// </summary>
        public static string processorType => RuntimeInformation.ProcessArchitecture + " (" + System.Environment.ProcessorCount + " logical processors)";
    }

    public struct FrameTiming
    {
        public double gpuFrameTime;
    }

    // Nothing is drawn, so no frame timings are ever captured.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings() { }
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}
