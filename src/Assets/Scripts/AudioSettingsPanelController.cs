/*
 * Builds and drives a settings panel with sound-effect and voice volume sliders, three window-size
 * preset buttons, and close and quit buttons. Awake finds the audio controller, can generate any
 * missing widgets, loads saved volumes into that controller and copies them onto the sliders
 * without firing their callbacks. OnEnable then attaches the click and value handlers. Slider
 * changes are clamped, pushed to the controller and saved at once under the two PlayerPrefs keys.
 * Preset buttons hand a width and height to WindowAspectRatioKeeper, and each refresh enlarges and
 * tints whichever button it reports as selected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZENTAREN
{
    /// <summary>
    /// With ExecuteAlways, Awake and OnEnable also run in the editor, so every path here must cope
    /// with unassigned references.
    /// </summary>
    [ExecuteAlways]
    public sealed class AudioSettingsPanelController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs keys. Values are always stored after Clamp01, so a loaded value is in 0..1
        /// unless something else wrote the key.
        /// </summary>
        private const string SeVolumeKey = "ZENTAREN.SeVolume";
        private const string VoiceVolumeKey = "ZENTAREN.VoiceVolume";

        [SerializeField] private GameObject settingsPanel;
        [SerializeField] private Button settingsButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private Button quitButton;
        [SerializeField] private GameAudioController audioController;
        [SerializeField] private Slider seVolumeSlider;
        [SerializeField] private Slider voiceVolumeSlider;
        [SerializeField] private Button aspectNineSixteenButton;
        [SerializeField] private Button aspectThreeFourButton;
        [SerializeField] private Button aspectOneOneButton;
        [SerializeField] private TMP_Text seVolumeLabel;
        [SerializeField] private TMP_Text voiceVolumeLabel;
        [SerializeField] private TMP_Text aspectRatioLabel;
        [SerializeField] private TMP_Text titleText;
        /// <summary>
        /// Off by default, so a built player only uses widgets assigned in the inspector unless
        /// this is ticked.
        /// </summary>
        [SerializeField] private bool createMissingUiInPlayMode;
        /// <summary>
        /// Scale for the selected preset button. With 1.2 and a 200x50 base, the selected button
        /// becomes 240x60.
        /// </summary>
        [SerializeField, Min(1f)] private float selectedWindowSizeButtonScale = 1.2f;
        /// <summary>
        /// Base sizes are read once by CaptureWindowSizeButtonBaseSizes, so later edits are not
        /// picked up by this instance.
        /// </summary>
        [SerializeField] private Vector2 smallWindowSizeButtonBaseSize = new Vector2(200f, 50f);
        [SerializeField] private Vector2 mediumWindowSizeButtonBaseSize = new Vector2(200f, 50f);
        [SerializeField] private Vector2 largeWindowSizeButtonBaseSize = new Vector2(200f, 50f);

        [SerializeField] private bool hideOnStart = true;
        [SerializeField] private string titleLabel = "設定";
        [SerializeField] private string seLabel = "SE音量";
        [SerializeField] private string voiceLabel = "ボイス音量";
        [SerializeField] private bool createMissingUiInEditor = true;

        private bool _uiBuilt;
        private Vector2 _aspectNineSixteenBaseSize;
        private Vector2 _aspectThreeFourBaseSize;
        private Vector2 _aspectOneOneBaseSize;
        /// <summary>
        /// Guards the one-time copy of the serialized base sizes into the three private fields
        /// above.
        /// </summary>
        private bool _windowSizeButtonBaseSizesCaptured;

        /// <summary>
        /// The steps run in order. References come first so LoadVolumes has a controller. Widgets
        /// are built before sliders are configured. The 0..1 range is set before values are
        /// assigned, because a Slider clamps its value to its range.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            if (createMissingUiInPlayMode)
            {
                // Runs before OnEnable, so generated buttons and sliders already exist when
                // listeners are attached.
                BuildMissingUi();
            }

            ConfigureSliders();
            LoadVolumes();
            ApplySliderValues();
            RefreshWindowSizeButtonLabels();
            RefreshWindowSizeButtons();

            // Checking Application.isPlaying keeps the panel visible while the scene is edited in
            // the editor.
            if (hideOnStart && Application.isPlaying && settingsPanel != null)
            {
                settingsPanel.SetActive(false);
            }
        }

        /// <summary>
        /// Each handler is removed before it is added, so a callback that is already registered
        /// ends up attached exactly once.
        /// </summary>
        private void OnEnable()
        {
            if (settingsButton != null)
            {
                settingsButton.onClick.RemoveListener(TogglePanel);
                settingsButton.onClick.AddListener(TogglePanel);
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(HidePanel);
                closeButton.onClick.AddListener(HidePanel);
            }

            if (quitButton != null)
            {
                quitButton.onClick.RemoveListener(QuitGame);
                quitButton.onClick.AddListener(QuitGame);
            }

            if (seVolumeSlider != null)
            {
                seVolumeSlider.onValueChanged.RemoveListener(SetSeVolume);
                seVolumeSlider.onValueChanged.AddListener(SetSeVolume);
            }

            if (voiceVolumeSlider != null)
            {
                voiceVolumeSlider.onValueChanged.RemoveListener(SetVoiceVolume);
                voiceVolumeSlider.onValueChanged.AddListener(SetVoiceVolume);
            }

            if (aspectNineSixteenButton != null)
            {
                aspectNineSixteenButton.onClick.RemoveListener(SetAspectNineSixteen);
                aspectNineSixteenButton.onClick.AddListener(SetAspectNineSixteen);
            }

            if (aspectThreeFourButton != null)
            {
                aspectThreeFourButton.onClick.RemoveListener(SetAspectThreeFour);
                aspectThreeFourButton.onClick.AddListener(SetAspectThreeFour);
            }

            if (aspectOneOneButton != null)
            {
                aspectOneOneButton.onClick.RemoveListener(SetAspectOneOne);
                aspectOneOneButton.onClick.AddListener(SetAspectOneOne);
            }

            RefreshWindowSizeButtonLabels();
            RefreshWindowSizeButtons();
        }

        /// <summary>
        /// Mirrors OnEnable so a disabled component no longer reacts to its buttons or sliders.
        /// </summary>
        private void OnDisable()
        {
            if (settingsButton != null)
            {
                settingsButton.onClick.RemoveListener(TogglePanel);
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(HidePanel);
            }

            if (quitButton != null)
            {
                quitButton.onClick.RemoveListener(QuitGame);
            }

            if (seVolumeSlider != null)
            {
                seVolumeSlider.onValueChanged.RemoveListener(SetSeVolume);
            }

            if (voiceVolumeSlider != null)
            {
                voiceVolumeSlider.onValueChanged.RemoveListener(SetVoiceVolume);
            }

            if (aspectNineSixteenButton != null)
            {
                aspectNineSixteenButton.onClick.RemoveListener(SetAspectNineSixteen);
            }

            if (aspectThreeFourButton != null)
            {
                aspectThreeFourButton.onClick.RemoveListener(SetAspectThreeFour);
            }

            if (aspectOneOneButton != null)
            {
                aspectOneOneButton.onClick.RemoveListener(SetAspectOneOne);
            }
        }

        /// <summary>
        /// Refreshes the preset buttons after toggling, so the highlight matches what
        /// WindowAspectRatioKeeper reports when the panel opens.
        /// </summary>
        public void TogglePanel()
        {
            if (settingsPanel == null)
            {
                return;
            }

            settingsPanel.SetActive(!settingsPanel.activeSelf);
            RefreshWindowSizeButtons();
        }

        public void HidePanel()
        {
            if (settingsPanel != null)
            {
                settingsPanel.SetActive(false);
            }
        }

        public void QuitGame()
        {
            Application.Quit();
        }

        /// <summary>
        /// Lookup is retried here because the controller may not have existed during Awake. It only
        /// searches while the field is null. Example: a slider value of 1.3 becomes 1, and that 1
        /// is both applied and saved.
        /// </summary>
        public void SetSeVolume(float value)
        {
            ResolveReferences();
            float volume = Mathf.Clamp01(value);
            if (audioController != null)
            {
                audioController.SeVolume = volume;
            }

            // Saves on every value change, so the stored volume persists even if the game exits
            // without a normal shutdown.
            PlayerPrefs.SetFloat(SeVolumeKey, volume);
            PlayerPrefs.Save();
        }

        public void SetVoiceVolume(float value)
        {
            ResolveReferences();
            float volume = Mathf.Clamp01(value);
            if (audioController != null)
            {
                audioController.VoiceVolume = volume;
            }

            PlayerPrefs.SetFloat(VoiceVolumeKey, volume);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// The preset buttons differ only in the width and height passed. RefreshWindowSizeButtons
        /// must be called with the same pair for the highlight to follow.
        /// </summary>
        public void SetAspectNineSixteen()
        {
            WindowAspectRatioKeeper.ApplyPreset(360, 640);
            RefreshWindowSizeButtons();
        }

        public void SetAspectThreeFour()
        {
            WindowAspectRatioKeeper.ApplyPreset(468, 832);
            RefreshWindowSizeButtons();
        }

        public void SetAspectOneOne()
        {
            WindowAspectRatioKeeper.ApplyPreset(576, 1024);
            RefreshWindowSizeButtons();
        }

        /// <summary>
        /// settingsButton falls back to a Button on this same GameObject. The audio controller
        /// falls back from GameAudioController.Instance to a scene search that includes inactive
        /// objects.
        /// </summary>
        private void ResolveReferences()
        {
            if (settingsButton == null)
            {
                settingsButton = GetComponent<Button>();
            }

            if (audioController == null)
            {
                audioController = GameAudioController.Instance != null
                    ? GameAudioController.Instance
                    : FindAnyObjectByType<GameAudioController>(FindObjectsInactive.Include);
            }
        }

        /// <summary>
        /// The controller's current volume is the default for GetFloat, so on a first run with no
        /// saved key its own values are kept.
        /// </summary>
        private void LoadVolumes()
        {
            if (audioController == null)
            {
                return;
            }

            audioController.SeVolume = PlayerPrefs.GetFloat(SeVolumeKey, audioController.SeVolume);
            audioController.VoiceVolume = PlayerPrefs.GetFloat(VoiceVolumeKey, audioController.VoiceVolume);
        }

        /// <summary>
        /// SetValueWithoutNotify keeps SetSeVolume and SetVoiceVolume from firing, which would
        /// write the just-loaded values straight back to PlayerPrefs.
        /// </summary>
        private void ApplySliderValues()
        {
            if (audioController == null)
            {
                return;
            }

            if (seVolumeSlider != null)
            {
                seVolumeSlider.SetValueWithoutNotify(audioController.SeVolume);
            }

            if (voiceVolumeSlider != null)
            {
                voiceVolumeSlider.SetValueWithoutNotify(audioController.VoiceVolume);
            }
        }

        private void ConfigureSliders()
        {
            ConfigureSlider(seVolumeSlider);
            ConfigureSlider(voiceVolumeSlider);
        }

        /// <summary>
        /// Forces a continuous 0..1 range to match the Clamp01 in the volume setters. A null slider
        /// is skipped.
        /// </summary>
        private static void ConfigureSlider(Slider slider)
        {
            if (slider == null)
            {
                return;
            }

            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;
        }

        /// <summary>
        /// Creates only the widgets whose references are null, inside the existing panel. Rows are
        /// laid out top to bottom at y 175 (title), 75 (sound effects), -30 (voice), -135 (screen
        /// size) and -245 (close).
        /// </summary>
        private void BuildMissingUi()
        {
            if (_uiBuilt || settingsPanel == null)
            {
                return;
            }

            // Set before the RectTransform check, so a panel without one is not retried on later
            // calls.
            _uiBuilt = true;

            RectTransform panelRect = settingsPanel.transform as RectTransform;
            if (panelRect == null)
            {
                return;
            }

            // The panel is resized to 760x650 even when none of its widgets needed creating.
            panelRect.sizeDelta = new Vector2(760f, 650f);

            if (settingsPanel.GetComponent<Image>() == null)
            {
                Image panelBackground = settingsPanel.AddComponent<Image>();
                panelBackground.color = new Color(0f, 0f, 0f, 0.86f);
            }

            if (titleText == null)
            {
                titleText = CreateText(panelRect, "設定タイトル", titleLabel, new Vector2(0f, 175f), 52f, TextAlignmentOptions.Center);
            }

            if (seVolumeLabel == null)
            {
                seVolumeLabel = CreateText(panelRect, "SE音量ラベル", seLabel, new Vector2(-230f, 75f), 34f, TextAlignmentOptions.Left);
            }

            if (seVolumeSlider == null)
            {
                // Sliders sit at x 120 and are 340 wide, so they span x -50 to 290, to the right
                // of labels centred at x -230.
                seVolumeSlider = CreateSlider(panelRect, "SE音量スライダー", new Vector2(120f, 75f));
            }

            if (voiceVolumeLabel == null)
            {
                voiceVolumeLabel = CreateText(panelRect, "ボイス音量ラベル", voiceLabel, new Vector2(-230f, -30f), 34f, TextAlignmentOptions.Left);
            }

            if (voiceVolumeSlider == null)
            {
                voiceVolumeSlider = CreateSlider(panelRect, "ボイス音量スライダー", new Vector2(120f, -30f));
            }

            if (aspectRatioLabel == null)
            {
                aspectRatioLabel = CreateText(panelRect, "画面サイズラベル", "画面サイズ", new Vector2(-230f, -135f), 34f, TextAlignmentOptions.Left);
            }

            if (aspectNineSixteenButton == null)
            {
                // Preset buttons are 165 apart at x -35, 130 and 295. At 130 wide, this leaves 35
                // between neighbours.
                aspectNineSixteenButton = CreatePresetButton(panelRect, "画面サイズ小ボタン", "360x640", new Vector2(-35f, -135f));
            }

            if (aspectThreeFourButton == null)
            {
                aspectThreeFourButton = CreatePresetButton(panelRect, "画面サイズ中ボタン", "468x832", new Vector2(130f, -135f));
            }

            if (aspectOneOneButton == null)
            {
                aspectOneOneButton = CreatePresetButton(panelRect, "画面サイズ大ボタン", "576x1024", new Vector2(295f, -135f));
            }

            SetText(aspectRatioLabel, "画面サイズ");
            SetButtonLabel(aspectNineSixteenButton, "360x640");
            SetButtonLabel(aspectThreeFourButton, "468x832");
            SetButtonLabel(aspectOneOneButton, "576x1024");
            RefreshWindowSizeButtons();

            if (closeButton == null)
            {
                closeButton = CreateCloseButton(panelRect);
            }

            // The close button is moved to the bottom row even when it was assigned in the
            // inspector instead of created.
            if (closeButton != null)
            {
                RectTransform closeRect = closeButton.transform as RectTransform;
                if (closeRect != null)
                {
                    closeRect.anchoredPosition = new Vector2(0f, -245f);
                }
            }
        }

        private bool HasCompleteEditorUi()
        {
            return settingsPanel != null &&
                seVolumeSlider != null &&
                voiceVolumeSlider != null &&
                aspectNineSixteenButton != null &&
                aspectThreeFourButton != null &&
                aspectOneOneButton != null;
        }

        /// <summary>
        /// Captures the base sizes on first use, then sizes and styles each preset button by asking
        /// WindowAspectRatioKeeper whether its width and height pair is currently selected.
        /// </summary>
        private void RefreshWindowSizeButtons()
        {
            CaptureWindowSizeButtonBaseSizes();

            ApplyWindowSizeButtonState(
                aspectNineSixteenButton,
                WindowAspectRatioKeeper.IsPresetSelected(360, 640),
                _aspectNineSixteenBaseSize,
                selectedWindowSizeButtonScale);
            ApplyWindowSizeButtonState(
                aspectThreeFourButton,
                WindowAspectRatioKeeper.IsPresetSelected(468, 832),
                _aspectThreeFourBaseSize,
                selectedWindowSizeButtonScale);
            ApplyWindowSizeButtonState(
                aspectOneOneButton,
                WindowAspectRatioKeeper.IsPresetSelected(576, 1024),
                _aspectOneOneBaseSize,
                selectedWindowSizeButtonScale);
        }

        /// <summary>
        /// Rewrites the fixed row label and preset captions each time, so inspector-assigned
        /// buttons show the same text as generated ones.
        /// </summary>
        private void RefreshWindowSizeButtonLabels()
        {
            SetText(aspectRatioLabel, "画面サイズ");
            SetButtonLabel(aspectNineSixteenButton, "360x640");
            SetButtonLabel(aspectThreeFourButton, "468x832");
            SetButtonLabel(aspectOneOneButton, "576x1024");
        }

        private void CaptureWindowSizeButtonBaseSizes()
        {
            if (_windowSizeButtonBaseSizesCaptured)
            {
                return;
            }

            _aspectNineSixteenBaseSize = ClampButtonBaseSize(smallWindowSizeButtonBaseSize);
            _aspectThreeFourBaseSize = ClampButtonBaseSize(mediumWindowSizeButtonBaseSize);
            _aspectOneOneBaseSize = ClampButtonBaseSize(largeWindowSizeButtonBaseSize);
            _windowSizeButtonBaseSizesCaptured = true;
        }

        /// <summary>
        /// Keeps each axis at least 1. For example, a base size of (0, -5) becomes (1, 1).
        /// </summary>
        private static Vector2 ClampButtonBaseSize(Vector2 size)
        {
            return new Vector2(Mathf.Max(1f, size.x), Mathf.Max(1f, size.y));
        }

        /// <summary>
        /// Returns the button's current sizeDelta, or 130x58 (the generated preset button size)
        /// when there is no button or RectTransform.
        /// </summary>
        private static Vector2 GetButtonSize(Button button)
        {
            if (button != null && button.transform is RectTransform rect)
            {
                return rect.sizeDelta;
            }

            return new Vector2(130f, 58f);
        }

        /// <summary>
        /// Selected buttons get the scaled size, a blue tint and 32-point text. Others get the base
        /// size, a 16%-opaque white fill and 30-point text. Mathf.Max repeats the Min(1) limit,
        /// because the attribute only applies in the inspector.
        /// </summary>
        private static void ApplyWindowSizeButtonState(Button button, bool selected, Vector2 baseSize, float selectedScale)
        {
            if (button == null)
            {
                return;
            }

            if (button.transform is RectTransform rect)
            {
                rect.sizeDelta = selected ? baseSize * Mathf.Max(1f, selectedScale) : baseSize;
            }

            if (button.TryGetComponent(out Image image))
            {
                image.color = selected
                    ? new Color(0.2f, 0.72f, 1f, 0.92f)
                    : new Color(1f, 1f, 1f, 0.16f);
            }

            // Passing true includes inactive children, so the label is found and restyled even
            // while it is hidden.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.fontSize = selected ? 32f : 30f;
                label.color = selected ? Color.white : new Color(1f, 1f, 1f, 0.92f);
            }
        }

        /// <summary>
        /// New objects copy the parent's layer, so the camera and canvas that draw the parent also
        /// draw them. Each text box is 300x70, centred on its anchored position.
        /// </summary>
        private static TMP_Text CreateText(RectTransform parent, string name, string text, Vector2 position, float size, TextAlignmentOptions alignment)
        {
            GameObject textObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(TextMeshProUGUI))
            {
                layer = parent.gameObject.layer
            };
            // Passing false keeps the local values, so the anchored position is measured within
            // the parent and not in world space.
            textObject.transform.SetParent(parent, false);

            RectTransform rect = textObject.transform as RectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(300f, 70f);

            TextMeshProUGUI label = textObject.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.alignment = alignment;
            // Turning off raycast targeting keeps the label from taking pointer input away from a
            // button or slider underneath.
            label.raycastTarget = false;

            return label;
        }

        /// <summary>
        /// Builds a slider with a background bar and a fill bar but no handle. The Slider itself
        /// moves the fill's horizontal anchors as its value changes.
        /// </summary>
        private static Slider CreateSlider(RectTransform parent, string name, Vector2 position)
        {
            GameObject sliderObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Slider));
            sliderObject.layer = parent.gameObject.layer;
            sliderObject.transform.SetParent(parent, false);

            RectTransform sliderRect = sliderObject.transform as RectTransform;
            sliderRect.anchorMin = new Vector2(0.5f, 0.5f);
            sliderRect.anchorMax = new Vector2(0.5f, 0.5f);
            sliderRect.anchoredPosition = position;
            sliderRect.sizeDelta = new Vector2(340f, 44f);

            Image track = sliderObject.GetComponent<Image>();
            // The root image is fully transparent but still a raycast target. This makes the whole
            // 340x44 area receive presses and serve as the slider's target graphic.
            track.color = new Color(1f, 1f, 1f, 0f);
            track.raycastTarget = true;

            RectTransform background = CreateSliderImage(sliderRect, "Background", new Color(0.14f, 0.14f, 0.14f, 0.95f));
            // Anchors from 0.25 to 0.75 of the height make both bars the middle half of the
            // 44-pixel slider, which is 22 pixels tall.
            background.anchorMin = new Vector2(0f, 0.25f);
            background.anchorMax = new Vector2(1f, 0.75f);

            RectTransform fill = CreateSliderImage(sliderRect, "Fill", new Color(0.18f, 0.72f, 1f, 1f));
            fill.anchorMin = new Vector2(0f, 0.25f);
            fill.anchorMax = new Vector2(1f, 0.75f);
            // The left pivot keeps the fill growing from the left edge.
            fill.pivot = new Vector2(0f, 0.5f);

            Slider slider = sliderObject.GetComponent<Slider>();
            slider.fillRect = fill;
            slider.targetGraphic = track;
            slider.minValue = 0f;
            slider.maxValue = 1f;
            slider.wholeNumbers = false;

            return slider;
        }

        private static RectTransform CreateSliderImage(RectTransform parent, string name, Color color)
        {
            GameObject imageObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image))
            {
                layer = parent.gameObject.layer
            };
            imageObject.transform.SetParent(parent, false);

            RectTransform rect = imageObject.transform as RectTransform;
            rect.anchoredPosition = Vector2.zero;
            // A zero sizeDelta makes the image exactly fill the area between its anchors, whatever
            // anchors the caller sets.
            rect.sizeDelta = Vector2.zero;

            Image image = imageObject.GetComponent<Image>();
            image.color = color;
            image.raycastTarget = false;

            return rect;
        }

        /// <summary>
        /// Creates a 220x72 button at the bottom row with a centred label. The label is given the
        /// button's size so the text is centred over the whole button.
        /// </summary>
        private static Button CreateCloseButton(RectTransform parent)
        {
            GameObject buttonObject = new GameObject(
                "閉じるボタン",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button))
            {
                layer = parent.gameObject.layer
            };
            buttonObject.transform.SetParent(parent, false);

            RectTransform rect = buttonObject.transform as RectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, -245f);
            rect.sizeDelta = new Vector2(220f, 72f);

            Image image = buttonObject.GetComponent<Image>();
            image.color = new Color(1f, 1f, 1f, 0.16f);

            Button button = buttonObject.GetComponent<Button>();
            TMP_Text label = CreateText(rect, "Text", "閉じる", Vector2.zero, 34f, TextAlignmentOptions.Center);
            // The label is set to the button's size so its centred text lines up with the button's
            // own rectangle.
            label.rectTransform.sizeDelta = rect.sizeDelta;

            return button;
        }

        /// <summary>
        /// Creates a 130x58 preset button. RefreshWindowSizeButtons later resizes the button itself
        /// to the configured base size.
        /// </summary>
        private static Button CreatePresetButton(RectTransform parent, string name, string labelText, Vector2 position)
        {
            GameObject buttonObject = new GameObject(
                name,
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(Image),
                typeof(Button))
            {
                layer = parent.gameObject.layer
            };
            buttonObject.transform.SetParent(parent, false);

            RectTransform rect = buttonObject.transform as RectTransform;
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(130f, 58f);

            Image image = buttonObject.GetComponent<Image>();
            image.color = new Color(1f, 1f, 1f, 0.16f);

            TMP_Text label = CreateText(rect, "Text", labelText, Vector2.zero, 30f, TextAlignmentOptions.Center);
            label.rectTransform.sizeDelta = rect.sizeDelta;

            return buttonObject.GetComponent<Button>();
        }

        /// <summary>
        /// Writes to the first TMP_Text found under the button, including inactive ones. A button
        /// without one is left unchanged.
        /// </summary>
        private static void SetButtonLabel(Button button, string labelText)
        {
            if (button == null)
            {
                return;
            }

            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = labelText;
            }
        }

        private static void SetText(TMP_Text text, string value)
        {
            if (text != null)
            {
                text.text = value;
            }
        }
    }
}
