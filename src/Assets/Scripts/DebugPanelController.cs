/*
 * A debug panel, toggled with F5 in play mode, that lets a tester change the level, the stock, the
 * click cooldown and the sprite index and world width of the next pull. Each button handler
 * refreshes the controller references, forwards a signed step or a toggle to the matching
 * controller, and then redraws every label through UpdateDisplay. The chosen sprite index and
 * width stay in this component and are normalized on every redraw. Only ReserveNextPull sends them
 * to the pull controller. BuildMissingUi can lay out the whole panel from code, reusing any
 * children it finds by name.
 */
using Live2D.Cubism.Core;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ZENTAREN
{
    /// <summary>
    /// ExecuteAlways makes Awake, OnEnable and OnDisable run in edit mode too, so reference lookup
    /// and listener registration happen there as well. Update exits early outside play mode.
    /// </summary>
    [ExecuteAlways]
    public sealed class DebugPanelController : MonoBehaviour
    {
        /// <summary>
        /// When this is left unset, ResolveReferences falls back to this component's own
        /// GameObject. Awake then skips hiding it, because deactivating it would also stop the
        /// Update that listens for F5.
        /// </summary>
        [SerializeField] private GameObject debugPanel;
        /// <summary>
        /// Any controller left unassigned is searched for at runtime, including on inactive
        /// objects. Every handler copes with a reference that is still null.
        /// </summary>
        [SerializeField] private PullLevelController levelController;
        [SerializeField] private GameModeController gameModeController;
        [SerializeField] private DragPullGameController pullController;
        [SerializeField] private ClickBoostArea clickBoostArea;
        [SerializeField] private Button levelDownButton;
        [SerializeField] private Button levelUpButton;
        [SerializeField] private Button stockDownButton;
        [SerializeField] private Button stockUpButton;
        [SerializeField] private Button pullSpritePrevButton;
        [SerializeField] private Button pullSpriteNextButton;
        [SerializeField] private Button pullSizeDownButton;
        [SerializeField] private Button pullSizeUpButton;
        [SerializeField] private Button reserveNextPullButton;
        [SerializeField] private Button clickCooldownDisableButton;
        [SerializeField] private TMP_Text levelValueText;
        [SerializeField] private TMP_Text stockValueText;
        [SerializeField] private TMP_Text pullSpriteValueText;
        [SerializeField] private TMP_Text pullSizeValueText;
        [SerializeField] private TMP_Text nextPullStatusText;
        [SerializeField] private TMP_Text clickCooldownDisableButtonText;
        /// <summary>
        /// Level and stock steps are sent as signed deltas: +step to increase and -step to
        /// decrease. Min only constrains the inspector value.
        /// </summary>
        [SerializeField, Min(1)] private int levelStep = 1;
        [SerializeField, Min(1)] private int stockStep = 1;
        /// <summary>
        /// Width step in world units. A stepped width is floored at 0.1 and is then clamped to the
        /// selected sprite's range on the next redraw.
        /// </summary>
        [SerializeField, Min(0.01f)] private float pullSizeStep = 0.1f;
        [SerializeField] private bool hideOnStart = true;
        [SerializeField] private bool createMissingUiInEditor = true;

        /// <summary>
        /// Awake and OnEnable both subscribe on an enabled object. Without this guard each listener
        /// would be added twice, and one click would apply its step twice.
        /// </summary>
        private bool _subscribed;
        /// <summary>
        /// Set before the RectTransform check, so BuildMissingUi runs at most once per instance
        /// even when it exits early.
        /// </summary>
        private bool _uiBuilt;
        /// <summary>
        /// Sprite index chosen for the next pull. It is clamped into 0..count-1 whenever the
        /// controller reports at least one sprite.
        /// </summary>
        private int _selectedPullSpriteIndex;
        /// <summary>
        /// -1 means no width has been chosen yet. InitializePullDebugValues replaces any value at
        /// or below zero with a seed from the controller.
        /// </summary>
        private float _selectedPullImageWorldWidth = -1f;
        /// <summary>
        /// Cleared by any change to the sprite or size, so the label never shows a reservation for
        /// values that have not been sent.
        /// </summary>
        private string _nextPullStatus;

        private void Awake()
        {
            ResolveReferences();
            SubscribeButtons();
            UpdateDisplay();
            // Hiding happens only in play mode, so opening the scene in the editor does not change
            // the panel's saved active state.
            if (hideOnStart && Application.isPlaying && debugPanel != null && debugPanel != gameObject)
            {
                debugPanel.SetActive(false);
            }
        }

        private void OnEnable()
        {
            // Repeats Awake's steps for later re-enables. SubscribeButtons is a no-op if Awake
            // already subscribed.
            ResolveReferences();
            SubscribeButtons();
            UpdateDisplay();
        }

        private void OnDisable()
        {
            // Resetting the subscription flag here lets the next OnEnable re-add listeners exactly
            // once.
            UnsubscribeButtons();
        }

        private void Update()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            // Keyboard.current is null when no keyboard device is present, so the check avoids a
            // null access.
            if (Keyboard.current != null && Keyboard.current.f5Key.wasPressedThisFrame)
            {
                TogglePanel();
            }

            // Redrawing every frame while the panel is visible keeps the level and stock labels
            // current when other code changes them.
            if (debugPanel != null && debugPanel.activeSelf)
            {
                UpdateDisplay();
            }
        }

        public void TogglePanel()
        {
            // Resolving first guarantees the fallback to this GameObject before toggling, even
            // when nothing was assigned.
            ResolveReferences();
            if (debugPanel == null)
            {
                return;
            }

            debugPanel.SetActive(!debugPanel.activeSelf);
            UpdateDisplay();
        }

        public void IncreaseLevel()
        {
            ResolveReferences();
            // The signed step is forwarded unchanged. This method applies no bounds of its own.
            levelController?.AddLevelForDebug(levelStep);
            UpdateDisplay();
        }

        public void DecreaseLevel()
        {
            ResolveReferences();
            levelController?.AddLevelForDebug(-levelStep);
            UpdateDisplay();
        }

        public void IncreaseStock()
        {
            ResolveReferences();
            // Stock changes follow the same pattern. The label later shows the controller's stock
            // over its maximum.
            gameModeController?.AddBModeStockForDebug(stockStep);
            UpdateDisplay();
        }

        public void DecreaseStock()
        {
            ResolveReferences();
            gameModeController?.AddBModeStockForDebug(-stockStep);
            UpdateDisplay();
        }

        public void ToggleClickCooldownDisabled()
        {
            ResolveReferences();
            clickBoostArea?.ToggleCooldownDisabledForDebug();
            UpdateDisplay();
        }

        /// <summary>
        /// Fills only null fields, so inspector assignments take precedence. When several objects
        /// of a type exist, FindAnyObjectByType returns any one of them. Every public entry point
        /// and UpdateDisplay call this, so a controller that appears later is still picked up.
        /// </summary>
        private void ResolveReferences()
        {
            if (debugPanel == null)
            {
                debugPanel = gameObject;
            }

            if (levelController == null)
            {
                levelController = FindAnyObjectByType<PullLevelController>(FindObjectsInactive.Include);
            }

            if (gameModeController == null)
            {
                gameModeController = FindAnyObjectByType<GameModeController>(FindObjectsInactive.Include);
            }

            if (pullController == null)
            {
                pullController = FindAnyObjectByType<DragPullGameController>(FindObjectsInactive.Include);
            }

            if (clickBoostArea == null)
            {
                clickBoostArea = FindAnyObjectByType<ClickBoostArea>(FindObjectsInactive.Include);
            }
        }

        /// <summary>
        /// Null buttons are skipped, but the flag is set regardless. A button assigned after this
        /// point gets no listener until the next disable and enable cycle.
        /// </summary>
        private void SubscribeButtons()
        {
            if (_subscribed)
            {
                return;
            }

            if (levelDownButton != null)
            {
                levelDownButton.onClick.AddListener(DecreaseLevel);
            }

            if (levelUpButton != null)
            {
                levelUpButton.onClick.AddListener(IncreaseLevel);
            }

            if (stockDownButton != null)
            {
                stockDownButton.onClick.AddListener(DecreaseStock);
            }

            if (stockUpButton != null)
            {
                stockUpButton.onClick.AddListener(IncreaseStock);
            }

            if (pullSpritePrevButton != null)
            {
                pullSpritePrevButton.onClick.AddListener(SelectPreviousPullSprite);
            }

            if (pullSpriteNextButton != null)
            {
                pullSpriteNextButton.onClick.AddListener(SelectNextPullSprite);
            }

            if (pullSizeDownButton != null)
            {
                pullSizeDownButton.onClick.AddListener(DecreasePullSize);
            }

            if (pullSizeUpButton != null)
            {
                pullSizeUpButton.onClick.AddListener(IncreasePullSize);
            }

            if (reserveNextPullButton != null)
            {
                reserveNextPullButton.onClick.AddListener(ReserveNextPull);
            }

            _subscribed = true;
        }

        /// <summary>
        /// Removes exactly the listeners SubscribeButtons adds, so other listeners on the same
        /// buttons are left alone.
        /// </summary>
        private void UnsubscribeButtons()
        {
            if (!_subscribed)
            {
                return;
            }

            if (levelDownButton != null)
            {
                levelDownButton.onClick.RemoveListener(DecreaseLevel);
            }

            if (levelUpButton != null)
            {
                levelUpButton.onClick.RemoveListener(IncreaseLevel);
            }

            if (stockDownButton != null)
            {
                stockDownButton.onClick.RemoveListener(DecreaseStock);
            }

            if (stockUpButton != null)
            {
                stockUpButton.onClick.RemoveListener(IncreaseStock);
            }

            if (pullSpritePrevButton != null)
            {
                pullSpritePrevButton.onClick.RemoveListener(SelectPreviousPullSprite);
            }

            if (pullSpriteNextButton != null)
            {
                pullSpriteNextButton.onClick.RemoveListener(SelectNextPullSprite);
            }

            if (pullSizeDownButton != null)
            {
                pullSizeDownButton.onClick.RemoveListener(DecreasePullSize);
            }

            if (pullSizeUpButton != null)
            {
                pullSizeUpButton.onClick.RemoveListener(IncreasePullSize);
            }

            if (reserveNextPullButton != null)
            {
                reserveNextPullButton.onClick.RemoveListener(ReserveNextPull);
            }

            _subscribed = false;
        }

        public void SelectPreviousPullSprite()
        {
            ResolveReferences();
            // With no controller or no sprites there is nothing to select, and the index is left
            // unchanged.
            var count = pullController != null ? pullController.GetPullSpriteCountForDebug() : 0;
            if (count <= 0)
            {
                return;
            }

            // Adding count before the modulo keeps the result non-negative, because C# % keeps the
            // dividend's sign. Example: count 3, index 0 gives (0-1+3)%3 = 2, wrapping to the last
            // sprite.
            _selectedPullSpriteIndex = (_selectedPullSpriteIndex - 1 + count) % count;
            // The new sprite can have a different width range, so the chosen width is pulled into
            // it right away.
            ClampSelectedPullSizeToSelectedSprite();
            _nextPullStatus = string.Empty;
            UpdateDisplay();
        }

        public void SelectNextPullSprite()
        {
            ResolveReferences();
            var count = pullController != null ? pullController.GetPullSpriteCountForDebug() : 0;
            if (count <= 0)
            {
                return;
            }

            // Wraps forward. Example: count 3, index 2 gives 3%3 = 0.
            _selectedPullSpriteIndex = (_selectedPullSpriteIndex + 1) % count;
            ClampSelectedPullSizeToSelectedSprite();
            _nextPullStatus = string.Empty;
            UpdateDisplay();
        }

        public void DecreasePullSize()
        {
            ResolveReferences();
            // Seeding first means the step applies to a real width and not to the -1 placeholder.
            InitializePullDebugValues();
            // Example: width 0.15 with step 0.1 gives max(0.1, 0.05) = 0.1. The clamp to the
            // sprite's minimum comes from UpdateDisplay.
            _selectedPullImageWorldWidth = Mathf.Max(0.1f, _selectedPullImageWorldWidth - pullSizeStep);
            _nextPullStatus = string.Empty;
            UpdateDisplay();
        }

        public void IncreasePullSize()
        {
            ResolveReferences();
            InitializePullDebugValues();
            // Example: width 1.95, step 0.1 and a sprite maximum of 2.0 give 2.05 here, and the
            // redraw clamps it back to 2.0.
            _selectedPullImageWorldWidth = Mathf.Max(0.1f, _selectedPullImageWorldWidth + pullSizeStep);
            _nextPullStatus = string.Empty;
            UpdateDisplay();
        }

        public void ReserveNextPull()
        {
            ResolveReferences();
            // Reserving needs at least one sprite, because the index has to refer to one.
            if (pullController == null || pullController.GetPullSpriteCountForDebug() <= 0)
            {
                return;
            }

            InitializePullDebugValues();
            // Sends the values already normalized by InitializePullDebugValues. The status text is
            // set only after the call has been made.
            pullController.SetNextPullForDebug(_selectedPullSpriteIndex, _selectedPullImageWorldWidth);
            _nextPullStatus = "次回予約済み";
            UpdateDisplay();
        }

        private void UpdateDisplay()
        {
            ResolveReferences();
            // Each redraw also re-clamps the index and width, so the displayed values are always
            // the ones a reservation would send.
            InitializePullDebugValues();

            // Each label is null-checked separately, so a panel with only some of its fields wired
            // still updates the rest.
            if (levelValueText != null)
            {
                var current = levelController != null ? levelController.CurrentLevel : 0;
                levelValueText.text = $"Lv.{current}";
            }

            if (stockValueText != null)
            {
                var stock = gameModeController != null ? gameModeController.BModeStock : 0;
                var max = gameModeController != null ? gameModeController.MaxBModeStock : 0;
                stockValueText.text = $"ストック {stock}/{max}";
            }

            if (pullSpriteValueText != null)
            {
                var count = pullController != null ? pullController.GetPullSpriteCountForDebug() : 0;
                // The index is shown 1-based with the sprite's name. Example: index 0 of 4 reads
                // as "1/4" followed by the name.
                pullSpriteValueText.text = count > 0
                    ? $"{_selectedPullSpriteIndex + 1}/{count} {pullController.GetPullSpriteNameForDebug(_selectedPullSpriteIndex)}"
                    : "-";
            }

            if (pullSizeValueText != null)
            {
                // A width at or below zero means no controller has seeded it yet, so a dash is
                // shown instead of -1.
                pullSizeValueText.text = _selectedPullImageWorldWidth > 0f
                    ? $"{_selectedPullImageWorldWidth:0.00}"
                    : "-";
            }

            if (nextPullStatusText != null)
            {
                nextPullStatusText.text = _nextPullStatus;
            }

            if (clickCooldownDisableButtonText != null)
            {
                clickCooldownDisableButtonText.text = clickBoostArea != null && clickBoostArea.CooldownDisabledForDebug
                    ? "クリックCT無効:ON"
                    : "クリックCT無効:OFF";
            }
        }

        private void InitializePullDebugValues()
        {
            // Without a controller the width stays at -1 and the index is not clamped.
            if (pullController == null)
            {
                return;
            }

            var count = pullController.GetPullSpriteCountForDebug();
            if (count > 0)
            {
                // Clamping only when count > 0 avoids an inverted 0..-1 range when the sprite list
                // is empty.
                _selectedPullSpriteIndex = Mathf.Clamp(_selectedPullSpriteIndex, 0, count - 1);
            }

            // Seeding happens once. After that the width stays positive because of the 0.1 floor
            // in the step handlers.
            if (_selectedPullImageWorldWidth <= 0f)
            {
                // The controller's current width is preferred, and the selected sprite's minimum
                // is used only when the current width is not positive.
                _selectedPullImageWorldWidth = pullController.CurrentImageWorldWidth > 0f
                    ? pullController.CurrentImageWorldWidth
                    : pullController.GetMinRandomImageWorldWidthForDebug(_selectedPullSpriteIndex);
            }

            ClampSelectedPullSizeToSelectedSprite();
        }

        private void ClampSelectedPullSizeToSelectedSprite()
        {
            // Skipped while the width is unset, so the -1 placeholder is not lifted into the range
            // and mistaken for a choice.
            if (pullController == null || _selectedPullImageWorldWidth <= 0f)
            {
                return;
            }

            var min = pullController.GetMinRandomImageWorldWidthForDebug(_selectedPullSpriteIndex);
            var max = pullController.GetMaxRandomImageWorldWidthForDebug(_selectedPullSpriteIndex);
            // Example: min 0.5, max 1.5 and width 2.0 give 1.5.
            _selectedPullImageWorldWidth = Mathf.Clamp(_selectedPullImageWorldWidth, min, max);
        }

        /// <summary>
        /// Lays out the controls relative to the centre of an inner content rect and stores each
        /// control it finds or creates in the matching field. The panel must be a RectTransform,
        /// and fields that are already assigned are kept rather than recreated.
        /// </summary>
        private void BuildMissingUi()
        {
            if (_uiBuilt || debugPanel == null)
            {
                return;
            }

            _uiBuilt = true;

            var panel = debugPanel.transform as RectTransform;
            if (panel == null)
            {
                return;
            }

            // A panel background is added only if none exists, so an Image already styled in the
            // scene keeps its look.
            panel.sizeDelta = new Vector2(720f, 620f);
            if (debugPanel.GetComponent<Image>() == null)
            {
                debugPanel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.82f);
            }

            // Content is found by name before being created, so a second build reuses the same
            // child instead of duplicating it.
            var content = FindOrCreateRect(panel, "デバッグ操作");
            content.anchorMin = new Vector2(0.5f, 0.5f);
            content.anchorMax = new Vector2(0.5f, 0.5f);
            content.pivot = new Vector2(0.5f, 0.5f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(660f, 540f);

            // The cooldown toggle sits below the other rows, at y = -255 on the content rect.
            BuildClickCooldownDisableDebugUi(content);

            var title = FindOrCreateText(content, "デバッグタイトル", "Debug", 48f);
            SetRect(title.rectTransform, 0f, 220f, 620f, 64f);

            var levelLabel = FindOrCreateText(content, "レベル項目", "レベル", 34f);
            SetRect(levelLabel.rectTransform, -225f, 140f, 170f, 58f);

            // A button already assigned in the field wins over a lookup by name, and its layout is
            // still reset by SetRect.
            levelDownButton = FindOrCreateButton(content, "レベル-ボタン", "-", levelDownButton);
            SetRect(levelDownButton.transform as RectTransform, -85f, 140f, 72f, 58f);

            levelValueText = FindOrCreateText(content, "レベル値", "Lv.1", 34f, levelValueText);
            SetRect(levelValueText.rectTransform, 45f, 140f, 160f, 58f);

            levelUpButton = FindOrCreateButton(content, "レベル+ボタン", "+", levelUpButton);
            SetRect(levelUpButton.transform as RectTransform, 185f, 140f, 72f, 58f);

            var stockLabel = FindOrCreateText(content, "ストック項目", "ストック", 34f);
            SetRect(stockLabel.rectTransform, -225f, 60f, 170f, 58f);

            stockDownButton = FindOrCreateButton(content, "ストック-ボタン", "-", stockDownButton);
            SetRect(stockDownButton.transform as RectTransform, -85f, 60f, 72f, 58f);

            stockValueText = FindOrCreateText(content, "ストック値", "ストック 0/10", 34f, stockValueText);
            SetRect(stockValueText.rectTransform, 65f, 60f, 210f, 58f);

            stockUpButton = FindOrCreateButton(content, "ストック+ボタン", "+", stockUpButton);
            SetRect(stockUpButton.transform as RectTransform, 225f, 60f, 72f, 58f);

            var spriteLabel = FindOrCreateText(content, "次引き抜き画像項目", "次の画像", 30f);
            SetRect(spriteLabel.rectTransform, -240f, -25f, 180f, 54f);

            pullSpritePrevButton = FindOrCreateButton(content, "次引き抜き画像前ボタン", "<", pullSpritePrevButton);
            SetRect(pullSpritePrevButton.transform as RectTransform, -105f, -25f, 64f, 54f);

            pullSpriteValueText = FindOrCreateText(content, "次引き抜き画像値", "-", 26f, pullSpriteValueText);
            SetRect(pullSpriteValueText.rectTransform, 85f, -25f, 280f, 54f);

            pullSpriteNextButton = FindOrCreateButton(content, "次引き抜き画像次ボタン", ">", pullSpriteNextButton);
            SetRect(pullSpriteNextButton.transform as RectTransform, 270f, -25f, 64f, 54f);

            var sizeLabel = FindOrCreateText(content, "次引き抜きサイズ項目", "次のサイズ", 30f);
            SetRect(sizeLabel.rectTransform, -240f, -100f, 180f, 54f);

            pullSizeDownButton = FindOrCreateButton(content, "次引き抜きサイズ減ボタン", "-", pullSizeDownButton);
            SetRect(pullSizeDownButton.transform as RectTransform, -105f, -100f, 64f, 54f);

            pullSizeValueText = FindOrCreateText(content, "次引き抜きサイズ値", "-", 30f, pullSizeValueText);
            SetRect(pullSizeValueText.rectTransform, 65f, -100f, 220f, 54f);

            pullSizeUpButton = FindOrCreateButton(content, "次引き抜きサイズ増ボタン", "+", pullSizeUpButton);
            SetRect(pullSizeUpButton.transform as RectTransform, 225f, -100f, 64f, 54f);

            reserveNextPullButton = FindOrCreateButton(content, "次引き抜き予約ボタン", "予約", reserveNextPullButton);
            SetRect(reserveNextPullButton.transform as RectTransform, -90f, -180f, 160f, 58f);

            nextPullStatusText = FindOrCreateText(content, "次引き抜き予約状態", string.Empty, 28f, nextPullStatusText);
            SetRect(nextPullStatusText.rectTransform, 120f, -180f, 260f, 58f);
        }

        private void BuildClickCooldownDisableDebugUi(RectTransform root)
        {
            clickCooldownDisableButton = FindOrCreateButton(root, "クリックCT無効ボタン", "クリックCT無効:OFF", clickCooldownDisableButton);
            SetRect(clickCooldownDisableButton.transform as RectTransform, 0f, -255f, 300f, 58f);
            // Passing true includes inactive children. This finds the label child that
            // FindOrCreateButton adds as "Text".
            clickCooldownDisableButtonText = clickCooldownDisableButton.GetComponentInChildren<TMP_Text>(true);
            if (clickCooldownDisableButtonText != null)
            {
                // The smaller font lets the longer toggle caption fit its button better than the
                // default size of 42.
                clickCooldownDisableButtonText.fontSize = 26f;
            }
        }

        /// <summary>
        /// True only when the panel and all sixteen button and label fields are assigned.
        /// </summary>
        private bool HasCompleteEditorUi()
        {
            return debugPanel != null &&
                   levelDownButton != null &&
                   levelUpButton != null &&
                   stockDownButton != null &&
                   stockUpButton != null &&
                   pullSpritePrevButton != null &&
                   pullSpriteNextButton != null &&
                   pullSizeDownButton != null &&
                   pullSizeUpButton != null &&
                   reserveNextPullButton != null &&
                   clickCooldownDisableButton != null &&
                   levelValueText != null &&
                   stockValueText != null &&
                   pullSpriteValueText != null &&
                   pullSizeValueText != null &&
                   nextPullStatusText != null &&
                   clickCooldownDisableButtonText != null;
        }

        private static RectTransform FindOrCreateRect(RectTransform parent, string objectName)
        {
            // Transform.Find matches a direct child by name. None of the names passed here contain
            // the '/' path separator.
            var existing = parent.Find(objectName) as RectTransform;
            if (existing != null)
            {
                return existing;
            }

            var go = new GameObject(objectName, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            // Passing false keeps local values instead of preserving the world position, so
            // SetRect's layout applies as given.
            rect.SetParent(parent, false);
            return rect;
        }

        private static TMP_Text FindOrCreateText(RectTransform parent, string objectName, string text, float fontSize, TMP_Text existing = null)
        {
            // An assigned label is returned untouched, with its text and style as set in the
            // inspector.
            if (existing != null)
            {
                return existing;
            }

            var found = parent.Find(objectName);
            var label = found != null ? found.GetComponent<TMP_Text>() : null;
            if (label == null)
            {
                var go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(parent, false);
                label = go.GetComponent<TMP_Text>();
            }

            // A label that is found or created always has its text and style overwritten, so
            // rebuilding resets any edits to those children.
            label.text = text;
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            // Labels are not raycast targets, so a label over a button does not swallow the click.
            label.raycastTarget = false;
            return label;
        }

        private static Button FindOrCreateButton(RectTransform parent, string objectName, string label, Button existing)
        {
            if (existing != null)
            {
                return existing;
            }

            var found = parent.Find(objectName);
            var button = found != null ? found.GetComponent<Button>() : null;
            if (button == null)
            {
                var go = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(parent, false);
                // A faint translucent fill gives a newly created button a visible area. Found
                // buttons keep their own image.
                go.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.16f);
                button = go.GetComponent<Button>();
            }

            // The caption child is found or created under the button and given its label. For an
            // already assigned button this step is skipped, because it returns earlier.
            var text = FindOrCreateText(button.transform as RectTransform, "Text", label, 42f);
            SetRect(text.rectTransform, 0f, 0f, 72f, 58f);
            return button;
        }

        private static void SetRect(RectTransform rect, float x, float y, float width, float height)
        {
            // Centre anchors and pivot make x and y offsets from the parent's centre, and width
            // and height equal sizeDelta directly.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(x, y);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
