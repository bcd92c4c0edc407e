/*
 * Shows two independent floating texts, one for score and one for experience, each sliding from
 * its resting position in a set direction while fading out. A Show call restarts its toast from
 * the resting position at full opacity, and Update advances both with a smoothstep curve until
 * they are hidden again. Each toast keeps its state in a ToastState value passed by reference, so
 * the static helpers update the stored fields.
 */
using TMPro;
using UnityEngine;

namespace ZENTAREN
{
    public sealed class PullExperienceToastDisplay : MonoBehaviour
    {
        public enum MoveDirection
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }

        [SerializeField] private TMP_Text scoreToastText;
        [SerializeField] private TMP_Text experienceToastText;
        [SerializeField] private MoveDirection scoreDirection = MoveDirection.LeftToRight;
        [SerializeField] private MoveDirection experienceDirection = MoveDirection.BottomToTop;
        [SerializeField, Min(0f)] private float scoreMoveDistance = 140f;
        [SerializeField, Min(0f)] private float experienceMoveDistance = 120f;
        [SerializeField, Min(0.01f)] private float scoreDuration = 0.8f;
        [SerializeField, Min(0.01f)] private float experienceDuration = 1f;
        [SerializeField] private string positiveScoreFormat = "+{0:0.#}";
        [SerializeField] private string negativeScoreFormat = "{0:0.#}";
        [SerializeField] private string experienceFormat = "EXP +{0:0.#}";

        /// <summary>
        /// Struct fields passed by ref, so changes made inside the static helpers persist between
        /// frames.
        /// </summary>
        private ToastState _scoreToast;
        private ToastState _experienceToast;

        private void Awake()
        {
            InitializeToast(scoreToastText, ref _scoreToast);
            InitializeToast(experienceToastText, ref _experienceToast);
        }

        private void OnEnable()
        {
            InitializeToast(scoreToastText, ref _scoreToast);
            InitializeToast(experienceToastText, ref _experienceToast);
        }

        private void Update()
        {
            UpdateToast(scoreToastText, ref _scoreToast, scoreDuration);
            UpdateToast(experienceToastText, ref _experienceToast, experienceDuration);
        }

        public void ShowScore(float amount)
        {
            // Zero amounts produce no toast; negative values use their own format, which gets its
            // minus sign from the number.
            if (Mathf.Approximately(amount, 0f))
            {
                return;
            }

            string format = amount >= 0f ? positiveScoreFormat : negativeScoreFormat;
            ShowToast(scoreToastText, ref _scoreToast, string.Format(format, amount), scoreDirection, scoreMoveDistance);
        }

        public void ShowExperience(float amount)
        {
            ShowToast(
                experienceToastText,
                ref _experienceToast,
                string.Format(experienceFormat, Mathf.Max(0f, amount)),
                experienceDirection,
                experienceMoveDistance);
        }

        /// <summary>
        /// The resting position is captured only the first time, so later calls keep the original
        /// anchor even if the text was mid-slide.
        /// </summary>
        private static void InitializeToast(TMP_Text text, ref ToastState state)
        {
            if (text == null)
            {
                return;
            }

            if (state.rectTransform == null)
            {
                state.rectTransform = text.rectTransform;
                state.basePosition = state.rectTransform.anchoredPosition;
            }

            SetAlpha(text, 0f);
        }

        private static void ShowToast(
            TMP_Text text,
            ref ToastState state,
            string message,
            MoveDirection direction,
            float distance)
        {
            if (text == null)
            {
                return;
            }

            if (state.rectTransform == null)
            {
                state.rectTransform = text.rectTransform;
                state.basePosition = state.rectTransform.anchoredPosition;
            }

            text.text = message;
            // A new message replaces any running toast and restarts it from the resting position.
            state.startPosition = state.basePosition;
            state.endPosition = state.basePosition + GetOffset(direction, distance);
            state.timer = 0f;
            state.active = true;
            state.rectTransform.anchoredPosition = state.startPosition;
            SetAlpha(text, 1f);
        }

        private static void UpdateToast(TMP_Text text, ref ToastState state, float duration)
        {
            if (text == null || !state.active)
            {
                return;
            }

            state.timer += Time.deltaTime;
            float progress = Mathf.Clamp01(state.timer / Mathf.Max(0.01f, duration));
            // Smoothstep 3p² - 2p³ drives both movement and fade; at p = 0.25 the eased value is
            // 0.15625, so the text is still about 84% opaque.
            float eased = progress * progress * (3f - 2f * progress);

            if (state.rectTransform != null)
            {
                state.rectTransform.anchoredPosition = Vector2.LerpUnclamped(state.startPosition, state.endPosition, eased);
            }

            SetAlpha(text, 1f - eased);

            // On completion the toast is deactivated and forced fully transparent, leaving it at
            // its end position.
            if (progress >= 1f)
            {
                state.active = false;
                SetAlpha(text, 0f);
            }
        }

        /// <summary>
        /// Any value not listed, including LeftToRight, moves to the right.
        /// </summary>
        private static Vector2 GetOffset(MoveDirection direction, float distance)
        {
            return direction switch
            {
                MoveDirection.RightToLeft => Vector2.left * distance,
                MoveDirection.BottomToTop => Vector2.up * distance,
                MoveDirection.TopToBottom => Vector2.down * distance,
                _ => Vector2.right * distance
            };
        }

        private static void SetAlpha(TMP_Text text, float alpha)
        {
            Color color = text.color;
            color.a = Mathf.Clamp01(alpha);
            text.color = color;
        }

        /// <summary>
        /// Per-toast animation state; basePosition is the captured rest anchor and startPosition
        /// equals it on every Show.
        /// </summary>
        private struct ToastState
        {
            public RectTransform rectTransform;
            public Vector2 basePosition;
            public Vector2 startPosition;
            public Vector2 endPosition;
            public float timer;
            public bool active;
        }
    }
}
