/*
 * Switches the scene between two play modes, A and B, and keeps a saved stock count that gates
 * entry into B. Awake loads the stock from PlayerPrefs, fills in missing references by searching
 * the scene, and subscribes to the B controller's PullCompleted and the A gauge's GaugeFilled
 * events. It then applies the start mode at once, optionally behind a startup loading overlay.
 * Later requests go through RequestMode, which refuses B at zero stock, defers leaving B until a
 * running pull ends, or runs a fade coroutine that pauses Time.timeScale, resets visuals, swaps
 * modes and fades back. Each completed B pull spends one stock, and each filled A gauge adds a
 * random amount.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZENTAREN
{
    /// <summary>
    /// Unity runs this script's Awake and Update after scripts with lower execution order values.
    /// </summary>
    [DefaultExecutionOrder(30000)]
    public sealed class GameModeController : MonoBehaviour
    {
        /// <summary>
        /// In A the A objects and the A sprite controller are entered; in B bModeRoot and the extra
        /// B objects are active.
        /// </summary>
        public enum GameMode
        {
            A,
            B
        }

        /// <summary>
        /// Used only when applyStartModeOnAwake is set. Awake turns a B start into A if the loaded
        /// stock is zero.
        /// </summary>
        [SerializeField]
        private GameMode startMode = GameMode.B;

        [SerializeField]
        private GameObject bModeRoot;

        /// <summary>
        /// SetMode toggles these together with bModeRoot and skips null entries.
        /// </summary>
        [SerializeField]
        private GameObject[] additionalBModeObjects;

        /// <summary>
        /// SetMode sets these active only in mode A; null entries are skipped.
        /// </summary>
        [SerializeField]
        private GameObject[] additionalAModeObjects;

        [SerializeField]
        private AModeSpriteController aModeController;

        [SerializeField]
        private DragPullGameController bModeController;

        /// <summary>
        /// If unassigned, it is looked up on bModeRoot first and then anywhere in the scene,
        /// including inactive objects.
        /// </summary>
        [SerializeField]
        private PullAutoProgressController bModeAutoProgressController;

        [SerializeField]
        private AModeMovementGaugeController aModeGaugeController;

        [SerializeField]
        private Button modeSwitchButton;

        [SerializeField]
        private TMP_Text modeSwitchButtonText;

        /// <summary>
        /// Shown while a deferred switch waits or after a refused B request; pendingSwitchText
        /// holds the message for either case.
        /// </summary>
        [SerializeField]
        private GameObject pendingSwitchPanel;

        [SerializeField]
        private TMP_Text pendingSwitchText;

        [SerializeField]
        private TMP_Text stockDisplayText;

        /// <summary>
        /// {0} receives the stock number already wrapped in a TMP size tag, e.g. stock 3 at 160
        /// percent becomes &lt;size=160%&gt;3&lt;/size&gt;.
        /// </summary>
        [SerializeField]
        private string stockDisplayFormat = "ストック:{0}";

        [SerializeField, Min(1f)]
        private float stockDisplayNumberSizePercent = 160f;

        [SerializeField]
        private string switchToAModeText = "Aモードへ";

        [SerializeField]
        private string switchToBModeText = "Bモードへ";

        [SerializeField]
        private string pendingSwitchButtonText = "切替待機中";

        [SerializeField]
        private string pendingSwitchMessage = "現在の引っ張りが終わったらAモードへ切り替えます";

        /// <summary>
        /// Fade times are measured in unscaled seconds because a switch sets Time.timeScale to
        /// zero. A value of zero jumps straight to the target alpha.
        /// </summary>
        [SerializeField, Min(0f)]
        private float fadeInSeconds = 0.25f;

        [SerializeField, Min(0f)]
        private float darkHoldSeconds = 0.05f;

        [SerializeField, Min(0f)]
        private float fadeOutSeconds = 0.25f;

        /// <summary>
        /// Peak panel opacity. The loading text and logo always take the panel's current alpha.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        private float fadeAlpha = 1f;

        /// <summary>
        /// Without a panel, StartModeSwitch applies the mode at once instead of running the fade
        /// coroutine.
        /// </summary>
        [SerializeField]
        private Image modeFadePanel;

        [SerializeField]
        private bool showStartupLoading = true;

        /// <summary>
        /// Unscaled time the overlay holds before its fade-out. The dots advance every
        /// startupLoadingDotInterval.
        /// </summary>
        [SerializeField, Min(0f)]
        private float startupLoadingSeconds = 1f;

        [SerializeField, Min(0.01f)]
        private float startupLoadingDotInterval = 0.28f;

        [SerializeField]
        private string startupLoadingLabel = "Loading";

        [SerializeField]
        private TMP_Text startupLoadingText;

        [SerializeField]
        private Image startupLoadingLogo;

        /// <summary>
        /// InitializeStock raises this to at least 1, and every stock write clamps to it.
        /// </summary>
        [SerializeField, Min(1)]
        private int maxBModeStock = 10;

        /// <summary>
        /// Used when nothing is saved under BModeStockSaveKey, and by ResetSavedStockForRuntime.
        /// </summary>
        [SerializeField, Min(0)]
        private int initialBModeStock;

        /// <summary>
        /// Inclusive bounds of the random stock reward per filled A gauge; HandleAModeGaugeFilled
        /// orders them if min exceeds max.
        /// </summary>
        [SerializeField, Min(1)]
        private int minStockAddOnGaugeMax = 1;

        [SerializeField, Min(1)]
        private int maxStockAddOnGaugeMax = 3;

        [SerializeField]
        private string noBModeStockMessage = "ストックがないためBモードへ切り替えできません";

        /// <summary>
        /// Hidden while stock is zero. If this is empty or holds only nulls, it is filled from the
        /// first scene Transform named stockArtMeshName.
        /// </summary>
        [SerializeField]
        private Component[] stockControlledArtMeshes;

        [SerializeField]
        private string stockArtMeshName = "ArtMesh19";

        [SerializeField]
        private bool applyStartModeOnAwake = true;

        private const string BModeStockSaveKey = "ZENTAREN.Save.BModeStock";

        /// <summary>
        /// Non-null while a fade switch runs. It is cleared at the end, or when the switch is
        /// stopped so another switch or a blocking message can take over.
        /// </summary>
        private Coroutine _modeSwitchRoutine;

        private Coroutine _startupLoadingRoutine;

        /// <summary>
        /// Guards PauseGameTime, so a second pause cannot overwrite the stored original scale with
        /// zero.
        /// </summary>
        private bool _pausedTimeScale;

        private float _storedTimeScale = 1f;

        /// <summary>
        /// Set when a B request is refused. It shows the no-stock message until stock becomes
        /// positive or an accepted request clears it.
        /// </summary>
        private bool _noStockWarningActive;

        /// <summary>
        /// Makes InitializeStock load from PlayerPrefs only once; later callers reuse the in-memory
        /// count.
        /// </summary>
        private bool _stockInitialized;

        public GameMode CurrentMode { get; private set; }
        public bool IsSwitchPending { get; private set; }
        public int BModeStock { get; private set; }
        public int MaxBModeStock => Mathf.Max(1, maxBModeStock);

        private void Awake()
        {
            // Stock is loaded first because the start-mode choice and the art mesh visibility
            // below depend on it.
            InitializeStock();
            ResolveReferences();
            ResolveFadePanel();
            SubscribeBModeController();
            SubscribeAModeGaugeController();

            if (modeSwitchButton != null)
            {
                modeSwitchButton.onClick.AddListener(ToggleMode);
            }

            // With the overlay on, the panel is shown at fadeAlpha and A's auto motion is paused
            // until StartupLoadingRoutine fades out.
            if (showStartupLoading)
            {
                SetStartupAutoMotionPaused(true);
                SetFadePanelAlpha(fadeAlpha, true);
                SetStartupLoadingVisible(true);
            }
            else
            {
                HideFadePanel();
                SetStartupLoadingVisible(false);
            }

            if (applyStartModeOnAwake)
            {
                // Passing immediate true skips the fade and makes the A controller enter or exit
                // at once.
                SetMode(startMode == GameMode.B && BModeStock <= 0 ? GameMode.A : startMode, true);
            }

            ApplyStockDependentVisualState();
            UpdateModeUi();

            if (showStartupLoading)
            {
                // Started last so the overlay state set above is in place. StartModeSwitch stops
                // this routine if a switch is requested first.
                _startupLoadingRoutine = StartCoroutine(StartupLoadingRoutine());
            }
        }

        /// <summary>
        /// Restores Time.timeScale if the object is destroyed mid-fade, because the global scale
        /// would otherwise stay at zero.
        /// </summary>
        private void OnDestroy()
        {
            if (modeSwitchButton != null)
            {
                modeSwitchButton.onClick.RemoveListener(ToggleMode);
            }

            UnsubscribeBModeController();
            UnsubscribeAModeGaugeController();
            SetStartupAutoMotionPaused(false);
            ResumeGameTime();
        }

        private void Update()
        {
            // Labels are rewritten every frame; the pending panel is toggled only when its state
            // differs.
            UpdateModeUi();
        }

        /// <summary>
        /// Fills only null fields, so inspector assignments are kept. The scene searches repeat on
        /// every call while a field is still null. bModeController is only taken from bModeRoot,
        /// never from a scene search.
        /// </summary>
        private void ResolveReferences()
        {
            if (aModeController == null)
            {
                aModeController = FindAnyObjectByType<AModeSpriteController>(FindObjectsInactive.Include);
            }

            if (bModeController == null && bModeRoot != null)
            {
                bModeController = bModeRoot.GetComponent<DragPullGameController>();
            }

            if (bModeAutoProgressController == null && bModeRoot != null)
            {
                bModeAutoProgressController = bModeRoot.GetComponent<PullAutoProgressController>();
            }

            if (bModeAutoProgressController == null)
            {
                bModeAutoProgressController = FindAnyObjectByType<PullAutoProgressController>(FindObjectsInactive.Include);
            }

            if (aModeGaugeController == null)
            {
                aModeGaugeController = FindAnyObjectByType<AModeMovementGaugeController>(FindObjectsInactive.Include);
            }

            ResolveStockArtMeshes();
        }

        /// <summary>
        /// Moves the panel under a Canvas (its own, else the button's, else any in the scene) and
        /// stretches it to full screen. It then puts the panel, and after it the loading logo and
        /// text, last among their siblings so they draw on top. raycastTarget lets the panel block
        /// clicks during a fade.
        /// </summary>
        private void ResolveFadePanel()
        {
            if (modeFadePanel == null)
            {
                return;
            }

            var panelRect = modeFadePanel.transform as RectTransform;
            if (panelRect == null)
            {
                return;
            }

            var canvas = modeFadePanel.GetComponentInParent<Canvas>(true);
            if (canvas == null)
            {
                canvas = modeSwitchButton != null ? modeSwitchButton.GetComponentInParent<Canvas>(true) : FindAnyObjectByType<Canvas>(FindObjectsInactive.Include);
            }

            if (canvas != null && modeFadePanel.transform.parent != canvas.transform)
            {
                panelRect.SetParent(canvas.transform, false);
            }

            panelRect.anchorMin = Vector2.zero;
            panelRect.anchorMax = Vector2.one;
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.anchoredPosition = Vector2.zero;
            panelRect.sizeDelta = Vector2.zero;
            panelRect.localScale = Vector3.one;
            modeFadePanel.raycastTarget = true;
            modeFadePanel.transform.SetAsLastSibling();
            BringStartupLoadingToFront();
        }

        /// <summary>
        /// Both menu entries go through RequestMode, so its stock and pending checks apply.
        /// </summary>
        [ContextMenu("Aモードへ切り替え")]
        public void SwitchToAMode()
        {
            RequestMode(GameMode.A);
        }

        [ContextMenu("Bモードへ切り替え")]
        public void SwitchToBMode()
        {
            RequestMode(GameMode.B);
        }

        /// <summary>
        /// This public overload goes through RequestMode; the private two-argument SetMode applies
        /// a mode without any checks.
        /// </summary>
        public void SetMode(GameMode mode)
        {
            RequestMode(mode);
        }

        /// <summary>
        /// Covers the screen at fadeAlpha and reuses the loading text and logo to show the message.
        /// Stopping both coroutines keeps them from fading the panel back out.
        /// </summary>
        public void ShowBlockingMessage(string message)
        {
            if (_startupLoadingRoutine != null)
            {
                StopCoroutine(_startupLoadingRoutine);
                _startupLoadingRoutine = null;
            }

            if (_modeSwitchRoutine != null)
            {
                StopCoroutine(_modeSwitchRoutine);
                _modeSwitchRoutine = null;
            }

            ResolveFadePanel();
            SetFadePanelAlpha(fadeAlpha, true);

            if (startupLoadingText != null)
            {
                startupLoadingText.gameObject.SetActive(true);
                startupLoadingText.text = message;
            }

            if (startupLoadingLogo != null)
            {
                startupLoadingLogo.gameObject.SetActive(true);
            }

            SetStartupLoadingAlpha(modeFadePanel != null ? modeFadePanel.color.a : 1f);
            BringStartupLoadingToFront();
        }

        /// <summary>
        /// Wired to modeSwitchButton in Awake. While an A switch is pending, CurrentMode is still
        /// B, so a press requests A again and keeps the pending state.
        /// </summary>
        public void ToggleMode()
        {
            RequestMode(CurrentMode == GameMode.B ? GameMode.A : GameMode.B);
        }

        public void RequestMode(GameMode mode)
        {
            // Re-resolving here lets requests work if references appear after Awake. The subscribe
            // helpers remove before adding, so repeated calls leave one handler.
            InitializeStock();
            ResolveReferences();
            SubscribeBModeController();
            SubscribeAModeGaugeController();

            // A B request with no stock is refused and flagged; it also cancels any pending A
            // switch.
            if (mode == GameMode.B && BModeStock <= 0)
            {
                IsSwitchPending = false;
                _noStockWarningActive = true;
                UpdateModeUi();
                return;
            }

            // Leaving B during a pull is deferred; HandleBModePullCompleted starts the switch when
            // the pull ends.
            if (mode == GameMode.A && CurrentMode == GameMode.B && IsBModePullInProgress())
            {
                IsSwitchPending = true;
                _noStockWarningActive = false;
                UpdateModeUi();
                return;
            }

            // The same mode with nothing pending does nothing. A B request while an A switch is
            // pending falls through, cancels the pending switch and runs a fade back into B.
            if (mode == CurrentMode && !IsSwitchPending)
            {
                return;
            }

            IsSwitchPending = false;
            _noStockWarningActive = false;
            StartModeSwitch(mode, immediate: false);
        }

        /// <summary>
        /// Applies the mode directly outside play mode, when immediate is set, or without a panel.
        /// Otherwise it stops a running switch and restores time scale so the interrupted pause is
        /// balanced. It also cancels startup loading, hiding the overlay and unpausing A motion,
        /// before the new fade starts.
        /// </summary>
        private void StartModeSwitch(GameMode mode, bool immediate)
        {
            ResolveFadePanel();

            if (!Application.isPlaying || immediate || modeFadePanel == null)
            {
                SetMode(mode, immediate);
                return;
            }

            if (_modeSwitchRoutine != null)
            {
                StopCoroutine(_modeSwitchRoutine);
                _modeSwitchRoutine = null;
                ResumeGameTime();
            }

            if (_startupLoadingRoutine != null)
            {
                StopCoroutine(_startupLoadingRoutine);
                _startupLoadingRoutine = null;
                SetStartupLoadingVisible(false);
                SetStartupAutoMotionPaused(false);
            }

            _modeSwitchRoutine = StartCoroutine(SwitchModeWithFade(mode));
        }

        /// <summary>
        /// Runs on unscaled time, so it advances even at timeScale zero. Example: 1 second with a
        /// 0.28 interval shows 0, 1, 2 and 3 dots from about 0, 0.28, 0.56 and 0.84 seconds, then
        /// fades from fadeAlpha to 0 over fadeOutSeconds.
        /// </summary>
        private IEnumerator StartupLoadingRoutine()
        {
            SetStartupAutoMotionPaused(true);
            SetFadePanelAlpha(fadeAlpha, true);
            SetStartupLoadingVisible(true);

            var elapsed = 0f;

            while (elapsed < startupLoadingSeconds)
            {
                elapsed += Time.unscaledDeltaTime;
                UpdateStartupLoadingText(elapsed);
                yield return null;
            }

            yield return FadePanel(fadeAlpha, 0f, fadeOutSeconds);
            HideFadePanel();
            SetStartupLoadingVisible(false);
            SetStartupAutoMotionPaused(false);
            _startupLoadingRoutine = null;
        }

        /// <summary>
        /// Time stays paused for the whole fade. Visuals are reset and the mode is applied while
        /// the panel is at peak opacity, so the swap is hidden when fadeAlpha is 1.
        /// </summary>
        private IEnumerator SwitchModeWithFade(GameMode mode)
        {
            PauseGameTime();
            // The panel is made active at alpha 0 first, so it blocks input from the start of the
            // fade-in.
            SetFadePanelAlpha(0f, true);
            yield return FadePanel(0f, fadeAlpha, fadeInSeconds);

            if (darkHoldSeconds > 0f)
            {
                yield return new WaitForSecondsRealtime(darkHoldSeconds);
            }

            ResetVisualStateBeforeModeSwitch();
            // Stock visuals are refreshed here and in Awake only, so stock changes show on the art
            // meshes at the next switch.
            ApplyStockDependentVisualState();
            SetMode(mode, immediate: false);
            yield return FadePanel(fadeAlpha, 0f, fadeOutSeconds);
            HideFadePanel();
            ResumeGameTime();
            _modeSwitchRoutine = null;
        }

        /// <summary>
        /// Applies a mode with no stock or pending checks. CurrentMode is set first, so
        /// UpdateModeUi reflects the new mode on either return path.
        /// </summary>
        private void SetMode(GameMode mode, bool immediate)
        {
            ResolveReferences();
            SubscribeBModeController();

            CurrentMode = mode;
            // Re-sent on each mode change so the B controller's new-pull permission matches the
            // current stock.
            ApplyBModePullAvailability();
            var isAMode = mode == GameMode.A;

            if (bModeController != null)
            {
                bModeController.SetSpeedDisplayVisible(!isAMode);
            }

            if (bModeAutoProgressController != null)
            {
                bModeAutoProgressController.SetPowerGaugeVisible(!isAMode);
            }

            if (bModeRoot != null)
            {
                // If the B controller lives on this root, deactivating it also makes
                // IsBModePullInProgress report false.
                bModeRoot.SetActive(!isAMode);
            }

            if (additionalBModeObjects != null)
            {
                for (var i = 0; i < additionalBModeObjects.Length; i++)
                {
                    if (additionalBModeObjects[i] != null)
                    {
                        additionalBModeObjects[i].SetActive(!isAMode);
                    }
                }
            }

            if (additionalAModeObjects != null)
            {
                for (var i = 0; i < additionalAModeObjects.Length; i++)
                {
                    if (additionalAModeObjects[i] != null)
                    {
                        additionalAModeObjects[i].SetActive(isAMode);
                    }
                }
            }

            // Without an A controller, only the object toggles above take effect.
            if (aModeController == null)
            {
                UpdateModeUi();
                return;
            }

            if (isAMode)
            {
                // The object is activated before EnterMode is called; in B it is left active and
                // only ExitMode is called.
                aModeController.gameObject.SetActive(true);
                aModeController.EnterMode(immediate);
            }
            else
            {
                aModeController.ExitMode(immediate);
            }

            UpdateModeUi();
        }

        /// <summary>
        /// A pull counts as running if the controller can auto-progress or reports progress active.
        /// A missing or disabled controller means no pull is running.
        /// </summary>
        private bool IsBModePullInProgress()
        {
            if (bModeController == null || !bModeController.isActiveAndEnabled)
            {
                return false;
            }

            return bModeController.CanAutoProgress() || bModeController.IsPullProgressActive;
        }

        /// <summary>
        /// A completed pull in B spends one stock before any deferred A switch starts.
        /// </summary>
        private void HandleBModePullCompleted()
        {
            if (CurrentMode == GameMode.B)
            {
                ConsumeBModeStock();
            }

            if (!IsSwitchPending)
            {
                return;
            }

            IsSwitchPending = false;
            StartModeSwitch(GameMode.A, immediate: false);
        }

        private void SubscribeBModeController()
        {
            if (bModeController == null)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription, however often this runs.
            bModeController.PullCompleted -= HandleBModePullCompleted;
            bModeController.PullCompleted += HandleBModePullCompleted;
        }

        private void SubscribeAModeGaugeController()
        {
            if (aModeGaugeController == null)
            {
                return;
            }

            aModeGaugeController.GaugeFilled -= HandleAModeGaugeFilled;
            aModeGaugeController.GaugeFilled += HandleAModeGaugeFilled;
        }

        private void UnsubscribeBModeController()
        {
            if (bModeController != null)
            {
                bModeController.PullCompleted -= HandleBModePullCompleted;
            }
        }

        private void UnsubscribeAModeGaugeController()
        {
            if (aModeGaugeController != null)
            {
                aModeGaugeController.GaugeFilled -= HandleAModeGaugeFilled;
            }
        }

        /// <summary>
        /// Example: bounds 1 and 3 give Random.Range(1, 4), whose int max is exclusive, so 1, 2 or
        /// 3. Bounds 5 and 2 are reordered to 2 through 5. AddBModeStock then clamps the result to
        /// the ceiling.
        /// </summary>
        private void HandleAModeGaugeFilled()
        {
            var min = Mathf.Min(minStockAddOnGaugeMax, maxStockAddOnGaugeMax);
            var max = Mathf.Max(minStockAddOnGaugeMax, maxStockAddOnGaugeMax);
            AddBModeStock(Random.Range(min, max + 1));
        }

        private void UpdateModeUi()
        {
            if (modeSwitchButtonText != null)
            {
                // Shows the pending label while waiting, otherwise the label for the opposite
                // mode.
                modeSwitchButtonText.text = IsSwitchPending
                    ? pendingSwitchButtonText
                    : CurrentMode == GameMode.B ? switchToAModeText : switchToBModeText;
            }

            if (pendingSwitchText != null)
            {
                // One text field carries either message, and the no-stock warning takes priority.
                pendingSwitchText.text = FormatMultilineText(_noStockWarningActive ? noBModeStockMessage : pendingSwitchMessage);
            }

            var showPendingPanel = IsSwitchPending || _noStockWarningActive;

            if (pendingSwitchPanel != null && pendingSwitchPanel.activeSelf != showPendingPanel)
            {
                pendingSwitchPanel.SetActive(showPendingPanel);
            }

            if (stockDisplayText != null)
            {
                stockDisplayText.text = FormatStockDisplayText();
            }
        }

        /// <summary>
        /// Example: 160 percent and stock 7 insert &lt;size=160%&gt;7&lt;/size&gt; into
        /// stockDisplayFormat. The 0.# format drops a trailing .0 but keeps 150.5, and the Max
        /// guards against sizes below 1.
        /// </summary>
        private string FormatStockDisplayText()
        {
            var numberText = string.Format(
                "<size={0:0.#}%>{1}</size>",
                Mathf.Max(1f, stockDisplayNumberSizePercent),
                BModeStock);

            return string.Format(stockDisplayFormat, numberText);
        }

        /// <summary>
        /// Lerps on unscaled time and finally sets exactly to. Example: from 1 to 0 over 0.25
        /// seconds with 0.1-second frames gives 0.6, 0.2, then 0.
        /// </summary>
        private IEnumerator FadePanel(float from, float to, float seconds)
        {
            if (seconds <= 0f)
            {
                SetFadePanelAlpha(to, true);
                yield break;
            }

            var elapsed = 0f;

            while (elapsed < seconds)
            {
                elapsed += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(elapsed / seconds);
                SetFadePanelAlpha(Mathf.Lerp(from, to, t), true);
                yield return null;
            }

            SetFadePanelAlpha(to, true);
        }

        /// <summary>
        /// Calls ResolveFadePanel each time, so every fade frame re-stretches and reorders the
        /// panel. The loading text and logo take the same clamped alpha.
        /// </summary>
        private void SetFadePanelAlpha(float alpha, bool active)
        {
            if (modeFadePanel == null)
            {
                return;
            }

            ResolveFadePanel();

            // The active state is compared first to avoid redundant SetActive calls.
            if (modeFadePanel.gameObject.activeSelf != active)
            {
                modeFadePanel.gameObject.SetActive(active);
            }

            var color = modeFadePanel.color;
            color.a = Mathf.Clamp01(alpha);
            modeFadePanel.color = color;
            SetStartupLoadingAlpha(color.a);

            if (active)
            {
                BringStartupLoadingToFront();
            }
        }

        /// <summary>
        /// Deactivating the panel stops it blocking clicks; alpha 0 also clears any active loading
        /// text and logo.
        /// </summary>
        private void HideFadePanel()
        {
            SetFadePanelAlpha(0f, false);
        }

        /// <summary>
        /// Activation comes before the alpha copy because SetStartupLoadingAlpha ignores inactive
        /// objects. The alpha is taken from the panel, or is 1 without one.
        /// </summary>
        private void SetStartupLoadingVisible(bool visible)
        {
            if (startupLoadingText != null)
            {
                startupLoadingText.gameObject.SetActive(visible);

                if (visible)
                {
                    UpdateStartupLoadingText(0f);
                    SetStartupLoadingAlpha(modeFadePanel != null ? modeFadePanel.color.a : 1f);
                }
            }

            if (startupLoadingLogo != null)
            {
                startupLoadingLogo.gameObject.SetActive(visible);

                if (visible)
                {
                    SetStartupLoadingAlpha(modeFadePanel != null ? modeFadePanel.color.a : 1f);
                }
            }

            if (visible)
            {
                BringStartupLoadingToFront();
            }
        }

        /// <summary>
        /// Dots cycle from 0 to 3 through modulo 4 of the elapsed interval count. Example: 1.2
        /// seconds at 0.28 gives floor 4, so 0 dots. The Clamp only matters for negative elapsed
        /// values, where % returns a negative number.
        /// </summary>
        private void UpdateStartupLoadingText(float elapsed)
        {
            if (startupLoadingText == null)
            {
                return;
            }

            var dotCount = Mathf.Clamp(Mathf.FloorToInt(elapsed / startupLoadingDotInterval) % 4, 0, 3);
            startupLoadingText.text = startupLoadingLabel + new string('.', dotCount);
        }

        /// <summary>
        /// Objects that are inactive are skipped, so only visible overlay parts are tinted.
        /// </summary>
        private void SetStartupLoadingAlpha(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);

            if (startupLoadingText != null && startupLoadingText.gameObject.activeSelf)
            {
                var color = startupLoadingText.color;
                color.a = alpha;
                startupLoadingText.color = color;
            }

            if (startupLoadingLogo != null && startupLoadingLogo.gameObject.activeSelf)
            {
                var color = startupLoadingLogo.color;
                color.a = alpha;
                startupLoadingLogo.color = color;
            }
        }

        /// <summary>
        /// A missing A controller triggers a full ResolveReferences, including its scene searches.
        /// </summary>
        private void SetStartupAutoMotionPaused(bool paused)
        {
            if (aModeController == null)
            {
                ResolveReferences();
            }

            if (aModeController != null)
            {
                aModeController.SetAutoVerticalMotionPaused(paused);
            }
        }

        /// <summary>
        /// The logo goes last first, then the text, so the text draws above the logo when they
        /// share a parent.
        /// </summary>
        private void BringStartupLoadingToFront()
        {
            if (startupLoadingLogo != null)
            {
                startupLoadingLogo.transform.SetAsLastSibling();
            }

            if (startupLoadingText != null)
            {
                startupLoadingText.transform.SetAsLastSibling();
            }
        }

        /// <summary>
        /// Runs while the panel is at peak opacity. It resets or stops every instance of these
        /// types in the scene, including inactive ones.
        /// </summary>
        private void ResetVisualStateBeforeModeSwitch()
        {
            var expressionControllers = FindObjectsByType<Live2DExpressionPatternController>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            foreach (var controller in expressionControllers)
            {
                controller?.ResetToNeutral();
            }

            var topExpressionControllers = FindObjectsByType<AModeLive2DTopExpressionController>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            foreach (var controller in topExpressionControllers)
            {
                controller?.ResetToNeutral();
            }

            var spritePlayers = FindObjectsByType<SpriteSequencePlayer>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            foreach (var player in spritePlayers)
            {
                player?.Stop();
            }

            var imagePlayers = FindObjectsByType<ImageSequencePlayer>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);
            foreach (var player in imagePlayers)
            {
                player?.Stop();
            }
        }

        /// <summary>
        /// Example: a saved 12 with max 10 loads as 10; with no saved key and an initial value of
        /// 2, it loads 2. maxBModeStock itself is raised to at least 1 here.
        /// </summary>
        private void InitializeStock()
        {
            if (_stockInitialized)
            {
                return;
            }

            maxBModeStock = Mathf.Max(1, maxBModeStock);
            BModeStock = Mathf.Clamp(PlayerPrefs.GetInt(BModeStockSaveKey, initialBModeStock), 0, maxBModeStock);
            _stockInitialized = true;
        }

        /// <summary>
        /// Negative amounts count as zero, so this only adds. Example: stock 9, max 10, plus 3
        /// gives 10, saved at once.
        /// </summary>
        private void AddBModeStock(int amount)
        {
            InitializeStock();
            BModeStock = Mathf.Clamp(BModeStock + Mathf.Max(0, amount), 0, Mathf.Max(1, maxBModeStock));
            SaveBModeStock();

            if (BModeStock > 0)
            {
                _noStockWarningActive = false;
            }

            ApplyBModePullAvailability();
            UpdateModeUi();
        }

        /// <summary>
        /// Clamps to the range 0 to max, saves, and updates pull permission. A positive result
        /// clears the no-stock warning.
        /// </summary>
        public void SetBModeStockForDebug(int stock)
        {
            InitializeStock();
            BModeStock = Mathf.Clamp(stock, 0, Mathf.Max(1, maxBModeStock));
            SaveBModeStock();

            if (BModeStock > 0)
            {
                _noStockWarningActive = false;
            }

            ApplyBModePullAvailability();
            UpdateModeUi();
        }

        /// <summary>
        /// Goes through the set clamp, so a negative amount subtracts down to zero. Example: stock
        /// 2 with -5 gives 0.
        /// </summary>
        public void AddBModeStockForDebug(int amount)
        {
            SetBModeStockForDebug(BModeStock + amount);
        }

        /// <summary>
        /// Restores the initial stock in memory only and clears both flags. PlayerPrefs keeps the
        /// old value until the next add, consume or debug set saves.
        /// </summary>
        public void ResetSavedStockForRuntime()
        {
            InitializeStock();
            BModeStock = Mathf.Clamp(initialBModeStock, 0, Mathf.Max(1, maxBModeStock));
            _noStockWarningActive = false;
            IsSwitchPending = false;
            ApplyBModePullAvailability();
            UpdateModeUi();
        }

        /// <summary>
        /// Never drops below zero. At zero the B controller is told that new pulls are not allowed.
        /// </summary>
        private void ConsumeBModeStock()
        {
            InitializeStock();
            BModeStock = Mathf.Max(0, BModeStock - 1);
            SaveBModeStock();
            ApplyBModePullAvailability();
            UpdateModeUi();
        }

        /// <summary>
        /// PlayerPrefs.Save writes to storage on every stock change.
        /// </summary>
        private void SaveBModeStock()
        {
            PlayerPrefs.SetInt(BModeStockSaveKey, BModeStock);
            PlayerPrefs.Save();
        }

        private void ApplyBModePullAvailability()
        {
            if (bModeController == null)
            {
                return;
            }

            // New B pulls are allowed only while stock is positive.
            bModeController.SetNewPullsAllowed(BModeStock > 0);
        }

        /// <summary>
        /// Shows the listed components and their GameObjects while stock is positive and hides them
        /// at zero.
        /// </summary>
        private void ApplyStockDependentVisualState()
        {
            InitializeStock();
            ResolveStockArtMeshes();

            var visible = BModeStock > 0;

            if (stockControlledArtMeshes == null)
            {
                return;
            }

            for (var i = 0; i < stockControlledArtMeshes.Length; i++)
            {
                SetStockControlledComponentVisible(stockControlledArtMeshes[i], visible);
            }
        }

        /// <summary>
        /// Skipped while any reference is set. The first exact-name match in an unsorted search
        /// wins, so duplicate names pick an arbitrary one. With no match, the search repeats on
        /// every later call.
        /// </summary>
        private void ResolveStockArtMeshes()
        {
            if (HasStockArtMeshReferences())
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(stockArtMeshName))
            {
                return;
            }

            var transforms = FindObjectsByType<Transform>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (var i = 0; i < transforms.Length; i++)
            {
                var target = transforms[i];

                if (target == null || target.name != stockArtMeshName)
                {
                    continue;
                }

                stockControlledArtMeshes = GetEnableableComponents(target);
                return;
            }
        }

        /// <summary>
        /// True when at least one entry is non-null.
        /// </summary>
        private bool HasStockArtMeshReferences()
        {
            if (stockControlledArtMeshes == null || stockControlledArtMeshes.Length == 0)
            {
                return false;
            }

            for (var i = 0; i < stockControlledArtMeshes.Length; i++)
            {
                if (stockControlledArtMeshes[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Keeps components that have a writable bool enabled property, such as Behaviours and
        /// Renderers. Transform has no such property and is skipped.
        /// </summary>
        private static Component[] GetEnableableComponents(Transform target)
        {
            if (target == null)
            {
                return System.Array.Empty<Component>();
            }

            var components = target.GetComponents<Component>();
            var enableableComponents = new System.Collections.Generic.List<Component>();

            for (var i = 0; i < components.Length; i++)
            {
                if (!CanSetComponentEnabled(components[i]))
                {
                    continue;
                }

                enableableComponents.Add(components[i]);
            }

            return enableableComponents.ToArray();
        }

        /// <summary>
        /// Looks up a public property named enabled on the component's runtime type by reflection.
        /// </summary>
        private static bool CanSetComponentEnabled(Component component)
        {
            if (component == null)
            {
                return false;
            }

            var property = component.GetType().GetProperty("enabled");
            return property != null && property.PropertyType == typeof(bool) && property.CanWrite;
        }

        /// <summary>
        /// Looks the property up again and sets it by reflection; unsuitable components are
        /// ignored.
        /// </summary>
        private static void SetComponentEnabled(Component component, bool enabled)
        {
            if (!CanSetComponentEnabled(component))
            {
                return;
            }

            component.GetType().GetProperty("enabled")?.SetValue(component, enabled);
        }

        /// <summary>
        /// Toggles both the component's enabled flag and its GameObject, so hiding deactivates the
        /// whole object. Comparing activeSelf avoids redundant SetActive calls.
        /// </summary>
        private static void SetStockControlledComponentVisible(Component component, bool visible)
        {
            if (component == null)
            {
                return;
            }

            SetComponentEnabled(component, visible);

            if (component.gameObject != null && component.gameObject.activeSelf != visible)
            {
                component.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Stores the current scale and sets it to zero. A repeated pause keeps the first stored
        /// value.
        /// </summary>
        private void PauseGameTime()
        {
            if (_pausedTimeScale)
            {
                return;
            }

            _storedTimeScale = Time.timeScale;
            Time.timeScale = 0f;
            _pausedTimeScale = true;
        }

        /// <summary>
        /// Restores the stored scale only if this component paused time.
        /// </summary>
        private void ResumeGameTime()
        {
            if (!_pausedTimeScale)
            {
                return;
            }

            Time.timeScale = _storedTimeScale;
            _pausedTimeScale = false;
        }

        /// <summary>
        /// Turns the two characters backslash and n, as typed in an inspector string, into a real
        /// newline. Null or empty text yields an empty string.
        /// </summary>
        private static string FormatMultilineText(string text)
        {
            return string.IsNullOrEmpty(text) ? string.Empty : text.Replace("\\n", "\n");
        }
    }
}
