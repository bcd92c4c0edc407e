/*
 * Keeps the player window at a fixed width-to-height ratio and remembers a chosen window size
 * across launches through PlayerPrefs. A load hook creates one persistent keeper before the first
 * scene; its Awake reads the saved ratio and size, migrates an older saved size, and sizes the
 * window once. ApplyPreset and ApplyAspect save a new size and resize at once, while Update can
 * optionally correct user resizes every frame. Sizing and per-frame enforcement share the last
 * applied size, so the keeper does not react to its own resize, and both act only in windowed
 * mode.
 */
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// The very low order makes this Awake and Update run before scripts with the default order.
    /// </summary>
    [DefaultExecutionOrder(-32000)]
    public sealed class WindowAspectRatioKeeper : MonoBehaviour
    {
        private const string AspectWidthKey = "ZENTAREN.WindowAspectWidth";
        private const string AspectHeightKey = "ZENTAREN.WindowAspectHeight";
        private const string WindowWidthKey = "ZENTAREN.WindowWidth";
        private const string WindowHeightKey = "ZENTAREN.WindowHeight";
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; ApplyPreset creates a new keeper when it is null.
        /// </summary>
        private static WindowAspectRatioKeeper _instance;

        [SerializeField, Min(1)] private int aspectWidth = 9;
        [SerializeField, Min(1)] private int aspectHeight = 16;
        [SerializeField] private bool setInitialWindowSize = true;
        [SerializeField, Min(1)] private int initialWindowWidth = 468;
        [SerializeField, Min(1)] private int initialWindowHeight = 832;
        [SerializeField, Min(1)] private int minimumWidth = 360;
        [SerializeField, Min(1)] private int minimumHeight = 640;
        /// <summary>
        /// Largest allowed gap between the window's width/height ratio and the target ratio, which
        /// is 0.5625 for 9:16.
        /// </summary>
        [SerializeField, Range(0.0001f, 0.05f)] private float aspectTolerance = 0.003f;
        [SerializeField] private bool forceAspectByResizingWindow;

        /// <summary>
        /// Size last set or accepted, so EnforceAspectRatio can skip frames where the window has
        /// not changed.
        /// </summary>
        private int _lastAppliedWidth;
        private int _lastAppliedHeight;

        /// <summary>
        /// Runs before the first scene loads, so the keeper exists without being placed in any
        /// scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void CreateRuntimeKeeper()
        {
            var go = new GameObject("WindowAspectRatioKeeper");
            DontDestroyOnLoad(go);
            go.AddComponent<WindowAspectRatioKeeper>();
        }

        private void Awake()
        {
            _instance = this;
            // Saved values override the serialized defaults; Max(1) keeps the ratio division from
            // hitting zero.
            aspectWidth = Mathf.Max(1, PlayerPrefs.GetInt(AspectWidthKey, aspectWidth));
            aspectHeight = Mathf.Max(1, PlayerPrefs.GetInt(AspectHeightKey, aspectHeight));
            initialWindowWidth = Mathf.Max(1, PlayerPrefs.GetInt(WindowWidthKey, initialWindowWidth));
            initialWindowHeight = Mathf.Max(1, PlayerPrefs.GetInt(WindowHeightKey, initialWindowHeight));

            // Existing installs may still have the old default saved.
            if (initialWindowWidth == 540 && initialWindowHeight == 960)
            {
                initialWindowWidth = 468;
                initialWindowHeight = 832;
                // Writing the new size back means the migration is done once and later reads see
                // 468x832.
                PlayerPrefs.SetInt(WindowWidthKey, initialWindowWidth);
                PlayerPrefs.SetInt(WindowHeightKey, initialWindowHeight);
                PlayerPrefs.Save();
            }

            if (setInitialWindowSize)
            {
                SetInitialAspectSize();
            }
        }

        private void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Adding the component runs its Awake, which also sets the instance and may size the
        /// window before ApplyAspect resizes it again.
        /// </summary>
        public static void ApplyPreset(int width, int height)
        {
            if (_instance == null)
            {
                var go = new GameObject("WindowAspectRatioKeeper");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<WindowAspectRatioKeeper>();
            }

            _instance.ApplyAspect(width, height);
        }

        /// <summary>
        /// Compares against the saved size, not the live window, so a preset stays selected after
        /// the user resizes.
        /// </summary>
        public static bool IsPresetSelected(int width, int height)
        {
            GetSavedWindowSize(out var currentWidth, out var currentHeight);
            return currentWidth == width && currentHeight == height;
        }

        public static void GetSavedWindowSize(out int width, out int height)
        {
            width = Mathf.Max(1, PlayerPrefs.GetInt(WindowWidthKey, 468));
            height = Mathf.Max(1, PlayerPrefs.GetInt(WindowHeightKey, 832));

            // The old size is reported as 468x832 here without rewriting the stored values.
            if (width == 540 && height == 960)
            {
                width = 468;
                height = 832;
            }
        }

        public void ApplyAspect(int width, int height)
        {
            // windowWidth/windowHeight drives the next startup size directly. windowAspect keeps
            // live resizing locked to the same 9:16 target.
            initialWindowWidth = Mathf.Max(1, width);
            initialWindowHeight = Mathf.Max(1, height);
            // The ratio is always reset to 9:16; the given height need not match it, because
            // SetInitialAspectSize recomputes height from width.
            aspectWidth = 9;
            aspectHeight = 16;
            PlayerPrefs.SetInt(AspectWidthKey, aspectWidth);
            PlayerPrefs.SetInt(AspectHeightKey, aspectHeight);
            PlayerPrefs.SetInt(WindowWidthKey, initialWindowWidth);
            PlayerPrefs.SetInt(WindowHeightKey, initialWindowHeight);
            PlayerPrefs.Save();
            // Outside windowed mode this does nothing, but the size is still saved for the next
            // launch.
            SetInitialAspectSize();
        }

        private void Update()
        {
            if (forceAspectByResizingWindow)
            {
                EnforceAspectRatio();
            }
        }

        private void SetInitialAspectSize()
        {
            if (Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                return;
            }

            // With the defaults, width 468 gives height 468 / 0.5625 = 832.
            var targetWidth = Mathf.Max(minimumWidth, initialWindowWidth);
            var targetAspect = aspectWidth / (float)aspectHeight;

            // Keep the requested setup width, but snap height to the exact 9:16 ratio.
            var targetHeight = Mathf.RoundToInt(targetWidth / targetAspect);

            // On a 720-pixel display the cap is max(640, 640) = 640, so width becomes round(640 *
            // 0.5625) = 360.
            var maxSafeHeight = Mathf.Max(minimumHeight, Screen.currentResolution.height - 80);
            if (targetHeight > maxSafeHeight)
            {
                targetHeight = maxSafeHeight;
                targetWidth = Mathf.RoundToInt(targetHeight * targetAspect);
            }

            // Recorded before resizing so the next EnforceAspectRatio treats the new size as
            // already handled.
            _lastAppliedWidth = targetWidth;
            _lastAppliedHeight = targetHeight;
            Screen.SetResolution(targetWidth, targetHeight, FullScreenMode.Windowed);
        }

        private void EnforceAspectRatio()
        {
            if (Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                return;
            }

            var width = Mathf.Max(1, Screen.width);
            var height = Mathf.Max(1, Screen.height);
            // Also stops the keeper from reacting to its own SetResolution call.
            if (width == _lastAppliedWidth && height == _lastAppliedHeight)
            {
                return;
            }

            var targetAspect = aspectWidth / (float)aspectHeight;
            var currentAspect = width / (float)height;
            // A window of 500x889 has ratio 0.5624, inside the default 0.003 tolerance, so it is
            // accepted as is.
            if (Mathf.Abs(currentAspect - targetAspect) <= aspectTolerance)
            {
                _lastAppliedWidth = width;
                _lastAppliedHeight = height;
                return;
            }

            // Keeps the user's width and derives the height; if that is taller than the display,
            // it keeps the height and derives the width instead.
            var targetWidth = width;
            var targetHeight = Mathf.RoundToInt(width / targetAspect);

            if (targetHeight > Screen.currentResolution.height)
            {
                targetHeight = height;
                targetWidth = Mathf.RoundToInt(height * targetAspect);
            }

            // For 800x600 on a 1080 display, the height of 1422 is too tall, so the width becomes
            // 338; the minimums then raise this to 360x640.
            targetWidth = Mathf.Max(minimumWidth, targetWidth);
            targetHeight = Mathf.Max(minimumHeight, targetHeight);
            // Already at the target size, so it is only recorded and no resize is issued.
            if (targetWidth == width && targetHeight == height)
            {
                _lastAppliedWidth = width;
                _lastAppliedHeight = height;
                return;
            }

            _lastAppliedWidth = targetWidth;
            _lastAppliedHeight = targetHeight;
            Screen.SetResolution(targetWidth, targetHeight, FullScreenMode.Windowed);
        }
    }
}
