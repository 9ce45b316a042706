// Stand-in for UnityEngine (Unity 6): Camera, Screen, ScreenCapture, QualitySettings, SystemInfo, FrameTimingManager and the render hooks; with no renderer a render or a screenshot is a blank image in the camera's clear colour, and no frame timings are taken.
using System;
using System.IO;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderTexture targetTexture { get; set; }

        private int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        private float m_Aspect = -1f;

        // The target's width over height, unless set.
        public float aspect
        {
            get => m_Aspect > 0f ? m_Aspect : (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f);
            set => m_Aspect = value;
        }

        // Takes over the other camera's settings and its transform's position and rotation.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            farClipPlane = other.farClipPlane;
            backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture;
            m_Aspect = other.m_Aspect;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // The first enabled camera tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (var cam in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (cam.isActiveAndEnabled && cam.gameObject.tag == "MainCamera")
                    {
                        return cam;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Only raises beginCameraRendering and, with a target texture, fills it with the clear
        /// colour; unlike Unity, no scene is drawn.
        /// </summary>
        public void Render()
        {
            RenderPipelineManager.BeginCameraRendering(this);
            if (targetTexture != null)
            {
                targetTexture.Fill(backgroundColor);
            }
        }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        /// <summary>
        /// The new size is in effect at once and fullscreen is ignored, whereas Unity applies a
        /// resolution change at the end of the current frame.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class ScreenCapture
    {
        // What is on screen: the main camera's clear colour, opaque, at the screen's size.
        internal static Texture2D Frame()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false) { name = "Screenshot" };
            var cam = Camera.main;
            Color clear = cam != null ? cam.backgroundColor : Color.black;
            clear.a = 1f;
            tex.Fill(clear);
            return tex;
        }

        public static Texture2D CaptureScreenshotAsTexture() => Frame();

        public static void CaptureScreenshot(string filename)
        {
            File.WriteAllBytes(filename, Frame().EncodeToPNG());
        }
    }

    public static class QualitySettings
    {
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int vSyncCount { get; set; } = 1;

        private static int s_Level = 3;

        public static int GetQualityLevel() => s_Level;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static string processorType => System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture + " (" + Environment.ProcessorCount + " threads)";
    }

    public struct FrameTiming
    {
        public double gpuFrameTime;
    }

    // No GPU here: no frame timings are ever captured.
    public static class FrameTimingManager
    {
        public static void CaptureFrameTimings()
        {
        }

        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) => 0;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        internal static void BeginCameraRendering(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
        }
    }
}
