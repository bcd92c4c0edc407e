/*
 * Runs a limited trial on demo scenes. Each completed pull is counted and saved to PlayerPrefs,
 * and every pull is forced to one sprite index. When the count reaches the limit, new pulls are
 * blocked and an ending overlay fades in with a quit button. Lifecycle order matters. Awake loads
 * the count and sets up the pull controller. OnEnable subscribes to PullCompleted. Start shows the
 * ending at once if an earlier session already used up the trial. A static hook adds the component
 * to demo scenes that lack one.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace ZENTAREN
{
    /// <summary>
    /// Demo scene only.
    /// Limits the number of completed pulls, forces each of those pulls to a fixed sprite index,
    /// then locks new pulls and shows an ending screen.
    /// </summary>
    [DefaultExecutionOrder(40000)]
    public sealed class DemoTrialController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding the completed-pull count, so the limit carries over between
        /// launches of the game.
        /// </summary>
        private const string CompletedPullCountSaveKey = "ZENTAREN.Demo.CompletedPullCount";

        [SerializeField] private bool demoModeEnabled = true;
        [SerializeField] private DragPullGameController pullController;
        [SerializeField] private GameModeController gameModeController;
        [SerializeField] private Image endingFadePanel;
        [SerializeField] private Button quitButton;
        [SerializeField] private TMP_Text endingText;
        [SerializeField] private Image endingLogo;
        [SerializeField, Min(0)] private int fixedPullSpriteIndex = 1;
        /// <summary>
        /// Number of completed pulls allowed before the ending shows; with the default 2, the
        /// second completed pull triggers it.
        /// </summary>
        [SerializeField, Min(1)] private int maxCompletedPullCount = 2;
        [SerializeField] private string endingMessage = "体験版はここまで";
        [SerializeField, Min(0f)] private float endingFadeInSeconds = 0.6f;
        /// <summary>
        /// Largest opacity reached by the fade panel; the text, logo and button always fade to
        /// fully opaque.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float endingFadeAlpha = 1f;
        [SerializeField] private Vector2 quitButtonAnchoredPosition = new Vector2(0f, -260f);

        /// <summary>
        /// Stays between 0 and maxCompletedPullCount: Awake raises negative saved values to 0, and
        /// each pull clamps the new count.
        /// </summary>
        private int _completedPullCount;
        private bool _endingShown;
        private Transform _originalQuitButtonParent;
        private Coroutine _endingFadeRoutine;

        private void Awake()
        {
            if (!demoModeEnabled)
            {
                // A disabled component gets no Start call, so the trial rules are never applied to
                // the pull controller.
                enabled = false;
                return;
            }

            ResolveReferences();
            // Read before ApplyDemoPullSettings, which uses the count to decide whether pulls stay
            // allowed.
            _completedPullCount = Mathf.Max(0, PlayerPrefs.GetInt(CompletedPullCountSaveKey, 0));
            // The quit button starts hidden and unclickable; ShowEnding makes it visible later.
            PrepareQuitButton(visible: false);
            ApplyDemoPullSettings();
        }

        private void OnEnable()
        {
            if (pullController != null)
                pullController.PullCompleted += HandlePullCompleted;
        }

        private void Start()
        {
            // Runs the lookup and settings again after all Awake calls have finished;
            // ResolveReferences only fills fields that are still null, so references found earlier
            // are kept.
            ResolveReferences();
            ApplyDemoPullSettings();

            // Covers a session that starts with the saved count already at the limit; the ending
            // shows with no pull needed.
            if (_completedPullCount >= maxCompletedPullCount)
                ShowEnding();
        }

        private void OnDisable()
        {
            if (pullController != null)
                pullController.PullCompleted -= HandlePullCompleted;

            if (quitButton != null)
                quitButton.onClick.RemoveListener(QuitGame);
        }

        private void HandlePullCompleted()
        {
            if (_endingShown)
                return;

            // With a limit of 2 and a saved count of 1, this gives 2, which is stored and starts
            // the ending. The clamp stops the stored value from ever going above the limit.
            _completedPullCount = Mathf.Clamp(_completedPullCount + 1, 0, maxCompletedPullCount);
            PlayerPrefs.SetInt(CompletedPullCountSaveKey, _completedPullCount);
            // Writes to disk at once, so the count survives even if the app is quit from the
            // ending screen.
            PlayerPrefs.Save();

            if (_completedPullCount >= maxCompletedPullCount)
                StartCoroutine(ShowEndingAfterFallStarts());
        }

        private System.Collections.IEnumerator ShowEndingAfterFallStarts()
        {
            // Let DragPullGameController finish Open -> Suspension -> Fall first.
            yield return null;
            // Runs one frame after the final PullCompleted event instead of inside the event
            // handler.
            ShowEnding();
        }

        private void ApplyDemoPullSettings()
        {
            if (pullController == null)
                return;

            pullController.SetForcedPullSpriteIndex(fixedPullSpriteIndex);

            if (_completedPullCount < maxCompletedPullCount)
            {
                pullController.ForceCurrentPullSpriteIndex(fixedPullSpriteIndex);
                pullController.SetNewPullsAllowed(true);
            }
            else
            {
                pullController.SetNewPullsAllowed(false);
            }
        }

        private void ShowEnding()
        {
            // Start and HandlePullCompleted can both get here; this flag makes only the first call
            // do anything.
            if (_endingShown)
                return;

            _endingShown = true;

            if (pullController != null)
                pullController.SetNewPullsAllowed(false);

            if (gameModeController != null)
                gameModeController.ShowBlockingMessage(string.Empty);

            if (endingText != null)
            {
                endingText.gameObject.SetActive(true);
                endingText.text = endingMessage;
            }

            if (endingLogo != null)
                endingLogo.gameObject.SetActive(true);

            PrepareQuitButton(visible: true);

            // Stops any fade already running so two coroutines never write alpha at the same time.
            if (_endingFadeRoutine != null)
                StopCoroutine(_endingFadeRoutine);

            _endingFadeRoutine = StartCoroutine(FadeInEnding());
        }

        private System.Collections.IEnumerator FadeInEnding()
        {
            // Objects just turned on in ShowEnding begin fully transparent instead of showing for
            // one frame at their old alpha.
            SetEndingAlpha(0f);

            if (endingFadeInSeconds <= 0f)
            {
                SetEndingAlpha(1f);
                _endingFadeRoutine = null;
                yield break;
            }

            float elapsed = 0f;
            while (elapsed < endingFadeInSeconds)
            {
                // Unscaled time keeps the fade moving even if Time.timeScale is 0. With 0.6 s,
                // after 0.3 s the alpha is 0.5, so the panel sits at endingFadeAlpha × 0.5.
                elapsed += Time.unscaledDeltaTime;
                SetEndingAlpha(Mathf.Clamp01(elapsed / endingFadeInSeconds));
                yield return null;
            }

            // Makes sure the fade ends at exactly full value, whatever the size of the last frame
            // step.
            SetEndingAlpha(1f);
            _endingFadeRoutine = null;
        }

        private void SetEndingAlpha(float alpha01)
        {
            float visibleAlpha = Mathf.Clamp01(alpha01);
            // Only the panel is scaled by endingFadeAlpha, so the scene can stay partly visible
            // behind opaque text.
            SetImageAlpha(endingFadePanel, endingFadeAlpha * visibleAlpha);
            SetTextAlpha(endingText, visibleAlpha);
            SetImageAlpha(endingLogo, visibleAlpha);
            SetButtonAlpha(quitButton, visibleAlpha);
        }

        private void PrepareQuitButton(bool visible)
        {
            if (quitButton == null)
                return;

            if (_originalQuitButtonParent == null)
                _originalQuitButtonParent = quitButton.transform.parent;

            // Removing before adding stops QuitGame from being registered twice when this runs
            // from both Awake and ShowEnding.
            quitButton.onClick.RemoveListener(QuitGame);
            quitButton.onClick.AddListener(QuitGame);
            quitButton.gameObject.SetActive(visible);
            quitButton.interactable = visible;

            if (!visible)
                return;

            Transform desiredParent = endingText != null ? endingText.transform.parent : null;

            // Passing false keeps the button's local layout values instead of its world position
            // when it moves under the ending text's parent.
            if (desiredParent != null && quitButton.transform.parent != desiredParent)
                quitButton.transform.SetParent(desiredParent, false);

            RectTransform quitRect = quitButton.transform as RectTransform;
            if (quitRect != null)
            {
                // Centred anchors and pivot make anchoredPosition an offset from the parent's
                // centre; the default (0, -260) places the button 260 units below it.
                quitRect.anchorMin = new Vector2(0.5f, 0.5f);
                quitRect.anchorMax = new Vector2(0.5f, 0.5f);
                quitRect.pivot = new Vector2(0.5f, 0.5f);
                quitRect.anchoredPosition = quitButtonAnchoredPosition;
            }

            // Puts the button last among its siblings, so it draws over them and receives clicks
            // ahead of them.
            quitButton.transform.SetAsLastSibling();
        }

        private static void SetImageAlpha(Image image, float alpha)
        {
            if (image == null)
                return;

            Color color = image.color;
            color.a = Mathf.Clamp01(alpha);
            image.color = color;
        }

        private static void SetTextAlpha(TMP_Text text, float alpha)
        {
            if (text == null)
                return;

            Color color = text.color;
            color.a = Mathf.Clamp01(alpha);
            text.color = color;
        }

        private static void SetButtonAlpha(Button button, float alpha)
        {
            if (button == null)
                return;

            // A CanvasGroup is added when missing; its alpha fades the button together with all of
            // its child graphics.
            CanvasGroup group = button.GetComponent<CanvasGroup>();
            if (group == null)
                group = button.gameObject.AddComponent<CanvasGroup>();

            group.alpha = Mathf.Clamp01(alpha);
        }

        private void QuitGame()
        {
            Application.Quit();
        }

        private void ResolveReferences()
        {
            if (pullController == null)
                pullController = Object.FindFirstObjectByType<DragPullGameController>(FindObjectsInactive.Include);

            if (gameModeController == null)
                gameModeController = Object.FindFirstObjectByType<GameModeController>(FindObjectsInactive.Include);

            if (endingFadePanel == null)
            {
                // Searches inactive objects too, and takes the first name match. With
                // FindObjectsSortMode.None the order is not defined, so if several objects match,
                // any one of them may be chosen.
                foreach (Image image in Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (image.name.Contains("Fade") || image.name.Contains("暗転"))
                    {
                        endingFadePanel = image;
                        break;
                    }
                }
            }

            if (quitButton == null)
            {
                foreach (Button button in Object.FindObjectsByType<Button>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (button.name == "QUITGAME")
                    {
                        quitButton = button;
                        break;
                    }
                }
            }

            if (endingText == null)
            {
                foreach (TMP_Text text in Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (text.name == "Loading")
                    {
                        endingText = text;
                        break;
                    }
                }
            }

            if (endingLogo == null)
            {
                foreach (Image image in Object.FindObjectsByType<Image>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (image.name == "Logo")
                    {
                        endingLogo = image;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Unity calls this once, after the first scene loads at startup.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void InstallForDemoScene()
        {
            Scene scene = SceneManager.GetActiveScene();
            if (!scene.name.Contains("Demo"))
                return;

            // Searching inactive objects too means a controller already placed in the scene, even
            // a disabled one, stops a second copy being created.
            if (Object.FindFirstObjectByType<DemoTrialController>(FindObjectsInactive.Include) != null)
                return;

            GameObject go = new GameObject("DemoTrialController");
            // AddComponent runs Awake at once using the serialized defaults; every reference is
            // empty, so ResolveReferences has to find them by type and by object name.
            go.AddComponent<DemoTrialController>();
        }
    }
}
