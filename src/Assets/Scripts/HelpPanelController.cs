/*
 * Shows and hides a help panel from two buttons. Awake fills in a missing help button from this
 * GameObject and can hide the panel at startup. OnEnable attaches the click handlers to the
 * buttons, and OnDisable detaches them, so the buttons only work while this component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZENTAREN
{
    public sealed class HelpPanelController : MonoBehaviour
    {
        [SerializeField] private GameObject helpPanel;
        [SerializeField] private Button helpButton;
        [SerializeField] private Button closeButton;
        [SerializeField] private bool hideOnStart = true;

        private void Awake()
        {
            ResolveReferences();

            // With hideOnStart on, the panel starts inactive even if it was left active in the
            // scene.
            if (hideOnStart && helpPanel != null)
            {
                helpPanel.SetActive(false);
            }
        }

        private void OnEnable()
        {
            ResolveReferences();

            if (helpButton != null)
            {
                // Removing the listener before adding it means a repeated OnEnable never leaves
                // ShowPanel attached twice to the same button.
                helpButton.onClick.RemoveListener(ShowPanel);
                helpButton.onClick.AddListener(ShowPanel);
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(HidePanel);
                closeButton.onClick.AddListener(HidePanel);
            }
        }

        private void OnDisable()
        {
            // The null checks matter because a button that could not be resolved stays null.
            if (helpButton != null)
            {
                helpButton.onClick.RemoveListener(ShowPanel);
            }

            if (closeButton != null)
            {
                closeButton.onClick.RemoveListener(HidePanel);
            }
        }

        public void ShowPanel()
        {
            if (helpPanel != null)
            {
                helpPanel.SetActive(true);
            }
        }

        public void HidePanel()
        {
            if (helpPanel != null)
            {
                helpPanel.SetActive(false);
            }
        }

        private void ResolveReferences()
        {
            // Only the help button falls back to a Button on this same GameObject; closeButton has
            // no fallback and stays null if unassigned.
            if (helpButton == null)
            {
                helpButton = GetComponent<Button>();
            }
        }
    }
}
