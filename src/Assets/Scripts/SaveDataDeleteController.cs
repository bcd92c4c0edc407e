/*
 * Lets the player wipe saved progress by holding a delete button for a set time and then
 * confirming in a panel. A pointer press starts a timer that Update advances in unscaled time
 * while the label counts down; releasing or leaving the button cancels it, and reaching
 * holdSeconds opens the confirmation panel. Confirming deletes the listed PlayerPrefs keys,
 * including one key per pull sprite name, saves them, and asks matching controllers in loaded
 * scenes to reset their in-memory values. Empty references are found by name or label; an
 * installer adds the controller after scene loads, and a forwarder relays pointer events when the
 * button is on another object.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems; 
namespace ZENTAREN
{
    /// <summary>
    /// 設定画面のデータ削除ボタンを長押しし、確認後にセーブデータを削除する制御。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SaveDataDeleteController :
        MonoBehaviour,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerExitHandler
    {
        /// <summary>
        /// Keys cleared by DeleteSavedData; any PlayerPrefs key not listed here, or not built from
        /// the sprite prefix, is left untouched.
        /// </summary>
        private const string LevelSaveKey = "ZENTAREN.Save.Level";
        private const string ExperienceSaveKey = "ZENTAREN.Save.ExperienceInLevel";
        private const string BModeStockSaveKey = "ZENTAREN.Save.BModeStock";
        private const string LongRestResumeRateSaveKey = "ZENTAREN.Save.LongRestResumeRate";
        private const string PullCountTotalKey = "ZENTAREN.Save.PullCount.Total";
        /// <summary>
        /// Read back as sprite names joined by '|', each of which DeletePullCountSpriteKeys turns
        /// into a per-sprite key.
        /// </summary>
        private const string PullCountOrderKey = "ZENTAREN.Save.PullCount.Order";
        /// <summary>
        /// Joined directly with a sprite name, so a sprite named A gives this prefix followed by A.
        /// </summary>
        private const string PullCountSpriteKeyPrefix = "ZENTAREN.Save.PullCount.Sprite.";
        private const string DemoCompletedPullCountKey = "ZENTAREN.Demo.CompletedPullCount";

        /// <summary>
        /// Substrings tested with ContainsAny against object names and button labels when inspector
        /// fields are empty; one match is enough, and the first object found in search order wins.
        /// </summary>
        private static readonly string[] ConfirmPanelNames = { "データ削除確認", "削除確認", "確認パネル" };
        private static readonly string[] DeleteNames = { "消す", "削除", "Delete" };
        private static readonly string[] CancelNames = { "キャンセル", "戻る", "閉じる", "Cancel" };
        private static readonly string[] DataNames = { "データ", "セーブ", "Data", "Save" };
        /// <summary>
        /// IsDataDeleteName needs one word from DataNames and one from this list, so a label
        /// holding both Save and Delete matches while one holding only Delete does not.
        /// </summary>
        private static readonly string[] DataDeleteWords = { "削除", "Delete" };

        [Header("削除ボタン")]
        [SerializeField] private Button dataDeleteButton;
        [SerializeField] private TMP_Text dataDeleteButtonText;

        [Header("確認パネル")]
        [SerializeField] private GameObject confirmPanel;
        [SerializeField] private TMP_Text confirmMessageText;
        [SerializeField] private Button confirmDeleteButton;
        [SerializeField] private Button cancelButton;

        /// <summary>
        /// Seconds of continuous press before the confirmation panel opens; counted in unscaled
        /// time, so the countdown still advances when Time.timeScale is 0.
        /// </summary>
        [SerializeField, Min(0.1f)] private float holdSeconds = 2f;
        [SerializeField] private string defaultButtonText = "データ削除";
        /// <summary>
        /// Format argument 0 is the remaining seconds with one decimal: with holdSeconds 2 and 0.5
        /// s held, the label reads 1.5.
        /// </summary>
        [SerializeField] private string holdingButtonFormat = "長押し\n{0:0.0}秒";
        [SerializeField] private string deletedButtonText = "削除済み";
        [SerializeField] private string confirmMessage = "セーブデータを削除しますか？";
        [SerializeField] private string completeMessage = "データの削除が完了しました";

        /// <summary>
        /// True only between a successful pointer down and the release, exit or timeout that ends
        /// it.
        /// </summary>
        private bool _holding;
        /// <summary>
        /// Set only by DeleteSavedData and never cleared, so the deleted state lasts for the life
        /// of this component.
        /// </summary>
        private bool _deleted;
        private float _holdTimer;
        /// <summary>
        /// Label text captured once before the first countdown and reused by RefreshButtonText to
        /// restore the label afterwards.
        /// </summary>
        private string _cachedButtonText;
        private SaveDataDeleteButtonForwarder _buttonForwarder;

        /// <summary>
        /// References are resolved first because caching the label, hiding the panel and refreshing
        /// the text all act on the resolved fields.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            CacheButtonText();
            HideConfirmPanel();
            RefreshButtonText();
        }

        private void OnEnable()
        {
            // Each lookup inside only fills a field that is still null, so resolving again after
            // Awake keeps existing references.
            ResolveReferences();

            if (confirmDeleteButton != null)
            {
                // Removing before adding keeps repeated enable cycles from registering the same
                // listener twice.
                confirmDeleteButton.onClick.RemoveListener(DeleteSavedData);
                confirmDeleteButton.onClick.AddListener(DeleteSavedData);
            }

            if (cancelButton != null)
            {
                cancelButton.onClick.RemoveListener(HideConfirmPanel);
                cancelButton.onClick.AddListener(HideConfirmPanel);
            }

            InstallButtonForwarder();
        }

        private void OnDisable()
        {
            if (confirmDeleteButton != null)
                confirmDeleteButton.onClick.RemoveListener(DeleteSavedData);

            if (cancelButton != null)
                cancelButton.onClick.RemoveListener(HideConfirmPanel);

            // Clears the owner only if it is still this controller, so a forwarder claimed by
            // another controller keeps forwarding to it.
            if (_buttonForwarder != null && _buttonForwarder.Owner == this)
                _buttonForwarder.Owner = null;
        }

        private void Update()
        {
            if (!_holding || _deleted)
                return;

            // Example with holdSeconds 2: after 0.5 s the label shows 1.5; once the timer reaches
            // 2 the hold ends and the panel opens.
            _holdTimer += Time.unscaledDeltaTime;
            float remaining = Mathf.Max(0f, holdSeconds - _holdTimer);
            SetDeleteButtonText(string.Format(holdingButtonFormat, remaining));

            if (_holdTimer < holdSeconds)
                return;

            // Text is not restored here because ShowConfirmPanel refreshes the label itself.
            StopHold(restoreText: false);
            ShowConfirmPanel();
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            // Presses after deletion or on a non-interactable button are ignored, so the deleted
            // button cannot start a new countdown.
            if (_deleted || dataDeleteButton == null || !dataDeleteButton.interactable)
                return;

            _holding = true;
            _holdTimer = 0f;
            // Captures the label before the countdown overwrites it; it does nothing once a text
            // has been cached.
            CacheButtonText();
            SetDeleteButtonText(string.Format(holdingButtonFormat, holdSeconds));
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // StopHold returns at once when no hold is running, so a release after the timeout
            // leaves the opened panel and its label alone.
            StopHold(restoreText: true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            StopHold(restoreText: true);
        }

        public void DeleteSavedData()
        {
            // Runs at most once per component because _deleted is never reset.
            if (_deleted)
                return;

            // Sprite keys go first because their names are read from the order key, which is
            // deleted a few lines later.
            DeletePullCountSpriteKeys();

            PlayerPrefs.DeleteKey(LevelSaveKey);
            PlayerPrefs.DeleteKey(ExperienceSaveKey);
            PlayerPrefs.DeleteKey(BModeStockSaveKey);
            PlayerPrefs.DeleteKey(LongRestResumeRateSaveKey);
            PlayerPrefs.DeleteKey(PullCountTotalKey);
            PlayerPrefs.DeleteKey(PullCountOrderKey);
            PlayerPrefs.DeleteKey(DemoCompletedPullCountKey);
            // Writes the deletions to disk now rather than waiting for a later save.
            PlayerPrefs.Save();
            ResetRuntimeSavedState();

            _deleted = true;
            _holding = false;
            _holdTimer = 0f;

            // The panel stays open to show the completion message, with its delete and cancel
            // buttons hidden, so it cannot be closed or used again from here.
            if (confirmPanel != null)
                confirmPanel.SetActive(true);

            SetConfirmMessage(completeMessage);
            SetDeleteButtonText(deletedButtonText);
            SetButtonInteractable(dataDeleteButton, false);
            SetButtonInteractable(confirmDeleteButton, false);
            SetButtonVisible(confirmDeleteButton, false);
            SetButtonVisible(cancelButton, false);
        }

        /// <summary>
        /// Makes both panel buttons visible and clickable and restores the question text each time
        /// the panel opens.
        /// </summary>
        private void ShowConfirmPanel()
        {
            if (_deleted)
                return;

            if (confirmPanel != null)
                confirmPanel.SetActive(true);

            SetConfirmMessage(confirmMessage);
            SetButtonVisible(confirmDeleteButton, true);
            SetButtonVisible(cancelButton, true);
            SetButtonInteractable(confirmDeleteButton, true);
            SetButtonInteractable(cancelButton, true);
            RefreshButtonText();
        }

        private void HideConfirmPanel()
        {
            // Cancel does nothing after deletion, so the completion panel stays up; otherwise the
            // question text is reset for the next time the panel opens.
            if (_deleted)
                return;

            if (confirmPanel != null)
                confirmPanel.SetActive(false);

            SetConfirmMessage(confirmMessage);
            RefreshButtonText();
        }

        private void StopHold(bool restoreText)
        {
            if (!_holding)
                return;

            _holding = false;
            _holdTimer = 0f;

            if (restoreText)
                RefreshButtonText();
        }

        /// <summary>
        /// Collects sprite names from two sources: the saved '|' list and the sprites held by every
        /// DragPullGameController, inactive ones included. A saved list of A|B|A deletes the keys
        /// for A and B, and deleting a key a second time or one that is absent has no effect.
        /// </summary>
        private void DeletePullCountSpriteKeys()
        {
            var orderText = PlayerPrefs.GetString(PullCountOrderKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(orderText))
            {
                var parts = orderText.Split('|');
                for (int i = 0; i < parts.Length; i++)
                    DeletePullSpriteCountKey(parts[i]);
            }

            DragPullGameController[] controllers = FindObjectsByType<DragPullGameController>(FindObjectsInactive.Include);
            for (int controllerIndex = 0; controllerIndex < controllers.Length; controllerIndex++)
            {
                // A destroyed controller gives a count of 0, so its sprites are skipped.
                int spriteCount = controllers[controllerIndex] != null ? controllers[controllerIndex].GetPullSpriteCountForDebug() : 0;
                for (int spriteIndex = 0; spriteIndex < spriteCount; spriteIndex++)
                {
                    Sprite sprite = controllers[controllerIndex].GetPullSpriteForSave(spriteIndex);
                    DeletePullSpriteCountKey(sprite != null ? sprite.name : string.Empty);
                }
            }
        }

        private static void DeletePullSpriteCountKey(string spriteName)
        {
            // Blank names are skipped so the bare prefix is never used as a key.
            if (string.IsNullOrWhiteSpace(spriteName))
                return;

            PlayerPrefs.DeleteKey(PullCountSpriteKeyPrefix + spriteName);
        }

        private static void ResetRuntimeSavedState()
        {
            // Each search includes inactive objects, so a disabled controller is reset as well.
            PullLevelController[] levels = FindObjectsByType<PullLevelController>(FindObjectsInactive.Include);
            for (int i = 0; i < levels.Length; i++)
                levels[i]?.ResetSavedProgressForRuntime();

            GameModeController[] modes = FindObjectsByType<GameModeController>(FindObjectsInactive.Include);
            for (int i = 0; i < modes.Length; i++)
                modes[i]?.ResetSavedStockForRuntime();

            PullAutoProgressController[] autoProgress = FindObjectsByType<PullAutoProgressController>(FindObjectsInactive.Include);
            for (int i = 0; i < autoProgress.Length; i++)
                autoProgress[i]?.ResetSavedLongRestResumeRateForRuntime();

            PullSpriteCountDisplay[] displays = FindObjectsByType<PullSpriteCountDisplay>(FindObjectsInactive.Include);
            for (int i = 0; i < displays.Length; i++)
                displays[i]?.ResetSavedCountsForRuntime();
        }

        /// <summary>
        /// The button is taken from this object, then from any scene button whose name or label
        /// fits, and its label from its children. The panel is found by name, and its children fill
        /// any empty confirm, cancel and message fields. Fields set in the inspector are never
        /// replaced.
        /// </summary>
        private void ResolveReferences()
        {
            if (dataDeleteButton == null)
                dataDeleteButton = GetComponent<Button>();
            if (dataDeleteButton == null)
                dataDeleteButton = FindDataDeleteButton();

            if (dataDeleteButtonText == null && dataDeleteButton != null)
                dataDeleteButtonText = dataDeleteButton.GetComponentInChildren<TMP_Text>(true);

            if (confirmPanel == null)
                confirmPanel = FindObjectByNameContains(ConfirmPanelNames);

            if (confirmPanel != null)
                ResolveConfirmPanelChildren();
        }

        private void InstallButtonForwarder()
        {
            // Nothing to install when the controller sits on the button itself, because the event
            // system then calls this component's handlers directly.
            if (dataDeleteButton == null || dataDeleteButton.gameObject == gameObject)
                return;

            // An existing forwarder is reused, so repeated enables add at most one forwarder.
            _buttonForwarder = dataDeleteButton.GetComponent<SaveDataDeleteButtonForwarder>();
            if (_buttonForwarder == null)
                _buttonForwarder = dataDeleteButton.gameObject.AddComponent<SaveDataDeleteButtonForwarder>();

            _buttonForwarder.Owner = this;
        }

        private void ResolveConfirmPanelChildren()
        {
            Button[] buttons = confirmPanel.GetComponentsInChildren<Button>(true);
            for (int i = 0; i < buttons.Length; i++)
            {
                TMP_Text label = buttons[i].GetComponentInChildren<TMP_Text>(true);
                string labelText = label != null ? label.text : string.Empty;
                string objectName = buttons[i].gameObject.name;

                // A button matching the delete names becomes the confirm button and skips the
                // cancel test, so one button never fills both fields.
                if (confirmDeleteButton == null && (ContainsAny(objectName, DeleteNames) || ContainsAny(labelText, DeleteNames)))
                {
                    confirmDeleteButton = buttons[i];
                    continue;
                }

                if (cancelButton == null && (ContainsAny(objectName, CancelNames) || ContainsAny(labelText, CancelNames)))
                    cancelButton = buttons[i];
            }

            // A message text set in the inspector is kept as it is.
            if (confirmMessageText != null)
                return;

            TMP_Text[] texts = confirmPanel.GetComponentsInChildren<TMP_Text>(true);
            // The first text that is not inside either panel button becomes the message; if the
            // first text is the delete button's label, it is skipped and the next one is taken.
            for (int i = 0; i < texts.Length; i++)
            {
                if (confirmDeleteButton != null && texts[i].transform.IsChildOf(confirmDeleteButton.transform))
                    continue;
                if (cancelButton != null && texts[i].transform.IsChildOf(cancelButton.transform))
                    continue;

                confirmMessageText = texts[i];
                break;
            }
        }

        private void CacheButtonText()
        {
            // A blank label falls back to defaultButtonText; the first cached value is kept even
            // if the label changes later.
            if (dataDeleteButtonText == null || !string.IsNullOrEmpty(_cachedButtonText))
                return;

            _cachedButtonText = string.IsNullOrWhiteSpace(dataDeleteButtonText.text)
                ? defaultButtonText
                : dataDeleteButtonText.text;
        }

        private void RefreshButtonText()
        {
            // After deletion the label always shows deletedButtonText, whatever hold or panel step
            // calls this.
            if (_deleted)
            {
                SetDeleteButtonText(deletedButtonText);
                return;
            }

            SetDeleteButtonText(string.IsNullOrWhiteSpace(_cachedButtonText) ? defaultButtonText : _cachedButtonText);
        }

        private void SetDeleteButtonText(string text)
        {
            if (dataDeleteButtonText != null)
                dataDeleteButtonText.text = text;
        }

        private void SetConfirmMessage(string text)
        {
            if (confirmMessageText != null)
                confirmMessageText.text = text;
        }

        private static void SetButtonInteractable(Button button, bool interactable)
        {
            if (button != null)
                button.interactable = interactable;
        }

        private static void SetButtonVisible(Button button, bool visible)
        {
            // Toggles only when the state differs, so calls that change nothing leave the
            // GameObject as it is.
            if (button != null && button.gameObject.activeSelf != visible)
                button.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Uses string.Contains, which is ordinal and case-sensitive, so lowercase delete does not
        /// match Delete.
        /// </summary>
        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value) || needles == null)
                return false;

            for (int i = 0; i < needles.Length; i++)
            {
                if (!string.IsNullOrEmpty(needles[i]) && value.Contains(needles[i]))
                    return true;
            }

            return false;
        }

        private static GameObject FindObjectByNameContains(params string[] names)
        {
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene.IsValid
            // test keeps only objects in a loaded scene, which leaves out prefab assets.
            Transform[] transforms = Resources.FindObjectsOfTypeAll<Transform>();
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform candidate = transforms[i];
                if (candidate == null || !candidate.gameObject.scene.IsValid())
                    continue;

                if (ContainsAny(candidate.gameObject.name, names))
                    return candidate.gameObject;
            }

            return null;
        }

        private static Button FindDataDeleteButton()
        {
            // Returns the first button in search order whose object name or label passes
            // IsDataDeleteName.
            Button[] buttons = Resources.FindObjectsOfTypeAll<Button>();
            for (int i = 0; i < buttons.Length; i++)
            {
                Button candidate = buttons[i];
                if (candidate == null || !candidate.gameObject.scene.IsValid())
                    continue;

                TMP_Text label = candidate.GetComponentInChildren<TMP_Text>(true);
                string labelText = label != null ? label.text : string.Empty;
                if (IsDataDeleteName(candidate.gameObject.name) || IsDataDeleteName(labelText))
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// True for the fixed phrases, or when the value holds a word from DataNames together with
        /// a word from DataDeleteWords; for example, SaveDelete matches through Save and Delete.
        /// </summary>
        private static bool IsDataDeleteName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            return value.Contains("データ削除")
                || value.Contains("セーブ削除")
                || ContainsAny(value, DataNames) && ContainsAny(value, DataDeleteWords)
                || value.Contains("Data Delete")
                || value.Contains("Delete Save");
        }
    }

    /// <summary>
    /// After each scene load with no controller present, adds one to the first button whose name or
    /// label looks like a data delete button.
    /// </summary>
    internal static class SaveDataDeleteRuntimeInstaller
    {
        /// <summary>
        /// Runs before the first scene loads; removing the handler first keeps it registered only
        /// once.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void InstallOnSceneLoaded()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= HandleSceneLoaded;
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private static void HandleSceneLoaded(
            UnityEngine.SceneManagement.Scene scene,
            UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Any controller in a loaded scene, active or not, stops installation.
            if (UnityEngine.Object.FindObjectsByType<SaveDataDeleteController>(
                    FindObjectsInactive.Include).Length > 0)
                return;

            Button[] buttons = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Include);
            for (int i = 0; i < buttons.Length; i++)
            {
                Button candidate = buttons[i];
                if (candidate == null || candidate.GetComponent<SaveDataDeleteController>() != null)
                    continue;

                TMP_Text label = candidate.GetComponentInChildren<TMP_Text>(true);
                string labelText = label != null ? label.text : string.Empty;
                if (!LooksLikeDataDeleteButton(candidate.gameObject.name, labelText))
                    continue;

                // Only one controller is added per load; its Awake then finds this button through
                // GetComponent<Button>.
                candidate.gameObject.AddComponent<SaveDataDeleteController>();
                return;
            }
        }

        private static bool LooksLikeDataDeleteButton(string objectName, string labelText)
        {
            return IsDataDeleteName(objectName) || IsDataDeleteName(labelText);
        }

        private static bool IsDataDeleteName(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            // Applies the same tests as SaveDataDeleteController.IsDataDeleteName, with the word
            // lists written inline.
            return value.Contains("データ削除")
                || value.Contains("セーブ削除")
                || (value.Contains("データ") || value.Contains("セーブ") || value.Contains("Data") || value.Contains("Save"))
                   && (value.Contains("削除") || value.Contains("Delete"))
                || value.Contains("Data Delete")
                || value.Contains("Delete Save");
        }
    }

    /// <summary>
    /// Sits on a delete button that lives on another object so its pointer events reach the
    /// controller; while Owner is null, the events are dropped.
    /// </summary>
    internal sealed class SaveDataDeleteButtonForwarder :
        MonoBehaviour,
        IPointerDownHandler,
        IPointerUpHandler,
        IPointerExitHandler
    {
        public SaveDataDeleteController Owner { get; set; }

        public void OnPointerDown(PointerEventData eventData)
        {
            Owner?.OnPointerDown(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Owner?.OnPointerUp(eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Owner?.OnPointerExit(eventData);
        }
    }
}
