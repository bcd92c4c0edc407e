/*
 * Tracks a saved player level and the experience within it, fed by events from the drag-pull
 * controller. While the player pulls and auto-progress is allowed, Update adds a score once per
 * scoring interval: a bonus for near-optimal speed and for auto-progress, and penalties for fast
 * or manual dragging. Click boosts subtract a further penalty. When a pull completes, the
 * accumulated score becomes experience, with a minimum per pull, and may roll over into several
 * levels. Progress is then saved to PlayerPrefs and the level's settings are pushed to the pull
 * controller and click area, while a separately eased value drives the slider and level-ups are
 * reported to the level-up display.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System.Collections.Generic;

namespace ZENTAREN
{
    /// <summary>
    /// 引き抜き成功時に累積ポイントへ経験値を加算するレベルシステムです。
    /// </summary>
    public sealed class PullLevelController : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of every level-dependent setting, built by GetLevelProgression. It is used both
        /// to apply settings and to compare before and after a level-up when choosing which
        /// improvement lines to show.
        /// </summary>
        private struct LevelProgression
        {
            public int spriteCount;
            public float clickCooldown;
            public float minWidth;
            public float maxWidth;
            public float minWidthAdd;  // レベル1からの加算量
            public float maxWidthAdd;  // レベル1からの加算量
        }

        [SerializeField] private DragPullGameController controller;
        [SerializeField] private PullAutoProgressController autoProgressController;
        [SerializeField] private ClickBoostArea clickBoostArea;
        [SerializeField] private TMP_Text levelText;
        [SerializeField] private Slider experienceSlider;
        [SerializeField] private PullExperienceToastDisplay toastDisplay;
        [SerializeField] private PullLevelUpDisplay levelUpDisplay;
        [SerializeField, Min(1)] private int startLevel = 1;
        [SerializeField, Min(1f)] private float baseExperienceToNextLevel = 100f;
        /// <summary>
        /// The requirement multiplies by this factor per level. With the defaults, level 1 needs
        /// 100, level 2 needs 118, and level 3 needs about 139.24.
        /// </summary>
        [SerializeField, Min(1.01f)] private float experienceGrowthPerLevel = 1.18f;
        [SerializeField, Min(0.01f)] private float experienceGaugeFillSeconds = 1f;
        [SerializeField, Min(0.01f)] private float scoringIntervalSeconds = 0.3f;
        /// <summary>
        /// Floor on experience per pull, so a pull whose score went negative still earns this much.
        /// </summary>
        [SerializeField, Min(0f)] private float minimumExperiencePerPull = 5f;
        [SerializeField] private float optimalSpeedAdd = 8f;
        [SerializeField] private float autoProgressDragAdd = 6f;
        [SerializeField] private float clickProgressPenalty = 12f;
        [SerializeField] private float fastDragPenalty = 5f;
        [SerializeField] private float manualDragPenalty = 3f;
        [SerializeField] private string levelFormat = "Lv.{0}";
        [SerializeField, Min(1)] private int level1UnlockedPullSpriteCount = 2;
        /// <summary>
        /// One more pull sprite is unlocked every this many levels above level 1.
        /// </summary>
        [SerializeField, Min(1)] private int levelsPerAdditionalPullSprite = 1;
        [SerializeField, Min(0f)] private float level1ClickCooldownSeconds = 0.6f;
        [SerializeField, Min(0f)] private float minimumClickCooldownSeconds = 0.15f;
        [SerializeField, Min(0f)] private float clickCooldownReductionPerLevel = 0.03f;
        [SerializeField, Min(0.1f)] private float level1MinRandomImageWorldWidth = 1.8f;
        [SerializeField, Min(0.1f)] private float level1MaxRandomImageWorldWidth = 2.6f;
        [SerializeField, Min(0f)] private float minRandomImageWorldWidthAddPerLevel = 0.02f;
        [SerializeField, Min(0f)] private float maxRandomImageWorldWidthAddPerLevel = 0.05f;
        /// <summary>
        /// Upper caps for the growing width range; GetLevelProgression never returns widths above
        /// them.
        /// </summary>
        [SerializeField, Min(0.1f)] private float maxMinRandomImageWorldWidth = 2.8f;
        [SerializeField, Min(0.1f)] private float maxMaxRandomImageWorldWidth = 4.2f;
        [SerializeField] private string spriteUnlockEffectFormat = "引き抜き画像 +{0}";
        [SerializeField] private string clickCooldownEffectFormat = "クリック待ち時間 {0:0.##}秒 → {1:0.##}秒";
        [SerializeField] private string imageSizeEffectFormat = "画像サイズ {0:0.##}～{1:0.##}";
        [SerializeField] private string fallbackLevelUpEffectFormat = "Lv.{0} → Lv.{1}";

        /// <summary>
        /// The controller whose events are currently hooked. It is kept apart from the serialized
        /// field so that a changed reference can be detected and the old handlers removed.
        /// </summary>
        private DragPullGameController _subscribedController;
        private int _level;
        private float _experienceInLevel;
        /// <summary>
        /// Eased copy of _experienceInLevel that only the slider shows. It lags behind the real
        /// value and is reset to zero on each level-up so the bar refills from empty.
        /// </summary>
        private float _displayedExperienceInLevel;
        /// <summary>
        /// Score of the pull in progress. It can go negative and is cleared when the pull
        /// completes.
        /// </summary>
        private float _pullScore;
        private float _scoringTimer;
        /// <summary>
        /// Reused list that is cleared and refilled for each level-up message.
        /// </summary>
        private readonly List<string> _levelUpEffects = new List<string>();

        public int CurrentLevel => _level;

        /// <summary>
        /// Progress is loaded first so that the level is known before the UI and the level settings
        /// are applied. Subscribing to events is left to OnEnable.
        /// </summary>
        private void Awake()
        {
            LoadProgress();
            ResolveReferences();
            RefreshUi();
            ApplyLevelProgression();
        }

        private void OnEnable()
        {
            ResolveReferences();
            SubscribeController();
            RefreshUi();
            ApplyLevelProgression();
        }

        private void OnDisable()
        {
            UnsubscribeController();
        }

        /// <summary>
        /// References and the subscription are rechecked every frame, so a controller found or
        /// assigned later is still picked up.
        /// </summary>
        private void Update()
        {
            ResolveReferences();
            SubscribeController();
            UpdateExperienceGauge();

            // The timer is reset whenever scoring stops, so a partial interval never carries over
            // into the next pull.
            if (controller == null || !controller.CanAutoProgress())
            {
                _scoringTimer = 0f;
                return;
            }

            if (!controller.IsPlayerPulling)
            {
                _scoringTimer = 0f;
                return;
            }

            float interval = Mathf.Max(0.01f, scoringIntervalSeconds);
            _scoringTimer += Time.deltaTime;

            // A long frame can produce several ticks. For example, with a deltaTime of 0.7 and an
            // interval of 0.3 there are two ticks, and 0.1 remains for the next frame.
            while (_scoringTimer >= interval)
            {
                _scoringTimer -= interval;
                AddSustainedPullScore();
            }
        }

        /// <summary>
        /// Fills only fields that are still null. The controller, auto-progress and toast
        /// components are looked up on this GameObject, while the click area and level-up display
        /// are searched scene-wide, including inactive objects.
        /// </summary>
        private void ResolveReferences()
        {
            if (controller == null)
            {
                controller = GetComponent<DragPullGameController>();
            }

            if (autoProgressController == null)
            {
                autoProgressController = GetComponent<PullAutoProgressController>();
            }

            if (clickBoostArea == null)
            {
                clickBoostArea = Object.FindAnyObjectByType<ClickBoostArea>(FindObjectsInactive.Include);
            }

            if (toastDisplay == null)
            {
                toastDisplay = GetComponent<PullExperienceToastDisplay>();
            }

            if (levelUpDisplay == null)
            {
                levelUpDisplay = Object.FindAnyObjectByType<PullLevelUpDisplay>(FindObjectsInactive.Include);
            }
        }

        /// <summary>
        /// Returns early when already hooked to the same controller, so handlers are never attached
        /// twice. Otherwise it detaches from the old controller before attaching to the new one.
        /// </summary>
        private void SubscribeController()
        {
            if (controller == _subscribedController)
            {
                return;
            }

            UnsubscribeController();
            _subscribedController = controller;

            if (_subscribedController != null)
            {
                _subscribedController.PullCompleted += HandlePullCompleted;
                _subscribedController.ClickBoostApplied += HandleClickBoostApplied;
            }
        }

        private void UnsubscribeController()
        {
            if (_subscribedController == null)
            {
                return;
            }

            _subscribedController.PullCompleted -= HandlePullCompleted;
            _subscribedController.ClickBoostApplied -= HandleClickBoostApplied;
            _subscribedController = null;
        }

        /// <summary>
        /// One scoring tick. Negative settings count as zero. With the defaults, a speed bonus of
        /// 0.5 during auto-progress gives 8×0.5+6 = 10. A fast manual drag with no bonus gives -5-3
        /// = -8.
        /// </summary>
        private void AddSustainedPullScore()
        {
            float score = 0f;

            if (controller.HasPullSpeedSample)
            {
                score += Mathf.Max(0f, optimalSpeedAdd) * Mathf.Clamp01(controller.CurrentOptimalSpeedBonus01);

                if (controller.LastPullSpeed >= controller.FastDragExpressionSpeedThreshold)
                {
                    score -= Mathf.Max(0f, fastDragPenalty);
                }
            }

            // A missing auto-progress component counts as manual dragging and takes the penalty.
            if (autoProgressController != null && autoProgressController.IsProgressing)
            {
                score += Mathf.Max(0f, autoProgressDragAdd);
            }
            else
            {
                score -= Mathf.Max(0f, manualDragPenalty);
            }

            _pullScore += score;
            toastDisplay?.ShowScore(score);
        }

        private void HandleClickBoostApplied()
        {
            float penalty = Mathf.Max(0f, clickProgressPenalty);
            _pullScore -= penalty;
            toastDisplay?.ShowScore(-penalty);
        }

        /// <summary>
        /// Converts the pull's score into experience, so a score of -20 still yields 5 with the
        /// defaults. Both the score and the timer are cleared so the next pull starts fresh.
        /// </summary>
        private void HandlePullCompleted()
        {
            float earnedExperience = Mathf.Max(minimumExperiencePerPull, _pullScore);
            AddExperience(earnedExperience);

            toastDisplay?.ShowExperience(earnedExperience);

            _pullScore = 0f;
            _scoringTimer = 0f;
        }

        /// <summary>
        /// Negative amounts are clamped to zero. The previous progression is captured before the
        /// level changes so ShowLevelUp can compare against it.
        /// </summary>
        private void AddExperience(float amount)
        {
            float gainedExperience = Mathf.Max(0f, amount);

            int previousLevel = _level;
            LevelProgression previousProgression = GetLevelProgression(previousLevel);

            autoProgressController?.ReduceLongRestResumeRate(gainedExperience);

            _experienceInLevel += gainedExperience;

            // The requirement is re-read on each pass because it depends on _level. With the
            // defaults, level 1 holding 90 and gaining 140 gives 230. Subtracting 100 reaches
            // level 2 with 130, then subtracting 118 reaches level 3 with 12, which is below
            // 139.24, so the loop stops.
            while (_experienceInLevel >= GetRequiredExperienceForCurrentLevel())
            {
                _experienceInLevel -= GetRequiredExperienceForCurrentLevel();
                _level += 1;
                _displayedExperienceInLevel = 0f;
            }

            // The UI and settings are updated and saved before the level-up display is shown for
            // the new level.
            RefreshUi();
            ApplyLevelProgression();
            SaveProgress();

            if (_level > previousLevel)
            {
                ShowLevelUp(previousLevel, previousProgression, _level, GetLevelProgression(_level));
            }
        }

        /// <summary>
        /// Sets the level directly, with a minimum of 1, and clamps both experience values to the
        /// new requirement. The clamp is inclusive, so a value equal to the requirement only rolls
        /// over on the next gain.
        /// </summary>
        public void SetLevelForDebug(int level)
        {
            _level = Mathf.Max(1, level);
            float required = GetRequiredExperienceForCurrentLevel();
            _experienceInLevel = Mathf.Clamp(_experienceInLevel, 0f, required);
            _displayedExperienceInLevel = Mathf.Clamp(_displayedExperienceInLevel, 0f, required);
            RefreshUi();
            ApplyLevelProgression();
            SaveProgress();
        }

        public void AddLevelForDebug(int amount)
        {
            SetLevelForDebug(_level + amount);
        }

        /// <summary>
        /// Returns the in-memory state to startLevel and reapplies the level settings. The
        /// PlayerPrefs values stay as they are until the next SaveProgress.
        /// </summary>
        public void ResetSavedProgressForRuntime()
        {
            _level = Mathf.Max(1, startLevel);
            _experienceInLevel = 0f;
            _displayedExperienceInLevel = 0f;
            _pullScore = 0f;
            _scoringTimer = 0f;
            RefreshUi();
            ApplyLevelProgression();
        }

        /// <summary>
        /// Preview that leaves the real level unchanged. It pretends to jump 1 to 3 levels ahead,
        /// because Random.Range with integers excludes the upper bound.
        /// </summary>
        public void PlayLevelUpTest()
        {
            ResolveReferences();

            if (levelUpDisplay == null)
            {
                return;
            }

            int previousLevel = Mathf.Max(1, _level);
            int currentLevel = previousLevel + UnityEngine.Random.Range(1, 4);
            LevelProgression previousProgression = GetLevelProgression(previousLevel);
            LevelProgression currentProgression = GetLevelProgression(currentLevel);

            _levelUpEffects.Clear();

            List<string> pool = new List<string>();
            pool.Add(FormatEffect(spriteUnlockEffectFormat,
                Mathf.Max(1, currentProgression.spriteCount - previousProgression.spriteCount)));
            pool.Add(FormatEffect(clickCooldownEffectFormat,
                previousProgression.clickCooldown,
                currentProgression.clickCooldown));
            pool.Add(FormatEffect(imageSizeEffectFormat,
                currentProgression.minWidth,
                currentProgression.maxWidth));
            pool.Add(FormatEffect(fallbackLevelUpEffectFormat,
                previousLevel,
                currentLevel));

            // Draws between 1 and 4 lines at random without replacement. Blank strings are
            // discarded but still use up a draw, so fewer lines than count may result.
            int count = UnityEngine.Random.Range(1, pool.Count + 1);

            while (_levelUpEffects.Count < count && pool.Count > 0)
            {
                int index = UnityEngine.Random.Range(0, pool.Count);

                if (!string.IsNullOrWhiteSpace(pool[index]))
                {
                    _levelUpEffects.Add(pool[index]);
                }

                pool.RemoveAt(index);
            }

            levelUpDisplay.ShowLevelUp(currentLevel, _levelUpEffects);
        }

        /// <summary>
        /// The requirement is base × growth^(level−1), with growth at least 1.01 and a result of at
        /// least 1.
        /// </summary>
        private float GetRequiredExperienceForCurrentLevel()
        {
            float growth = Mathf.Max(1.01f, experienceGrowthPerLevel);
            return Mathf.Max(1f, baseExperienceToNextLevel * Mathf.Pow(growth, Mathf.Max(0, _level - 1)));
        }

        private const string LevelSaveKey = "ZENTAREN.Save.Level";
        private const string ExperienceSaveKey = "ZENTAREN.Save.ExperienceInLevel";

        /// <summary>
        /// A missing stored level falls back to startLevel, and any stored level is at least 1. The
        /// stored experience is clamped to [0, requirement], and the displayed value is set equal
        /// to it so the gauge does not animate at startup.
        /// </summary>
        private void LoadProgress()
        {
            _level = Mathf.Max(1, PlayerPrefs.GetInt(LevelSaveKey, Mathf.Max(1, startLevel)));
            float required = GetRequiredExperienceForCurrentLevel();
            _experienceInLevel = Mathf.Clamp(PlayerPrefs.GetFloat(ExperienceSaveKey, 0f), 0f, required);
            _displayedExperienceInLevel = _experienceInLevel;
        }

        private void SaveProgress()
        {
            PlayerPrefs.SetInt(LevelSaveKey, Mathf.Max(1, _level));
            PlayerPrefs.SetFloat(ExperienceSaveKey, Mathf.Max(0f, _experienceInLevel));
            // Writes the preferences out immediately instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Each target is updated only if it is present. Width is passed as the growth since level
        /// 1, not as absolute widths.
        /// </summary>
        private void ApplyLevelProgression()
        {
            LevelProgression progression = GetLevelProgression(_level);

            if (controller != null)
            {
                controller.SetSelectablePullSpriteCount(progression.spriteCount);
                controller.SetCustomImageWorldWidthLevelAdd(progression.minWidthAdd, progression.maxWidthAdd);
            }

            if (clickBoostArea != null)
            {
                clickBoostArea.SetClickCooldownSeconds(progression.clickCooldown);
            }
        }

        /// <summary>
        /// With the defaults at level 5: levelsAboveFirst is 4, giving 6 sprites (capped by
        /// TotalPullSpriteCount when it is above 0). Min width is 1.88, max width is 2.8 and the
        /// cooldown is 0.48. The cooldown reaches its 0.15 floor at level 16, max width hits 4.2 at
        /// level 33, and min width hits 2.8 at level 51.
        /// </summary>
        private LevelProgression GetLevelProgression(int level)
        {
            int levelsAboveFirst = Mathf.Max(0, level - 1);
            int unlockSteps = levelsAboveFirst / Mathf.Max(1, levelsPerAdditionalPullSprite);
            int unlockedSpriteCount = level1UnlockedPullSpriteCount + unlockSteps;

            if (controller != null && controller.TotalPullSpriteCount > 0)
            {
                unlockedSpriteCount = Mathf.Min(unlockedSpriteCount, controller.TotalPullSpriteCount);
            }

            float minWidth = Mathf.Min(
                maxMinRandomImageWorldWidth,
                level1MinRandomImageWorldWidth + minRandomImageWorldWidthAddPerLevel * levelsAboveFirst);
            float maxWidth = Mathf.Min(
                maxMaxRandomImageWorldWidth,
                level1MaxRandomImageWorldWidth + maxRandomImageWorldWidthAddPerLevel * levelsAboveFirst);

            // Min and max are reordered in case the caps cross them. The additions are measured
            // from the level 1 widths and never go negative.
            return new LevelProgression
            {
                spriteCount = Mathf.Max(1, unlockedSpriteCount),
                clickCooldown = Mathf.Max(
                    minimumClickCooldownSeconds,
                    level1ClickCooldownSeconds - clickCooldownReductionPerLevel * levelsAboveFirst),
                minWidth = Mathf.Min(minWidth, maxWidth),
                maxWidth = Mathf.Max(minWidth, maxWidth),
                minWidthAdd = Mathf.Max(0f, minWidth - level1MinRandomImageWorldWidth),
                maxWidthAdd = Mathf.Max(0f, maxWidth - level1MaxRandomImageWorldWidth)
            };
        }

        /// <summary>
        /// Adds one line for each setting that improved between the two snapshots: sprites,
        /// cooldown and width. If none improved, the level-change line is used instead.
        /// </summary>
        private void ShowLevelUp(int previousLevel, LevelProgression previousProgression, int currentLevel, LevelProgression currentProgression)
        {
            if (levelUpDisplay == null)
            {
                return;
            }

            _levelUpEffects.Clear();

            if (currentProgression.spriteCount > previousProgression.spriteCount)
            {
                _levelUpEffects.Add(FormatEffect(spriteUnlockEffectFormat,
                    currentProgression.spriteCount - previousProgression.spriteCount));
            }

            if (currentProgression.clickCooldown < previousProgression.clickCooldown)
            {
                _levelUpEffects.Add(FormatEffect(clickCooldownEffectFormat,
                    previousProgression.clickCooldown,
                    currentProgression.clickCooldown));
            }

            if (currentProgression.maxWidth > previousProgression.maxWidth ||
                currentProgression.minWidth > previousProgression.minWidth)
            {
                _levelUpEffects.Add(FormatEffect(imageSizeEffectFormat,
                    currentProgression.minWidth,
                    currentProgression.maxWidth));
            }

            if (_levelUpEffects.Count <= 0)
            {
                _levelUpEffects.Add(FormatEffect(fallbackLevelUpEffectFormat, previousLevel, currentLevel));
            }

            levelUpDisplay.ShowLevelUp(currentLevel, _levelUpEffects);
        }

        /// <summary>
        /// A blank format yields an empty string, which the callers skip. A malformed format falls
        /// back to the raw format text instead of throwing.
        /// </summary>
        private static string FormatEffect(string format, params object[] args)
        {
            if (string.IsNullOrWhiteSpace(format))
            {
                return string.Empty;
            }

            try
            {
                return string.Format(format, args);
            }
            catch (System.FormatException)
            {
                return format;
            }
        }

        /// <summary>
        /// The slider shows the eased value, not the real experience, so the fill animation in
        /// UpdateExperienceGauge keeps running after a refresh.
        /// </summary>
        private void RefreshUi()
        {
            if (levelText != null)
            {
                levelText.text = string.Format(levelFormat, _level);
            }

            if (experienceSlider == null)
            {
                return;
            }

            float required = GetRequiredExperienceForCurrentLevel();
            experienceSlider.minValue = 0f;
            experienceSlider.maxValue = required;
            experienceSlider.wholeNumbers = false;
            experienceSlider.SetValueWithoutNotify(Mathf.Clamp(_displayedExperienceInLevel, 0f, required));
        }

        private void UpdateExperienceGauge()
        {
            if (experienceSlider == null)
            {
                return;
            }

            float required = GetRequiredExperienceForCurrentLevel();
            experienceSlider.minValue = 0f;
            experienceSlider.maxValue = required;
            experienceSlider.wholeNumbers = false;

            // The rate scales with the requirement, so a full bar always takes
            // experienceGaugeFillSeconds. For example, with a requirement of 118 and 1 second, a
            // gap of 59 closes in 0.5 seconds.
            float gaugeFillPerSecond = required / Mathf.Max(0.01f, experienceGaugeFillSeconds);
            _displayedExperienceInLevel = Mathf.MoveTowards(
                _displayedExperienceInLevel,
                _experienceInLevel,
                gaugeFillPerSecond * Time.deltaTime);

            experienceSlider.SetValueWithoutNotify(Mathf.Clamp(_displayedExperienceInLevel, 0f, required));
        }
    }
}
