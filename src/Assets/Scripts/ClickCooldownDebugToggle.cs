/*
 * A debug button that flips the click-cooldown-disabled flag on a ClickBoostArea when clicked and
 * keeps its label showing the current state. An installer attaches this behaviour after scene load
 * to any Button whose object name or label text reads like a click-cooldown toggle. References are
 * resolved lazily: the Button on the same object, the first ClickBoostArea in the scene (inactive
 * ones included) and a TMP label among the children. The label is refreshed every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZENTAREN
{
    [DisallowMultipleComponent]
    public sealed class ClickCooldownDebugToggleButton : MonoBehaviour, IPointerClickHandler
    {
        [SerializeField] private ClickBoostArea clickBoostArea;
        [SerializeField] private TMP_Text labelText;
        [SerializeField] private string enabledText = "クリックCT無効:ON";
        [SerializeField] private string disabledText = "クリックCT無効:OFF";

        /// <summary>
        /// Optional; when present and not interactable, clicks do not toggle the flag.
        /// </summary>
        private Button _button;

        private void Awake()
        {
            ResolveReferences();
            RefreshText();
        }

        private void OnEnable()
        {
            ResolveReferences();
            RefreshText();
        }

        /// <summary>
        /// Polling keeps the label in step with changes made through other callers of
        /// SetCooldownDisabledForDebug.
        /// </summary>
        private void Update()
        {
            RefreshText();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Resolved again here in case the ClickBoostArea did not yet exist at Awake or
            // OnEnable.
            ResolveReferences();
            if (_button != null && !_button.interactable)
            {
                return;
            }

            clickBoostArea?.ToggleCooldownDisabledForDebug();
            RefreshText();
        }

        private void ResolveReferences()
        {
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }

            if (clickBoostArea == null)
            {
                clickBoostArea = FindAnyObjectByType<ClickBoostArea>(FindObjectsInactive.Include);
            }

            if (labelText == null)
            {
                labelText = GetComponentInChildren<TMP_Text>(true);
            }
        }

        private void RefreshText()
        {
            if (labelText == null)
            {
                return;
            }

            // enabledText is shown while the cooldown is disabled. A missing ClickBoostArea shows
            // disabledText.
            labelText.text = clickBoostArea != null && clickBoostArea.CooldownDisabledForDebug
                ? enabledText
                : disabledText;
        }
    }

    internal static class ClickCooldownDebugToggleInstaller
    {
        /// <summary>
        /// Runs once at startup after the first scene loads, and also scans inactive buttons.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Install()
        {
            Button[] buttons = Object.FindObjectsByType<Button>(FindObjectsInactive.Include);
            foreach (Button button in buttons)
            {
                // Buttons that already carry the component are skipped, so it is never added
                // twice.
                if (button == null || button.GetComponent<ClickCooldownDebugToggleButton>() != null)
                {
                    continue;
                }

                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                // A button with no label contributes an empty string, which never matches.
                string labelText = label != null ? label.text : string.Empty;
                if (!LooksLikeClickCooldownToggle(button.gameObject.name, labelText))
                {
                    continue;
                }

                button.gameObject.AddComponent<ClickCooldownDebugToggleButton>();
            }
        }

        private static bool LooksLikeClickCooldownToggle(string objectName, string labelText)
        {
            return LooksLikeClickCooldownToggle(objectName) ||
                   LooksLikeClickCooldownToggle(labelText);
        }

        private static bool LooksLikeClickCooldownToggle(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // A value needs one term from each of three groups. "Click CT Disable" matches, but
            // "Click Disable" does not. A match on either the object name or the label is enough.
            return (value.Contains("クリック") || value.Contains("Click")) &&
                   (value.Contains("CT") || value.Contains("クールタイム") || value.Contains("Cooldown")) &&
                   (value.Contains("無効") || value.Contains("Disable"));
        }
    }
}
