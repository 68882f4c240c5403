/*
 * Drives a separate camera that renders the stadium, or only the preview model, into a
 * RenderTexture rather than the screen. Enter picks a donor camera, creates the texture and the
 * camera once and reuses them, copies the donor's settings and resets the pose from Mode. Tick
 * must then run every frame: it turns mouse input into the shared yaw, pitch and distance,
 * advances the turntable, and places the camera around the target. Exit only disables the camera.
 */
using System;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace FM27StadiumMod
{
    /// <summary>
    /// Studio preview rendered straight onto a RenderTexture the UI can show.
    /// The camera is our own object, never one of the game's; each frame its
    /// pose is derived from yaw/pitch/distance around the target.
    /// </summary>
    internal static class StudioCamera
    {
        /// <summary>
        /// Pose state shared by SetPreset and Tick; the starting values match SetPreset's default
        /// view.
        /// </summary>
        private static Camera _cam;
        private static RenderTexture _rt;
        private static bool _preview;
        private static float _yaw = 35f;
        private static float _pitch = 28f;
        private static float _dist = 110f;
        private static Vector3 _target = Vector3.zero;
        /// <summary>Current view preset; "orbit" is the slowly turning
        /// turntable, dragging switches it to "free".</summary>
        public static string Mode = "orbit";

        /// <summary>The texture the studio camera renders into.</summary>
        public static RenderTexture Texture => _rt;

        public static bool Active => _cam != null && _cam.enabled;

        /// <summary>Turns the studio camera on, rendering into a texture of the
        /// given size. In preview mode it looks at PreviewStadium.Origin.</summary>
        public static bool Enter(int width, int height, bool preview = false)
        {
            _preview = preview;
            _target = preview ? PreviewStadium.Origin : Vector3.zero;
            // Donor: the highest-depth active camera that renders to screen;
            // only its settings are copied.
            Camera donor = null;
            try
            {
                // Skips this camera, inactive cameras and any already drawing into a texture;
                // among the rest the highest depth, drawn last to the screen, wins.
                foreach (var c in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (c == null || c == _cam || !c.isActiveAndEnabled || c.targetTexture != null) continue;
                    if (donor == null || c.depth > donor.depth) donor = c;
                }
                // Rebuilt only when the size changes, and the old texture is released and
                // destroyed first.
                if (_rt == null || _rt.width != width || _rt.height != height)
                {
                    if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
                    _rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
                    {
                        name = "FM27StadiumMod_Studio", antiAliasing = 2,
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                    _rt.Create();
                }
                if (_cam == null)
                {
                    var go = new GameObject("FM27StadiumMod_StudioCamera");
                    // Survives scene loads, so one camera serves every later Enter.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _cam = go.AddComponent<Camera>();
                    TryEnablePostProcessing(_cam);
                }
                if (donor != null)
                {
                    _cam.cullingMask = donor.cullingMask;
                    // The floors keep a donor's tight clip planes from cutting off a stadium seen
                    // from up to 220 units away.
                    _cam.nearClipPlane = Math.Max(0.1f, donor.nearClipPlane);
                    _cam.farClipPlane = Math.Max(2000f, donor.farClipPlane);
                    _cam.clearFlags = donor.clearFlags;
                    _cam.backgroundColor = donor.backgroundColor;
                }
                // Overrides the donor's mask, clear and far clip, so only layer-30 objects are
                // seen.
                if (preview)
                {
                    // Preview model renders on layer 30 only, against a plain
                    // daylight background.
                    _cam.cullingMask = 1 << PreviewStadium.Layer;
                    _cam.clearFlags = CameraClearFlags.SolidColor;
                    _cam.backgroundColor = new Color(0.36f, 0.50f, 0.68f);
                    _cam.farClipPlane = 1500f;
                }
                _cam.fieldOfView = 40f;
                _cam.targetTexture = _rt;
                _cam.depth = -100f;
                _cam.enabled = true;
                // Resets yaw, pitch and distance on every Enter; free and orbit both get the
                // default view, and free stays free, so the turntable does not restart.
                SetPreset(Mode);
                Plugin.Logger.LogInfo($"Studio camera on ({width}x{height}), copied from '{donor?.gameObject.name ?? "none"}'");
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Studio camera: {ex}");
                return false;
            }
        }

        /// <summary>
        /// The object and texture stay for the next Enter, and Tick does nothing meanwhile.
        /// </summary>
        public static void Exit()
        {
            if (_cam != null) _cam.enabled = false;
        }

        /// <summary>New cameras don't carry the URP camera component; add it
        /// with post-processing and anti-aliasing on.</summary>
        private static void TryEnablePostProcessing(Camera cam)
        {
            try
            {
                // Added once, when the camera is created; a failure only logs a warning and the
                // camera renders without it.
                var data = cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
                data.renderPostProcessing = true;
                data.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            }
            catch (Exception ex) { Plugin.Logger.LogWarning($"Studio camera URP data: {ex.Message}"); }
        }

        /// <summary>Fixed views selected by name.</summary>
        public static void SetPreset(string mode)
        {
            // Any name is accepted; unknown ones get the default angles and, not being orbit, no
            // turning.
            Mode = mode;
            switch (mode)
            {
                case "top": _yaw = 90f; _pitch = 86f; _dist = 125f; break;    // from above the stadium
                case "stand": _yaw = 0f; _pitch = 22f; _dist = 95f; break;    // outside, behind a goal (left end)
                case "pitch": _yaw = 20f; _pitch = 6f; _dist = 55f; break;    // sideline, pitch level
                default: _yaw = 35f; _pitch = 28f; _dist = 110f; break;       // outside, up high
            }
        }

        /// <summary>Drag with the primary button to switch to free look,
        /// wheel to zoom, idle orbit = slow turntable. Input is only read
        /// while <paramref name="pointerInViewport"/>.</summary>
        public static void Tick(bool pointerInViewport)
        {
            if (_cam == null || !_cam.enabled) return;
            try
            {
                // Input System API: the game runs with the new input system only.
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse != null && pointerInViewport)
                {
                    if (mouse.leftButton.isPressed)
                    {
                        var d = mouse.delta.ReadValue();
                        // Turns 0.25 degrees of yaw and 0.2 of pitch per pixel of drag, with pitch
                        // moving opposite the mouse and held between 3 and 88 so the view cannot
                        // flip over the top.
                        _yaw += d.x * 0.25f;
                        _pitch = Mathf.Clamp(_pitch - d.y * 0.2f, 3f, 88f);
                        if (Mode == "orbit") Mode = "free"; // grabbing the camera stops the turntable
                    }
                    float scroll = mouse.scroll.ReadValue().y;
                    if (Mathf.Abs(scroll) > 0.01f)
                        _dist = Mathf.Clamp(_dist - Mathf.Sign(scroll) * 6f, 25f, 220f);
                }
            }
            catch { /* input unavailable - keep the turntable going */ }
            // Unscaled time keeps 6 degrees per second even while game time is paused or sped up.
            if (Mode == "orbit") _yaw += Time.unscaledDeltaTime * 6f;
            // The camera sits _dist back along its own forward axis, so it always faces _target;
            // e.g. the top preset, yaw 90 and pitch 86, puts it about 125 above the target looking
            // nearly straight down.
            var rot = Quaternion.Euler(_pitch, _yaw - 90f, 0f);
            _cam.transform.SetPositionAndRotation(_target + rot * new Vector3(0f, 0f, -_dist), rot);
        }
    }
}
