/*
 * Plays a level-up animation in which a title and a list of effect lines slide from right to left
 * across their base positions while fading in and out. ShowLevelUp fills the texts and starts a
 * timer-driven state for each one, and Update advances those states every frame. Effect lines
 * start one after another with a set delay between them. In play mode, missing texts can be built
 * at runtime under this RectTransform, reusing any existing children with the expected names.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// レベルアップ時に「レベルアップ」と「強化内容」を右から左へ
    /// 粒子のように流して表示する演出です。
    /// </summary>
    public sealed class PullLevelUpDisplay : MonoBehaviour
    {
        /// <summary>
        /// Per-text animation state. basePosition is captured once, and start and end sit at base
        /// plus or minus the move distance. A negative timer means the line is still waiting to
        /// start.
        /// </summary>
        private struct EffectState
        {
            public RectTransform rectTransform;
            public Vector2 basePosition;
            public Vector2 startPosition;
            public Vector2 endPosition;
            public float timer;
            public bool active;
        }

        [SerializeField] private TMP_Text levelUpText;
        [SerializeField] private TMP_Text[] effectTexts;
        [SerializeField] private string levelUpFormat = "レベルアップ!";
        [SerializeField] private string bulletPrefix = "・";
        [SerializeField, Min(0.01f)] private float levelUpDuration = 1.35f;
        [SerializeField, Min(0.01f)] private float effectDuration = 1.15f;
        [SerializeField, Min(0f)] private float fadeInSeconds = 0.20f;
        [SerializeField, Min(0f)] private float fadeOutSeconds = 0.30f;
        [SerializeField, Min(0f)] private float effectStartInterval = 0.22f;
        [SerializeField, Min(0f)] private float levelUpMoveDistance = 420f;
        [SerializeField, Min(0f)] private float effectMoveDistance = 260f;

        [SerializeField] private bool createMissingUiInPlayMode = true;

        private EffectState _levelUpState;
        private EffectState[] _effectStates;

        private void Awake()
        {
            Initialize();
        }

        /// <summary>
        /// Initialize also runs from ShowLevelUp. It can be repeated because it only builds missing
        /// UI, captures base positions once and hides every text.
        /// </summary>
        private void OnEnable()
        {
            Initialize();
        }

        private void Update()
        {
            UpdateLevelUp();
            UpdateEffects();
        }

        /// <summary>
        /// The sound plays only when a GameAudioController instance exists. Because Initialize
        /// hides all texts first, a new call restarts any animation already running.
        /// </summary>
        public void ShowLevelUp(int level, IReadOnlyList<string> effects)
        {
            Initialize();
            GameAudioController.Instance?.PlayLevelUpSe();
            ShowMainLevelUp(level);
            ShowEffects(effects);
        }

        private void Initialize()
        {
            if (Application.isPlaying && createMissingUiInPlayMode)
            {
                BuildMissingRuntimeUi();
            }

            InitializeLevelUp();
            InitializeEffects();
        }

        /// <summary>
        /// Does nothing if the title and at least one effect text are assigned, or if this object
        /// has no RectTransform. The container sits 320 units above the centre of this object.
        /// </summary>
        private void BuildMissingRuntimeUi()
        {
            if (levelUpText != null && effectTexts != null && effectTexts.Length > 0)
            {
                return;
            }

            RectTransform root = transform as RectTransform;

            if (root == null)
            {
                return;
            }

            RectTransform containerRect = FindOrCreateRect(root, "LevelUpDisplay_Runtime");
            containerRect.anchorMin = new Vector2(0.5f, 0.5f);
            containerRect.anchorMax = new Vector2(0.5f, 0.5f);
            containerRect.pivot = new Vector2(0.5f, 0.5f);
            containerRect.anchoredPosition = new Vector2(0f, 320f);
            containerRect.sizeDelta = new Vector2(900f, 420f);

            if (levelUpText == null)
            {
                levelUpText = FindOrCreateText(
                    containerRect,
                    "LevelUpText",
                    levelUpFormat,
                    96f,
                    new Vector2(0f, 100f),
                    new Vector2(860f, 140f));
            }

            // Effect texts that are already assigned are kept; only the title was missing.
            if (effectTexts != null && effectTexts.Length > 0)
            {
                return;
            }

            // Four lines are built, each 48 units below the previous one, at y = 15, -33, -81 and
            // -129.
            effectTexts = new TMP_Text[4];

            for (int i = 0; i < effectTexts.Length; i++)
            {
                effectTexts[i] = FindOrCreateText(
                    containerRect,
                    $"LevelUpEffectText_{i + 1}",
                    string.Empty,
                    34f,
                    new Vector2(60f, 15f - 48f * i),
                    new Vector2(760f, 48f));
            }
        }

        private void InitializeLevelUp()
        {
            if (levelUpText == null)
            {
                return;
            }

            // The base position is taken only once, because later calls may find the text
            // mid-animation and away from its base.
            if (_levelUpState.rectTransform == null)
            {
                _levelUpState.rectTransform = levelUpText.rectTransform;
                _levelUpState.basePosition = _levelUpState.rectTransform.anchoredPosition;
            }

            SetAlpha(levelUpText, 0f);
        }

        private void InitializeEffects()
        {
            if (effectTexts == null)
            {
                _effectStates = System.Array.Empty<EffectState>();
                return;
            }

            // The state array is reallocated only when the text count changes; a new array starts
            // every state over.
            if (_effectStates == null || _effectStates.Length != effectTexts.Length)
            {
                _effectStates = new EffectState[effectTexts.Length];
            }

            for (int i = 0; i < effectTexts.Length; i++)
            {
                TMP_Text text = effectTexts[i];

                if (text == null)
                {
                    continue;
                }

                if (_effectStates[i].rectTransform == null)
                {
                    _effectStates[i].rectTransform = text.rectTransform;
                    _effectStates[i].basePosition = _effectStates[i].rectTransform.anchoredPosition;
                }

                SetAlpha(text, 0f);
            }
        }

        private void ShowMainLevelUp(int level)
        {
            if (levelUpText == null)
            {
                return;
            }

            // The level is inserted through {0}; a format without a placeholder shows no number.
            levelUpText.text = string.Format(levelUpFormat, level);
            _levelUpState.timer = 0f;
            _levelUpState.active = true;
            _levelUpState.startPosition =
                _levelUpState.basePosition + Vector2.right * levelUpMoveDistance;
            _levelUpState.endPosition =
                _levelUpState.basePosition + Vector2.left * levelUpMoveDistance;
            _levelUpState.rectTransform.anchoredPosition = _levelUpState.startPosition;
            SetAlpha(levelUpText, 0f);
        }

        /// <summary>
        /// Lines beyond the given effects, or with blank strings, are deactivated and hidden, and
        /// effects beyond the number of texts are not shown.
        /// </summary>
        private void ShowEffects(IReadOnlyList<string> effects)
        {
            if (effectTexts == null || _effectStates == null)
            {
                return;
            }

            for (int i = 0; i < effectTexts.Length; i++)
            {
                TMP_Text text = effectTexts[i];

                if (text == null)
                {
                    continue;
                }

                if (effects != null && i < effects.Count && !string.IsNullOrWhiteSpace(effects[i]))
                {
                    text.text = bulletPrefix + effects[i];
                    // A negative timer delays the start. With an interval of 0.22, the third line
                    // starts 0.44 seconds after the first.
                    _effectStates[i].timer = -effectStartInterval * i;
                    _effectStates[i].active = true;
                    _effectStates[i].startPosition =
                        _effectStates[i].basePosition + Vector2.right * effectMoveDistance;
                    _effectStates[i].endPosition =
                        _effectStates[i].basePosition + Vector2.left * effectMoveDistance;
                    _effectStates[i].rectTransform.anchoredPosition = _effectStates[i].startPosition;
                    SetAlpha(text, 0f);
                }
                else
                {
                    _effectStates[i].active = false;
                    SetAlpha(text, 0f);
                }
            }
        }

        private void UpdateLevelUp()
        {
            if (levelUpText == null || !_levelUpState.active)
            {
                return;
            }

            _levelUpState.timer += Time.deltaTime;
            float rawT = Mathf.Clamp01(_levelUpState.timer / levelUpDuration);
            float smoothT = Smooth(rawT);
            _levelUpState.rectTransform.anchoredPosition =
                Vector2.LerpUnclamped(_levelUpState.startPosition, _levelUpState.endPosition, smoothT);
            SetAlpha(levelUpText, FadeInOut(_levelUpState.timer, levelUpDuration));

            // At the end of the duration the title is switched off and made fully transparent.
            if (rawT >= 1f)
            {
                _levelUpState.active = false;
                SetAlpha(levelUpText, 0f);
            }
        }

        private void UpdateEffects()
        {
            if (effectTexts == null || _effectStates == null)
            {
                return;
            }

            for (int i = 0; i < effectTexts.Length; i++)
            {
                TMP_Text text = effectTexts[i];

                if (text == null || !_effectStates[i].active)
                {
                    continue;
                }

                _effectStates[i].timer += Time.deltaTime;

                // While waiting, the line stays at its start position with alpha 0, as ShowEffects
                // left it.
                if (_effectStates[i].timer < 0f)
                {
                    continue;
                }

                float rawT = Mathf.Clamp01(_effectStates[i].timer / effectDuration);
                float smoothT = Smooth(rawT);
                _effectStates[i].rectTransform.anchoredPosition =
                    Vector2.LerpUnclamped(_effectStates[i].startPosition, _effectStates[i].endPosition, smoothT);

                SetAlpha(text, FadeInOut(_effectStates[i].timer, effectDuration));

                if (rawT >= 1f)
                {
                    _effectStates[i].active = false;
                    SetAlpha(text, 0f);
                }
            }
        }

        /// <summary>
        /// Smoothstep, 3t²−2t³, with zero slope at both ends. For example, 0.25 maps to 0.15625 and
        /// 0.5 maps to 0.5.
        /// </summary>
        private static float Smooth(float t)
        {
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// With the defaults and an effect lasting 1.15 seconds, alpha rises from 0 to 1 over 0–0.2
        /// s, holds at 1, then falls from 0.85 s to 1.15 s. If the two fades together exceed the
        /// duration, both are scaled down: a duration of 0.4 turns 0.2 and 0.3 into 0.16 and 0.24.
        /// </summary>
        private float FadeInOut(float elapsed, float duration)
        {
            float safeDuration = Mathf.Max(0.01f, duration);
            float fadeIn = Mathf.Min(Mathf.Max(0f, fadeInSeconds), safeDuration);
            float fadeOut = Mathf.Min(Mathf.Max(0f, fadeOutSeconds), safeDuration);

            if (fadeIn + fadeOut > safeDuration)
            {
                float compress = safeDuration / (fadeIn + fadeOut);
                fadeIn *= compress;
                fadeOut *= compress;
            }

            if (fadeIn > 0f && elapsed < fadeIn)
            {
                return Mathf.Clamp01(elapsed / fadeIn);
            }

            float fadeOutStart = safeDuration - fadeOut;

            if (fadeOut > 0f && elapsed > fadeOutStart)
            {
                return Mathf.Clamp01((safeDuration - elapsed) / fadeOut);
            }

            return 1f;
        }

        /// <summary>
        /// Only the alpha changes; the text keeps its RGB colour.
        /// </summary>
        private static void SetAlpha(TMP_Text text, float alpha)
        {
            Color color = text.color;
            color.a = Mathf.Clamp01(alpha);
            text.color = color;
        }

        /// <summary>
        /// Reuses a direct child with this name if one exists. Otherwise it creates one and parents
        /// it without keeping world position, so local layout values apply.
        /// </summary>
        private static RectTransform FindOrCreateRect(RectTransform parent, string objectName)
        {
            if (parent.Find(objectName) is RectTransform existingRect)
            {
                return existingRect;
            }

            GameObject obj = new GameObject(objectName, typeof(RectTransform));
            RectTransform rect = obj.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            return rect;
        }

        private static TMP_Text FindOrCreateText(
            RectTransform parent,
            string objectName,
            string text,
            float fontSize,
            Vector2 position,
            Vector2 size)
        {
            // A child with this name but no TMP_Text causes a new object with the same name to be
            // created alongside it.
            RectTransform rect = parent.Find(objectName) as RectTransform;
            TMP_Text tmpText = rect != null ? rect.GetComponent<TMP_Text>() : null;

            if (tmpText == null)
            {
                GameObject obj = new GameObject(
                    objectName,
                    typeof(RectTransform),
                    typeof(CanvasRenderer),
                    typeof(TextMeshProUGUI));

                rect = obj.GetComponent<RectTransform>();
                rect.SetParent(parent, false);
                tmpText = obj.GetComponent<TMP_Text>();
            }

            // Layout, text and size are reapplied even to reused objects, and the text starts
            // fully transparent.
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            tmpText.text = text;
            tmpText.fontSize = fontSize;
            tmpText.alignment = TextAlignmentOptions.Center;
            tmpText.raycastTarget = false;
            SetAlpha(tmpText, 0f);

            return tmpText;
        }
    }
}
