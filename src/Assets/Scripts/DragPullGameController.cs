/*
 * Runs a pull-out minigame. A sprite starts with its top above a horizontal world line, and the
 * player drags it downward, clicks for eased bursts of progress, or an outside caller pushes it
 * with auto-progress. Drag distance is divided by a resistance that grows with how wide the
 * sprite's visible pixels are at the line. Once the sprite's top reaches the line, or its offset
 * reaches the pull limit, it falls with acceleration, and after it leaves the screen the next
 * sprite is picked and sized. Each LateUpdate advances the fall and the click progress, then
 * writes the Live2D parameter overrides and updates the speed gauge UI. A gesture is expected to
 * be BeginPull, then repeated MovePulledImage calls, then EndPull.
 */
using System.Collections.Generic;
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace ZENTAREN
{
    /// <summary>
    /// The high execution order makes this component's LateUpdate run after scripts with lower
    /// order values. The parameter values it writes each frame therefore come later in the frame
    /// than theirs.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class DragPullGameController : MonoBehaviour
    {
        [SerializeField] private string pngFolder = "Assets/Art/PNG";
        [SerializeField] private bool autoUpdatePullSpritesFromPngFolder;
        /// <summary>
        /// Null entries are dropped when this array is copied into _runtimeSprites. Order matters,
        /// because random selection only draws from the first selectablePullSpriteCount entries.
        /// </summary>
        [SerializeField] private Sprite[] pullSprites;
        /// <summary>
        /// This caps random selection to the first N runtime sprites. GetSelectablePullSpriteCount
        /// clamps it to [1, sprite count], so the default of 999 means every loaded sprite.
        /// </summary>
        [SerializeField]
        [Min(1f)] private int selectablePullSpriteCount = 999;
        /// <summary>
        /// These are per-sprite world-width ranges, matched by sprite reference in FindSizeSetting.
        /// A sprite with no entry falls back to imageWorldWidth plus the level adds.
        /// </summary>
        [SerializeField]
        private PullSpriteSizeSetting[] pullSpriteSizeSettings;
        /// <summary>
        /// This width is used when a sprite has no size setting, and whenever
        /// _currentImageWorldWidth has not been set yet.
        /// </summary>
        [SerializeField]
        [Min(0.1f)] private float imageWorldWidth = 3.2f;
        /// <summary>
        /// Non-negative weights over 0..1 for the lerp factor between a sprite's minimum and
        /// maximum width. The default flat curve gives a uniform choice.
        /// SampleImageSizeProbability01 treats negative values as zero.
        /// </summary>
        [SerializeField]
        private AnimationCurve imageSizeProbabilityCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeField] private SpriteRenderer pulledSpriteRenderer;
        [SerializeField] private Transform pulledSpriteTransform;
        /// <summary>
        /// World Y where the bottom edge of the scaled sprite sits when the pull offset is zero.
        /// </summary>
        [SerializeField] private float initialBottomWorldY;
        /// <summary>
        /// This is a lower bound on how far the sprite can be pulled. GetPullDistanceLimit raises
        /// it when the sprite's part above the line needs more distance.
        /// </summary>
        [SerializeField] private float maxPullDistance = 7.6f;
        /// <summary>
        /// Converts the pointer delta, in screen pixels, into world units. Values below 1 are
        /// treated as 1 in MovePulledImage.
        /// </summary>
        [SerializeField] private float pixelsPerWorldUnit = 100f;
        [SerializeField] private Vector3 startPosition = new Vector3(0f, 0f, 0.5f);
        /// <summary>
        /// A falling sprite is replaced once its top edge drops to or below this world Y.
        /// </summary>
        [SerializeField] private float fallOffscreenTopWorldY = -6f;
        [SerializeField] private float fallInitialSpeed = 1.5f;
        [SerializeField] private float fallAcceleration = 18f;
        /// <summary>
        /// Slack used in two places: the pulled-out test against the line, and the test against the
        /// offset limit. Either one starts the fall.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float pullCompletionTolerance = 0.08f;
        [SerializeField]
        [Min(0f)] private float pullDistancePadding = 0.25f;
        /// <summary>
        /// Resistance is this base plus the normalized visible width times
        /// pullResistanceByAlphaWidth. For a width ratio of 0.5 with the defaults, that is 1 + 0.5
        /// × 2.5 = 2.25.
        /// </summary>
        [SerializeField]
        [Min(0.01f)] private float pullBaseResistance = 1f;
        [SerializeField]
        [Min(0f)] private float pullResistanceByAlphaWidth = 2.5f;
        /// <summary>
        /// A drop in resistance of at least this size between two consecutive moving samples turns
        /// momentum on. While momentum is on, resistance is divided by
        /// pullMomentumResistanceDivider.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float pullMomentumDropThreshold = 0.35f;
        [SerializeField]
        [Min(1f)] private float pullMomentumResistanceDivider = 2f;
        /// <summary>
        /// A drag that keeps resistance at or above this threshold for
        /// pullHighResistanceRequiredTime of moving frames earns a permanent relief step when it
        /// ends.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float pullHighResistanceThreshold = 2.8f;
        [SerializeField]
        [Min(0f)] private float pullHighResistanceRequiredTime = 0.15f;
        /// <summary>
        /// Each qualifying drag subtracts another step from the resistance of the current sprite,
        /// capped at the maximum. The total relief is cleared when a new sprite is selected.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float pullResistanceReliefPerDrag = 0.25f;
        [SerializeField]
        [Min(0f)] private float pullResistanceReliefMax = 1.5f;
        /// <summary>
        /// Downward speed, in world units per second before resistance, that earns the full speed
        /// bonus. The bonus stays full within the full-bonus range and fades to zero at the
        /// tolerance.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float optimalPullSpeed = 8f;
        [SerializeField]
        [Min(0f)] private float optimalPullSpeedFullBonusRange = 2f;
        [SerializeField]
        [Min(0.01f)] private float optimalPullSpeedTolerance = 8f;
        /// <summary>
        /// Resistance is divided by a value lerped from 1 to this divider by the speed bonus. A
        /// full bonus with the default divides resistance by 1.8.
        /// </summary>
        [SerializeField]
        [Min(1f)] private float optimalPullSpeedResistanceDivider = 1.8f;
        /// <summary>
        /// The fast-drag expression starts only when the speed text state is FAST and the raw speed
        /// is at least this value. It lingers for the hold time after those conditions stop.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float fastDragExpressionSpeedThreshold = 16f;
        [SerializeField]
        [Min(0f)] private float fastDragExpressionHoldSeconds = 0.35f;
        /// <summary>
        /// Each click adds this world distance to any distance left over. The total is applied
        /// after the delay, eased over the duration, and ignores resistance.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float clickProgressDistance = 1.5f;
        [SerializeField]
        [Min(0f)] private float clickProgressDelaySeconds = 0.7f;
        [SerializeField]
        [Min(0f)] private float clickProgressDuration = 0.35f;
        [SerializeField]
        private AnimationCurve clickProgressEaseCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField]
        [Min(0f)] private float clickHoldExpressionSeconds = 2f;
        /// <summary>
        /// Two Live2D parameters are shaken by a damped cosine after a click. When either of them
        /// is the drag reaction parameter, the live reaction value is used as its base instead of
        /// the value captured at click time.
        /// </summary>
        [SerializeField] private string clickShakePrimaryParameterId = "Param";
        [SerializeField] private string clickShakeSecondaryParameterId = "Param4";
        [SerializeField] private float clickShakePrimaryAmplitude = -10f;
        [SerializeField] private float clickShakeSecondaryAmplitude = -12f;
        [SerializeField]
        [Min(0f)] private float clickShakeDelaySeconds = 0.7f;
        [SerializeField]
        [Min(0f)] private float clickShakeDuration = 0.75f;
        [SerializeField]
        [Min(0f)] private float clickShakeFrequency = 18f;
        [SerializeField]
        [Min(0f)] private float clickShakeDamping = 5f;
        /// <summary>
        /// When left unassigned, the slider and text are searched for by object name in
        /// ResolveSpeedBonusUi.
        /// </summary>
        [SerializeField] private Slider speedBonusSlider;
        [SerializeField] private TMP_Text speedStateText;
        [SerializeField] private RectTransform speedDisplayRoot;
        /// <summary>
        /// Needed only to pick the camera for the screen-to-local conversion when the display
        /// follows the pointer. Overlay canvases use no camera.
        /// </summary>
        [SerializeField] private Canvas speedDisplayCanvas;
        [SerializeField] private bool speedDisplayFollowsPointer = true;
        [SerializeField] private Vector2 speedDisplayPointerOffset = new Vector2(120f, 80f);
        [SerializeField] private Live2DExpressionPatternController expressionController;
        [SerializeField] private Live2DBreathRuntimeController breathController;
        [SerializeField] private SpriteMotionTrailEmitter pulledImageMotionTrail;
        [SerializeField] private CubismModel live2DModel;
        [SerializeField]
        [Min(0f)] private float fallBreathAmplitude = 0.85f;
        /// <summary>
        /// FormerlySerializedAs lets data saved under the listed name load into this field.
        /// </summary>
        [FormerlySerializedAs("fallBreathCycleSeconds")]
        [SerializeField]
        [Min(0.01f)] private float fallBreathSpeedMultiplier = 2.5f;
        [SerializeField]
        [Min(0f)] private float fallBreathReturnSeconds = 2.5f;
        [SerializeField] private bool enableFallMotionBlur = true;
        [SerializeField]
        [Min(0f)] private float fallMotionBlurSeconds = 0.35f;
        [SerializeField] private bool enableClickProgressMotionBlur = true;
        [SerializeField]
        [Min(0f)] private float clickProgressMotionBlurSeconds = 0.5f;
        [SerializeField] private string noSpeedText = "-";
        [SerializeField] private string slowSpeedText = "SLOW";
        [SerializeField] private string goodSpeedText = "GOOD";
        [SerializeField] private string fastSpeedText = "FAST";
        [SerializeField]
        [Min(0f)] private float speedBonusDisplaySmoothing = 10f;
        /// <summary>
        /// The speed text shows GOOD whenever the speed bonus is at or above this value, whichever
        /// side of the optimal speed the player is on.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)] private float goodSpeedTextThreshold = 0.55f;
        /// <summary>
        /// A new speed text state must be requested for this long in a row before it replaces the
        /// shown one.
        /// </summary>
        [SerializeField]
        [Min(0f)] private float speedStateHoldTime = 0.18f;
        /// <summary>
        /// The Live2D parameter that receives the sprite's visible width at the line, mapped onto
        /// the parameter's own minimum and maximum.
        /// </summary>
        [SerializeField] private string alphaWidthParameterId = "Param7";
        [SerializeField] private string pullActivityParameterId = "Param8";
        /// <summary>
        /// While pulling, this parameter snaps to the active value. At rest it moves back at the
        /// return speed, or at the fast return speed once the pull is completed.
        /// </summary>
        [SerializeField] private float pullActivityActiveValue = 30f;
        [SerializeField] private float pullActivityRestValue = -30f;
        [SerializeField]
        [Min(0f)] private float pullActivityReturnSpeed = 45f;
        [SerializeField]
        [Min(0f)] private float pullActivityFastReturnSpeed = 240f;
        /// <summary>
        /// While dragging, this parameter moves toward the pull value. On release it swings to the
        /// overshoot value and then returns to the rest value, each phase with its own speed per
        /// second.
        /// </summary>
        [SerializeField] private string dragReactionParameterId = "Param4";
        [SerializeField] private float dragReactionRestValue;
        [SerializeField] private float dragReactionPullValue = -15f;
        [SerializeField] private float dragReactionReleaseOvershootValue = 5f;
        [SerializeField]
        [Min(0f)] private float dragReactionPullSpeed = 90f;
        [SerializeField]
        [Min(0f)] private float dragReactionReturnSpeed = 45f;
        [SerializeField]
        [Min(0f)] private float dragReactionOvershootSpeed = 120f;
        /// <summary>
        /// The sampling line. Both the visible width and the pulled-out test use this world Y.
        /// </summary>
        [SerializeField] private float alphaWidthWorldLineY;
        [SerializeField] private bool invertAlphaWidthValue;
        /// <summary>
        /// The number of texture rows around the line that are sampled. The widest of those rows is
        /// used.
        /// </summary>
        [SerializeField]
        [Min(1)] private int alphaWidthSampleLineThickness = 1;
        /// <summary>
        /// Pixels with alpha at or below round(threshold × 255) count as transparent. The default
        /// of 0.01 gives 3, so alpha values 0 through 3 are ignored.
        /// </summary>
        [SerializeField]
        [Range(0f, 1f)] private float alphaThreshold = 0.01f;
        /// <summary>
        /// When set, the width parameter uses world width divided by the largest world width any
        /// sprite can reach. Otherwise it uses the raw per-sprite ratio.
        /// </summary>
        [SerializeField] private bool normalizeAlphaWidthByMaximumPullSpriteSize = true;

        /// <summary>
        /// Rebuilt from pullSprites by LoadPullSprites. Every index used by the public sprite
        /// methods refers to this list.
        /// </summary>
        private readonly List<Sprite> _runtimeSprites = new List<Sprite>();
        /// <summary>
        /// One width ratio per texture row, keyed by sprite. Entries are only added, so each
        /// sprite's pixels are read at most once for the lifetime of this component.
        /// </summary>
        private readonly Dictionary<Sprite, float[]> _alphaWidthRatiosBySprite = new Dictionary<Sprite, float[]>();

        private CubismParameter _alphaWidthParameter;
        private CubismParameter _pullActivityParameter;
        private CubismParameter _dragReactionParameter;
        private CubismParameter _clickShakePrimaryParameter;
        private CubismParameter _clickShakeSecondaryParameter;
        private string _clickShakePrimaryResolvedId;
        private string _clickShakeSecondaryResolvedId;
        private Live2DParameterRuntimeDriver _parameterDriver;
        private bool _hasAlphaWidthParameterValue;
        private float _alphaWidthParameterValue;
        private float _pullActivityTargetValue;
        /// <summary>
        /// Current eased value of the drag reaction parameter. Click shake reads it as the base
        /// when it shares that parameter.
        /// </summary>
        private float _dragReactionValue;
        private float _dragReactionTargetValue;
        /// <summary>
        /// 0 means returning to rest, 1 means pulling, 2 means overshooting after release. The mode
        /// picks the speed in UpdateDragReactionParameter.
        /// </summary>
        private int _dragReactionMode;
        private bool _hadDragReactionPullThisGesture;
        private bool _playedDragExpressionThisGesture;
        private bool _fastDragExpressionActive;
        /// <summary>
        /// Starts true so nothing can be pulled until SelectRandomSprite succeeds. It stays true
        /// when no sprite or renderer is available.
        /// </summary>
        private bool _pullCompleted = true;
        private bool _newPullsAllowed = true;
        private bool _speedDisplayVisible = true;
        private bool _hasSelectedInitialSprite;
        /// <summary>
        /// Set in Awake so that the OnEnable immediately following it does not pick a second
        /// sprite.
        /// </summary>
        private bool _spriteSelectedInAwake;
        /// <summary>
        /// Zero at rest and negative as the sprite is pulled down, clamped to [-limit, 0]. It is
        /// added to the resting Y in ApplyPulledSpritePosition.
        /// </summary>
        private float _currentPullOffsetY;
        private float _dragStartPullOffsetY;
        private float _dragMaxDownDeltaY;
        /// <summary>
        /// The most negative drag delta already converted into movement. Only drag beyond this
        /// point moves the sprite, so moving back up and down again adds nothing.
        /// </summary>
        private float _lastDragDownDeltaY;
        private float _lastPullResistance;
        private float _highResistanceDragTime;
        /// <summary>
        /// Accumulated relief subtracted in CalculatePullResistance. It persists across gestures on
        /// the same sprite.
        /// </summary>
        private float _pullResistanceRelief;
        private float _optimalSpeedBonus01;
        /// <summary>
        /// The raw 0..1 gauge from the last moving frame. _displayedSpeedBonus01 eases toward it
        /// for the slider.
        /// </summary>
        private float _speedGauge01;
        private float _displayedSpeedBonus01;
        private float _lastPullSpeed;
        private float _speedStateHoldTimer;
        private float _fastDragExpressionHoldTimer;
        /// <summary>
        /// 0 means no speed, 1 SLOW, 2 GOOD, 3 FAST, matching the switch in SetSpeedState.
        /// </summary>
        private int _speedState;
        /// <summary>
        /// This index persists until cleared. The one-shot debug index below takes priority over it
        /// and is consumed by the next selection.
        /// </summary>
        private int _forcedPullSpriteIndex = -1;
        private int _debugNextPullSpriteIndex = -1;
        private float _debugNextImageWorldWidth = -1f;
        private bool _hasLastPullResistance;
        private bool _hasPullMomentum;
        private bool _hadSustainedHighResistanceThisDrag;
        private bool _hasPullSpeedSample;
        private bool _isPlayerPulling;
        private bool _isFalling;
        private bool _autoProgressActive;
        private bool _wasPullProgressActive;
        private float _fallSpeed;
        /// <summary>
        /// Total distance of the current click burst. A value above zero also keeps
        /// IsPullProgressActive true.
        /// </summary>
        private float _clickProgressTotalDistance;
        private float _clickProgressAppliedDistance;
        private float _clickProgressElapsed;
        private float _clickProgressDelayRemaining;
        private bool _clickProgressEffectTriggered;
        private bool _clickShakeActive;
        private float _clickShakeElapsed;
        private float _clickShakePrimaryBaseValue;
        private float _clickShakeSecondaryBaseValue;
        /// <summary>
        /// Zero until the first selection. CurrentImageWorldWidth falls back to imageWorldWidth
        /// while it is zero.
        /// </summary>
        private float _currentImageWorldWidth;
        private float _customImageMinWorldWidthLevelAdd;
        private float _customImageMaxWorldWidthLevelAdd;

        public bool IsPlayerPulling => _isPlayerPulling;
        public bool IsFalling => _isFalling;
        /// <summary>
        /// True while the player is pulling, auto-progress is on, or click distance is pending.
        /// UpdatePullProgressRestExpression watches this for a true-to-false change.
        /// </summary>
        public bool IsPullProgressActive => _isPlayerPulling || _autoProgressActive || _clickProgressTotalDistance > 0f;
        public bool HasPullSpeedSample => _hasPullSpeedSample;
        public float CurrentOptimalSpeedBonus01 => _optimalSpeedBonus01;
        public float LastPullSpeed => _lastPullSpeed;
        public float FastDragExpressionSpeedThreshold => fastDragExpressionSpeedThreshold;
        public float CurrentPullOffsetY => _currentPullOffsetY;
        public Sprite CurrentPullSprite => pulledSpriteRenderer != null ? pulledSpriteRenderer.sprite : null;
        public int TotalPullSpriteCount => _runtimeSprites.Count;
        public int SelectablePullSpriteCount => GetSelectablePullSpriteCount();
        public float CurrentImageWorldWidth => _currentImageWorldWidth > 0f ? _currentImageWorldWidth : imageWorldWidth;
        /// <summary>
        /// Position of the current width inside the current sprite's range, from 0 at the minimum
        /// to 1 at the maximum. It returns 0 when the range has collapsed to a single width.
        /// </summary>
        public float CurrentImageSize01
        {
            get
            {
                GetImageWorldWidthRange(CurrentPullSprite, out float min, out float max);
                return Mathf.Approximately(min, max) ? 0f : Mathf.InverseLerp(min, max, CurrentImageWorldWidth);
            }
        }

        public event System.Action PullCompleted;
        public event System.Action ClickBoostApplied;
        public event System.Action ClickProgressStarted;

        /// <summary>
        /// Values below 1 become 1. The upper clamp to the loaded sprite count happens later, when
        /// the value is read.
        /// </summary>
        public void SetSelectablePullSpriteCount(int count)
        {
            selectablePullSpriteCount = Mathf.Max(1, count);
        }

        /// <summary>
        /// Negative adds become zero. Both adds are applied on top of every sprite's range in
        /// GetImageWorldWidthRange, so they also change the width normalization for the current
        /// sprite right away.
        /// </summary>
        public void SetCustomImageWorldWidthLevelAdd(float minAdd, float maxAdd)
        {
            _customImageMinWorldWidthLevelAdd = Mathf.Max(0f, minAdd);
            _customImageMaxWorldWidthLevelAdd = Mathf.Max(0f, maxAdd);
        }

        /// <summary>
        /// Each of these accessors rebuilds _runtimeSprites first, so they return current results
        /// even before Awake has run.
        /// </summary>
        public int GetPullSpriteCountForDebug()
        {
            LoadPullSprites();
            return _runtimeSprites.Count;
        }

        public string GetPullSpriteNameForDebug(int index)
        {
            LoadPullSprites();
            return index >= 0 && index < _runtimeSprites.Count && _runtimeSprites[index] != null
                ? _runtimeSprites[index].name
                : "-";
        }

        /// <summary>
        /// Returns null for an index out of range.
        /// </summary>
        public Sprite GetPullSpriteForSave(int index)
        {
            LoadPullSprites();
            return index >= 0 && index < _runtimeSprites.Count ? _runtimeSprites[index] : null;
        }

        public float GetMinRandomImageWorldWidthForDebug(int spriteIndex)
        {
            LoadPullSprites();
            Sprite sprite = spriteIndex >= 0 && spriteIndex < _runtimeSprites.Count
                ? _runtimeSprites[spriteIndex]
                : null;
            GetImageWorldWidthRange(sprite, out float min, out _);
            return min;
        }

        public float GetMaxRandomImageWorldWidthForDebug(int spriteIndex)
        {
            LoadPullSprites();
            Sprite sprite = spriteIndex >= 0 && spriteIndex < _runtimeSprites.Count
                ? _runtimeSprites[spriteIndex]
                : null;
            GetImageWorldWidthRange(sprite, out _, out float max);
            return max;
        }

        /// <summary>
        /// A one-shot override consumed and cleared by the next SelectRandomSprite. The index is
        /// clamped into range and the width floored at 0.1. With no sprites the index becomes -1,
        /// and only the width is used.
        /// </summary>
        public void SetNextPullForDebug(int spriteIndex, float imageWorldWidth)
        {
            LoadPullSprites();
            _debugNextPullSpriteIndex = _runtimeSprites.Count > 0
                ? Mathf.Clamp(spriteIndex, 0, _runtimeSprites.Count - 1)
                : -1;
            _debugNextImageWorldWidth = Mathf.Max(0.1f, imageWorldWidth);
        }

        public void ClearNextPullForDebug()
        {
            _debugNextPullSpriteIndex = -1;
            _debugNextImageWorldWidth = -1f;
        }

        /// <summary>
        /// Replaces the current sprite at once with the given index at a random width, resetting
        /// all pull state. Clearing the debug width first makes sure a stale width from
        /// SetNextPullForDebug is not used.
        /// </summary>
        public void ForceCurrentPullSpriteIndex(int spriteIndex)
        {
            LoadPullSprites();
            if (_runtimeSprites.Count <= 0)
            {
                return;
            }

            _debugNextPullSpriteIndex = Mathf.Clamp(spriteIndex, 0, _runtimeSprites.Count - 1);
            _debugNextImageWorldWidth = -1f;
            SelectRandomSprite();
        }

        /// <summary>
        /// Applies to every later selection until ClearForcedPullSpriteIndex is called. The current
        /// sprite stays as it is until the next selection.
        /// </summary>
        public void SetForcedPullSpriteIndex(int spriteIndex)
        {
            LoadPullSprites();
            _forcedPullSpriteIndex = _runtimeSprites.Count > 0
                ? Mathf.Clamp(spriteIndex, 0, _runtimeSprites.Count - 1)
                : -1;
        }

        public void ClearForcedPullSpriteIndex()
        {
            _forcedPullSpriteIndex = -1;
        }

        /// <summary>
        /// Parameters and controllers are resolved before SelectRandomSprite because selection
        /// writes the width parameter. Settings are clamped before any width is chosen.
        /// </summary>
        private void Awake()
        {
            ValidatePullSpriteSizeSettings();
            LoadPullSprites();
            ResolveAlphaWidthParameter();
            ResolveClickShakeParameters();
            ResolveParameterDriver();
            ResolveSpeedBonusUi();
            ResolveExpressionController();
            ResolveBreathController();
            ResolveMotionTrail();
            _pullActivityTargetValue = pullActivityRestValue;
            SelectRandomSprite();
            _spriteSelectedInAwake = true;
        }

        /// <summary>
        /// References are re-resolved on every enable. A fresh sprite is picked only on a
        /// re-enable, because Awake has already picked one for the first activation.
        /// </summary>
        private void OnEnable()
        {
            if (pulledSpriteRenderer == null)
            {
                return;
            }

            ResolveAlphaWidthParameter();
            ResolveClickShakeParameters();
            ResolveParameterDriver();
            ResolveSpeedBonusUi();
            ResolveExpressionController();
            ResolveBreathController();
            ResolveMotionTrail();
            if (!_spriteSelectedInAwake)
            {
                SelectRandomSprite();
            }

            _spriteSelectedInAwake = false;
        }

        /// <summary>
        /// Movement comes first so the parameters below reflect this frame's position. Shake runs
        /// after the drag reaction so that, on a shared parameter, its value is written last, and
        /// that value already includes the reaction value as its base.
        /// </summary>
        private void LateUpdate()
        {
            UpdateFalling();
            UpdateClickProgress();
            ApplyAlphaWidthParameterValue();
            UpdatePullActivityParameter();
            UpdateDragReactionParameter();
            UpdateClickParameterShake();
            UpdateSpeedDisplayPosition();
            UpdateSpeedBonusUi();
            UpdatePullProgressRestExpression();
        }

        /// <summary>
        /// Returns false while new pulls are blocked or the sprite is falling. A completed sprite
        /// is replaced first. Per-gesture speed, momentum and expression state is reset, but the
        /// current offset and the accumulated relief are kept, so a new drag continues where the
        /// last one stopped.
        /// </summary>
        public bool BeginPull()
        {
            if (!_newPullsAllowed)
            {
                return false;
            }

            if (_isFalling)
            {
                return false;
            }

            if (_pullCompleted || pulledSpriteRenderer == null || pulledSpriteRenderer.sprite == null)
            {
                SelectRandomSprite();
            }

            _dragStartPullOffsetY = _currentPullOffsetY;
            _dragMaxDownDeltaY = 0f;
            _lastDragDownDeltaY = 0f;
            _lastPullResistance = CalculatePullResistance(pulledSpriteRenderer != null ? pulledSpriteRenderer.sprite : null);
            _hasLastPullResistance = true;
            _hasPullMomentum = false;
            _highResistanceDragTime = 0f;
            _hadSustainedHighResistanceThisDrag = false;
            _optimalSpeedBonus01 = 0f;
            _speedGauge01 = 0f;
            _displayedSpeedBonus01 = 0f;
            _lastPullSpeed = 0f;
            _hasPullSpeedSample = false;
            _speedState = 0;
            _speedStateHoldTimer = 0f;
            _fastDragExpressionHoldTimer = 0f;
            _isPlayerPulling = false;
            _autoProgressActive = false;
            _wasPullProgressActive = false;
            _hadDragReactionPullThisGesture = false;
            _playedDragExpressionThisGesture = false;
            _fastDragExpressionActive = false;
            expressionController?.StopDragExpression();
            expressionController?.StopFastDragExpression();
            return true;
        }

        /// <summary>
        /// deltaYFromPress is the pointer's screen offset since the press, negative downward. For
        /// example, at 100 pixels per unit, -200 px gives -2. If -1.5 was already consumed, the
        /// extra 0.5 is divided by the effective resistance. With resistance 2.25 and a divider of
        /// 1.8, that is 1.25, so the offset drops by 0.4.
        /// </summary>
        public void MovePulledImage(float deltaYFromPress)
        {
            if (pulledSpriteTransform == null || _pullCompleted || _isFalling)
            {
                return;
            }

            // Upward drags clamp to zero, so the sprite can never be pushed back up.
            float deltaY = Mathf.Min(0f, deltaYFromPress / Mathf.Max(1f, pixelsPerWorldUnit));
            if (deltaY < _dragMaxDownDeltaY)
            {
                _dragMaxDownDeltaY = deltaY;
            }

            Sprite sprite = pulledSpriteRenderer != null ? pulledSpriteRenderer.sprite : null;
            float maxOffset = GetPullDistanceLimit(sprite);
            float previousOffset = _currentPullOffsetY;
            // Resistance, momentum, relief timing and the speed sample all update only on frames
            // that add new downward distance. A drag held still leaves them at their last values.
            float additionalDownDistance = Mathf.Max(0f, _lastDragDownDeltaY - deltaY);
            if (additionalDownDistance > 0f)
            {
                float resistance = CalculatePullResistance(sprite);
                UpdateHighResistanceReliefProgress(resistance);
                UpdatePullMomentum(resistance);
                float speedBonusDivider = CalculateOptimalSpeedBonusDivider(additionalDownDistance, out _optimalSpeedBonus01, out _lastPullSpeed);
                // Momentum divides before the speed bonus divider. Both together can lower
                // resistance a lot, and the floor of 0.01 below keeps the division finite.
                float effectiveResistance = _hasPullMomentum ? resistance / pullMomentumResistanceDivider : resistance;
                effectiveResistance /= speedBonusDivider;
                _currentPullOffsetY = Mathf.Clamp(
                    _currentPullOffsetY - (additionalDownDistance / Mathf.Max(0.01f, effectiveResistance)),
                    -maxOffset,
                    0f);
                _lastDragDownDeltaY = deltaY;
            }

            // Pulling counts as active whenever the pointer is below the press point, even when it
            // is not moving this frame.
            _isPlayerPulling = deltaY < -0.0001f;
            _dragReactionTargetValue = _isPlayerPulling ? dragReactionPullValue : dragReactionRestValue;
            _dragReactionMode = _isPlayerPulling ? 1 : 0;
            _hadDragReactionPullThisGesture |= _isPlayerPulling;
            if (_isPlayerPulling && !_playedDragExpressionThisGesture)
            {
                expressionController?.PlayDragExpression();
                _playedDragExpressionThisGesture = true;
            }
            // The activity parameter stays active on frames where the offset moved, even if the
            // pulling flag flickers off.
            bool offsetDecreased = _currentPullOffsetY < previousOffset - 0.0001f;
            _pullActivityTargetValue = _isPlayerPulling || offsetDecreased
                ? pullActivityActiveValue
                : pullActivityRestValue;
            ApplyPulledSpritePosition();
            UpdateAlphaWidthParameter(sprite);

            if (pulledSpriteRenderer != null)
            {
                // Either test starts the fall: the sprite's top has reached the line, or the
                // offset is within tolerance of its limit.
                if (IsPulledOut(pulledSpriteRenderer.sprite) || _currentPullOffsetY <= -maxOffset + pullCompletionTolerance)
                {
                    BeginFalling();
                }
            }
        }

        /// <summary>
        /// Ends a gesture. Expressions stop, the drag reaction overshoots if this gesture pulled,
        /// earned relief is applied, and speed data is cleared. The offset is kept. A sprite
        /// already past the line that has not completed starts falling here.
        /// </summary>
        public void EndPull()
        {
            _pullActivityTargetValue = pullActivityRestValue;
            _isPlayerPulling = false;
            expressionController?.StopFastDragExpression();
            expressionController?.StopDragExpression();
            _fastDragExpressionActive = false;
            if (_hadDragReactionPullThisGesture)
            {
                StartDragReactionRelease();
            }

            ApplyHighResistanceReliefAfterDrag();
            _optimalSpeedBonus01 = 0f;
            _speedGauge01 = 0f;
            _lastPullSpeed = 0f;
            _hasPullSpeedSample = false;
            _speedState = 0;
            _speedStateHoldTimer = 0f;
            _fastDragExpressionHoldTimer = 0f;

            if (pulledSpriteRenderer == null || pulledSpriteRenderer.sprite == null)
            {
                return;
            }

            if (_pullCompleted || !IsPulledOut(pulledSpriteRenderer.sprite))
            {
                return;
            }

            BeginFalling();
        }

        /// <summary>
        /// True only while a visible, uncompleted sprite is in place, not falling, and new pulls
        /// are allowed. Click progress and auto-progress both check this.
        /// </summary>
        public bool CanAutoProgress()
        {
            return pulledSpriteTransform != null
                && pulledSpriteRenderer != null
                && pulledSpriteRenderer.sprite != null
                && _newPullsAllowed
                && !_pullCompleted
                && !_isFalling;
        }

        /// <summary>
        /// Blocking cancels pending click distance and auto-progress, and hides the sprite only if
        /// it has already completed and is not falling. A sprite still in progress stays visible.
        /// Allowing again shows the renderer, and the next BeginPull picks a sprite because
        /// _pullCompleted is still true.
        /// </summary>
        public void SetNewPullsAllowed(bool allowed)
        {
            _newPullsAllowed = allowed;
            if (allowed)
            {
                if (pulledSpriteRenderer != null)
                {
                    pulledSpriteRenderer.enabled = true;
                }

                return;
            }

            _autoProgressActive = false;
            _clickProgressTotalDistance = 0f;
            _clickProgressAppliedDistance = 0f;
            _clickProgressDelayRemaining = 0f;
            _pullActivityTargetValue = pullActivityRestValue;
            if (_pullCompleted && !_isFalling && pulledSpriteRenderer != null)
            {
                pulledSpriteRenderer.enabled = false;
            }
        }

        public void SetSpeedDisplayVisible(bool visible)
        {
            _speedDisplayVisible = visible;
            ApplySpeedDisplayVisibility();
        }

        /// <summary>
        /// Returns the sprite's visible width at the line relative to the widest width any sprite
        /// can reach, the same ratio that drives resistance.
        /// </summary>
        public float GetCurrentPullWidthRatio()
        {
            return pulledSpriteRenderer != null && pulledSpriteRenderer.sprite != null
                ? GetPullResistanceWidthRatio(pulledSpriteRenderer.sprite)
                : 0f;
        }

        /// <summary>
        /// Moves the sprite by a world distance directly, without resistance, speed bonus or
        /// momentum. Completion is checked the same way as in a drag.
        /// </summary>
        public void ApplyAutoProgress(float distance)
        {
            if (!CanAutoProgress() || distance <= 0f)
            {
                return;
            }

            Sprite sprite = pulledSpriteRenderer.sprite;
            float maxOffset = GetPullDistanceLimit(sprite);
            _currentPullOffsetY = Mathf.Clamp(_currentPullOffsetY - distance, -maxOffset, 0f);
            _pullActivityTargetValue = pullActivityActiveValue;
            ApplyPulledSpritePosition();
            UpdateAlphaWidthParameter(sprite);

            if (IsPulledOut(sprite) || _currentPullOffsetY <= -maxOffset + pullCompletionTolerance)
            {
                BeginFalling();
            }
        }

        /// <summary>
        /// Plays the click expressions, starts the shake, and restarts the eased burst. Unapplied
        /// distance carries over: with 0.6 left and a click distance of 1.5, the new 2.1 is spread
        /// over the duration after a fresh delay. It raises ClickBoostApplied and returns false
        /// when nothing can be pulled.
        /// </summary>
        public bool ApplyClickBoost()
        {
            if (!CanAutoProgress())
            {
                return false;
            }

            expressionController?.PlayClickInstantExpression();
            expressionController?.PlayClickHoldExpression(clickHoldExpressionSeconds);
            StartClickParameterShake();
            _clickProgressTotalDistance = GetRemainingClickProgressDistance() + clickProgressDistance;
            _clickProgressAppliedDistance = 0f;
            _clickProgressElapsed = 0f;
            _clickProgressDelayRemaining = clickProgressDelaySeconds;
            _clickProgressEffectTriggered = false;
            ClickBoostApplied?.Invoke();
            return true;
        }

        /// <summary>
        /// Only sets the flag and the activity target. The distance itself must come through
        /// ApplyAutoProgress. The request is refused, and the flag cleared, while falling,
        /// completed or while the player is pulling.
        /// </summary>
        public void SetAutoProgressActive(bool active)
        {
            if (_isFalling || _pullCompleted || _isPlayerPulling)
            {
                _autoProgressActive = false;
                return;
            }

            _autoProgressActive = active;
            _pullActivityTargetValue = active ? pullActivityActiveValue : pullActivityRestValue;
        }

        private void LoadPullSprites()
        {
            _runtimeSprites.Clear();
            if (pullSprites != null)
            {
                for (int i = 0; i < pullSprites.Length; i++)
                {
                    if (pullSprites[i] != null)
                    {
                        _runtimeSprites.Add(pullSprites[i]);
                    }
                }
            }
        }

        private void SyncPullSpriteSizeSettings()
        {
            if (pullSprites == null)
            {
                pullSpriteSizeSettings = System.Array.Empty<PullSpriteSizeSetting>();
                return;
            }

            PullSpriteSizeSetting[] oldSettings = pullSpriteSizeSettings;
            PullSpriteSizeSetting[] syncedSettings = new PullSpriteSizeSetting[pullSprites.Length];
            for (int i = 0; i < pullSprites.Length; i++)
            {
                Sprite sprite = pullSprites[i];
                PullSpriteSizeSetting setting = FindSizeSetting(oldSettings, sprite);
                if (setting == null)
                {
                    setting = new PullSpriteSizeSetting
                    {
                        sprite = sprite,
                        minWorldWidth = Mathf.Max(0.1f, imageWorldWidth),
                        maxWorldWidth = Mathf.Max(0.1f, imageWorldWidth)
                    };
                }

                setting.sprite = sprite;
                ClampSizeSetting(setting);
                syncedSettings[i] = setting;
            }

            pullSpriteSizeSettings = syncedSettings;
        }

        /// <summary>
        /// Floors both widths at 0.1 but keeps their order. A reversed pair is sorted when read in
        /// GetImageWorldWidthRange.
        /// </summary>
        private void ValidatePullSpriteSizeSettings()
        {
            if (pullSpriteSizeSettings == null)
            {
                return;
            }

            for (int i = 0; i < pullSpriteSizeSettings.Length; i++)
            {
                ClampSizeSetting(pullSpriteSizeSettings[i]);
            }
        }

        /// <summary>
        /// When several settings name the same sprite, the first one wins. A null sprite never
        /// matches.
        /// </summary>
        private static PullSpriteSizeSetting FindSizeSetting(PullSpriteSizeSetting[] settings, Sprite sprite)
        {
            if (settings == null || sprite == null)
            {
                return null;
            }

            for (int i = 0; i < settings.Length; i++)
            {
                if (settings[i] != null && settings[i].sprite == sprite)
                {
                    return settings[i];
                }
            }

            return null;
        }

        private static void ClampSizeSetting(PullSpriteSizeSetting setting)
        {
            if (setting == null)
            {
                return;
            }

            setting.minWorldWidth = Mathf.Max(0.1f, setting.minWorldWidth);
            setting.maxWorldWidth = Mathf.Max(0.1f, setting.maxWorldWidth);
        }

        /// <summary>
        /// Called each LateUpdate. Pending distance is cancelled as soon as the sprite can no
        /// longer be pulled, for example once it starts falling.
        /// </summary>
        private void UpdateClickProgress()
        {
            if (_clickProgressTotalDistance <= 0f)
            {
                return;
            }

            if (!CanAutoProgress())
            {
                ResetClickProgress();
                return;
            }

            float deltaTime = Time.deltaTime;
            // The delay uses up part of the frame, and the rest goes to progress. With 0.01 s of
            // delay left and a 0.016 s frame, 0.006 s counts toward the ease.
            if (_clickProgressDelayRemaining > 0f)
            {
                float waitTime = Mathf.Min(_clickProgressDelayRemaining, deltaTime);
                _clickProgressDelayRemaining -= waitTime;
                deltaTime -= waitTime;
                if (deltaTime <= 0f)
                {
                    return;
                }
            }

            // Sound, the ClickProgressStarted event and the motion trail fire once per burst, on
            // the first frame after the delay ends.
            if (!_clickProgressEffectTriggered)
            {
                _clickProgressEffectTriggered = true;
                GameAudioController.Instance?.PlayClickSe();
                GameAudioController.Instance?.PlayClickVoice();
                ClickProgressStarted?.Invoke();
                PlayClickProgressMotionBlur();
            }

            if (clickProgressDuration <= 0f)
            {
                ApplyAutoProgress(GetRemainingClickProgressDistance());
                ResetClickProgress();
                return;
            }

            _clickProgressElapsed += deltaTime;
            float normalizedTime = clickProgressDuration <= 0f
                ? 1f
                : Mathf.Clamp01(_clickProgressElapsed / clickProgressDuration);
            // Distance follows the eased fraction of the total. With a total of 2.1 at the halfway
            // time, the default ease-in-out gives 0.5, or 1.05 applied. Only the increase since
            // the last frame is applied, so a curve that dips never moves the sprite back.
            float easedTime = clickProgressEaseCurve != null ? Mathf.Clamp01(clickProgressEaseCurve.Evaluate(normalizedTime)) : normalizedTime;
            float appliedDistance = _clickProgressTotalDistance * easedTime;
            float distanceToApply = Mathf.Max(0f, appliedDistance - _clickProgressAppliedDistance);
            _clickProgressAppliedDistance = appliedDistance;
            ApplyAutoProgress(distanceToApply);

            if (normalizedTime >= 1f)
            {
                ResetClickProgress();
            }
        }

        private float GetRemainingClickProgressDistance()
        {
            return Mathf.Max(0f, _clickProgressTotalDistance - _clickProgressAppliedDistance);
        }

        private void ResetClickProgress()
        {
            _clickProgressTotalDistance = 0f;
            _clickProgressAppliedDistance = 0f;
            _clickProgressElapsed = 0f;
            _clickProgressDelayRemaining = 0f;
            _clickProgressEffectTriggered = false;
        }

        /// <summary>
        /// Captures the base values at click time. For a parameter shared with the drag reaction,
        /// the captured base is ignored later in favor of the live reaction value.
        /// </summary>
        private void StartClickParameterShake()
        {
            ResolveClickShakeParameters();
            _clickShakeActive = true;
            _clickShakeElapsed = 0f;
            _clickShakePrimaryBaseValue = GetClickShakeBaseValue(_clickShakePrimaryParameter);
            _clickShakeSecondaryBaseValue = GetClickShakeBaseValue(_clickShakeSecondaryParameter);
        }

        /// <summary>
        /// After the delay, the offset is amplitude × e^(-damping × t) × cos(2π × frequency × t).
        /// At t = 0.1 with damping 5, the envelope is about 0.61. Once the duration has passed, it
        /// simply stops writing overrides.
        /// </summary>
        private void UpdateClickParameterShake()
        {
            if (!_clickShakeActive)
            {
                return;
            }

            ResolveClickShakeParameters();
            _clickShakeElapsed += Time.deltaTime;
            if (_clickShakeElapsed < clickShakeDelaySeconds)
            {
                return;
            }

            float elapsed = _clickShakeElapsed - clickShakeDelaySeconds;
            if (elapsed >= clickShakeDuration)
            {
                _clickShakeActive = false;
                return;
            }

            float envelope = Mathf.Exp(-clickShakeDamping * elapsed);
            float oscillation = Mathf.Cos(Mathf.PI * 2f * clickShakeFrequency * elapsed);
            float primaryOffset = clickShakePrimaryAmplitude * envelope * oscillation;
            float secondaryOffset = clickShakeSecondaryAmplitude * envelope * oscillation;
            // When both IDs resolve to the same parameter, the two offsets are summed into one
            // write. Two separate writes would leave only the second one.
            if (_clickShakePrimaryParameter != null && _clickShakePrimaryParameter == _clickShakeSecondaryParameter)
            {
                float combinedBase = _clickShakePrimaryParameter == _dragReactionParameter
                    ? _dragReactionValue
                    : _clickShakePrimaryBaseValue;
                _clickShakePrimaryParameter.OverrideValue(combinedBase + primaryOffset + secondaryOffset, 1f);
                return;
            }

            ApplyClickShakeValue(_clickShakePrimaryParameter, _clickShakePrimaryBaseValue, primaryOffset);
            ApplyClickShakeValue(_clickShakeSecondaryParameter, _clickShakeSecondaryBaseValue, secondaryOffset);
        }

        private void ApplyClickShakeValue(CubismParameter parameter, float baseValue, float offset)
        {
            if (parameter == null)
            {
                return;
            }

            float value = parameter == _dragReactionParameter
                ? _dragReactionValue + offset
                : baseValue + offset;
            parameter.OverrideValue(value, 1f);
        }

        private float GetClickShakeBaseValue(CubismParameter parameter)
        {
            if (parameter == null)
            {
                return 0f;
            }

            return parameter == _dragReactionParameter ? _dragReactionValue : parameter.Value;
        }

        /// <summary>
        /// Picks the next sprite: the one-shot debug index first, then the forced index, then a
        /// random one among the selectable sprites. It also sets the width, scale and position and
        /// resets all pull state, including relief. When new pulls are blocked it marks the pull
        /// completed and hides the sprite instead. The next-pull expression plays on every
        /// selection except the first.
        /// </summary>
        private void SelectRandomSprite()
        {
            if (pulledSpriteRenderer == null || pulledSpriteTransform == null || _runtimeSprites.Count == 0)
            {
                return;
            }

            if (!_newPullsAllowed)
            {
                _pullCompleted = true;
                _isPlayerPulling = false;
                _isFalling = false;
                _autoProgressActive = false;
                pulledSpriteRenderer.enabled = false;
                return;
            }

            bool useDebugSprite = _debugNextPullSpriteIndex >= 0
                && _debugNextPullSpriteIndex < _runtimeSprites.Count;
            bool useForcedSprite = !useDebugSprite
                && _forcedPullSpriteIndex >= 0
                && _forcedPullSpriteIndex < _runtimeSprites.Count;
            int selectableCount = GetSelectablePullSpriteCount();
            // Random.Range with integers excludes its maximum, so indices run from 0 to
            // selectableCount - 1.
            Sprite sprite = useDebugSprite
                ? _runtimeSprites[_debugNextPullSpriteIndex]
                : useForcedSprite
                    ? _runtimeSprites[_forcedPullSpriteIndex]
                    : _runtimeSprites[Random.Range(0, selectableCount)];
            pulledSpriteRenderer.enabled = true;
            pulledSpriteRenderer.sprite = sprite;
            _currentImageWorldWidth = _debugNextImageWorldWidth > 0f
                ? _debugNextImageWorldWidth
                : SelectRandomImageWorldWidth(sprite);
            ClearNextPullForDebug();
            // Scale must be set before ApplyPulledSpritePosition, which reads lossyScale to place
            // the sprite's bottom edge.
            FitSprite(sprite);
            _currentPullOffsetY = 0f;
            _dragStartPullOffsetY = 0f;
            _dragMaxDownDeltaY = 0f;
            _lastDragDownDeltaY = 0f;
            _lastPullResistance = CalculatePullResistance(sprite);
            _hasLastPullResistance = true;
            _hasPullMomentum = false;
            _highResistanceDragTime = 0f;
            _pullResistanceRelief = 0f;
            _hadSustainedHighResistanceThisDrag = false;
            _optimalSpeedBonus01 = 0f;
            _speedGauge01 = 0f;
            _displayedSpeedBonus01 = 0f;
            _lastPullSpeed = 0f;
            _hasPullSpeedSample = false;
            _speedState = 0;
            _speedStateHoldTimer = 0f;
            _fastDragExpressionHoldTimer = 0f;
            _pullCompleted = false;
            _isPlayerPulling = false;
            _isFalling = false;
            _autoProgressActive = false;
            _wasPullProgressActive = false;
            _hadDragReactionPullThisGesture = false;
            _playedDragExpressionThisGesture = false;
            _fastDragExpressionActive = false;
            _fallSpeed = 0f;
            _pullActivityTargetValue = pullActivityRestValue;
            _dragReactionTargetValue = dragReactionRestValue;
            _dragReactionMode = 0;
            ApplyPulledSpritePosition();
            UpdateAlphaWidthParameter(sprite);
            if (_hasSelectedInitialSprite)
            {
                expressionController?.PlayNextPullStartExpression();
            }
            else
            {
                _hasSelectedInitialSprite = true;
            }
        }

        /// <summary>
        /// Zero when no sprites are loaded. Otherwise the selectable setting is clamped to [1,
        /// loaded count].
        /// </summary>
        private int GetSelectablePullSpriteCount()
        {
            return _runtimeSprites.Count <= 0
                ? 0
                : Mathf.Clamp(selectablePullSpriteCount, 1, _runtimeSprites.Count);
        }

        /// <summary>
        /// Uniform scale that makes the sprite's rendered width equal the target. For a sprite
        /// whose bounds are 5.12 units wide and a target of 3.2, the scale is 0.625. Zero-width
        /// bounds keep a scale of 1.
        /// </summary>
        private void FitSprite(Sprite sprite)
        {
            if (sprite == null || pulledSpriteTransform == null)
            {
                return;
            }

            float spriteWorldWidth = sprite.bounds.size.x;
            float targetWidth = _currentImageWorldWidth > 0f ? _currentImageWorldWidth : imageWorldWidth;
            float scale = spriteWorldWidth > 0f ? targetWidth / spriteWorldWidth : 1f;
            pulledSpriteTransform.localScale = new Vector3(scale, scale, 1f);
        }

        /// <summary>
        /// A collapsed range returns its single width without sampling the curve.
        /// </summary>
        private float SelectRandomImageWorldWidth(Sprite sprite)
        {
            GetImageWorldWidthRange(sprite, out float min, out float max);

            return Mathf.Approximately(min, max)
                ? min
                : Mathf.Lerp(min, max, SampleImageSizeProbability01());
        }

        /// <summary>
        /// A reversed pair in a setting is sorted, the level adds are applied, and both ends are
        /// floored at 0.1. For example, a setting of 1.8–2.6 with adds of 0.2 and 0.5 gives
        /// 2.0–3.1. Sprites without a setting get imageWorldWidth plus the same adds.
        /// </summary>
        private void GetImageWorldWidthRange(Sprite sprite, out float min, out float max)
        {
            PullSpriteSizeSetting setting = FindSizeSetting(pullSpriteSizeSettings, sprite);
            if (setting != null)
            {
                float settingMin = Mathf.Min(setting.minWorldWidth, setting.maxWorldWidth);
                float settingMax = Mathf.Max(setting.minWorldWidth, setting.maxWorldWidth);
                min = Mathf.Max(0.1f, settingMin + _customImageMinWorldWidthLevelAdd);
                max = Mathf.Max(0.1f, settingMax + _customImageMaxWorldWidthLevelAdd);
                if (max < min)
                {
                    max = min;
                }

                return;
            }

            min = Mathf.Max(0.1f, imageWorldWidth + _customImageMinWorldWidthLevelAdd);
            max = Mathf.Max(min, imageWorldWidth + _customImageMaxWorldWidthLevelAdd);
        }

        /// <summary>
        /// Rejection sampling. The curve's peak is found over 64 evenly spaced points, then random
        /// candidates are accepted with probability curve/peak. With a peak of 2, a candidate at
        /// 0.5 is kept a quarter of the time. After 32 rejections it falls back to the weighted
        /// discrete pick. A missing, empty or all-zero curve gives a uniform value.
        /// </summary>
        private float SampleImageSizeProbability01()
        {
            if (imageSizeProbabilityCurve == null || imageSizeProbabilityCurve.length == 0)
            {
                return Random.value;
            }

            float maxProbability = 0f;
            const int sampleCount = 64;
            for (int i = 0; i < sampleCount; i++)
            {
                float candidate = i / (sampleCount - 1f);
                maxProbability = Mathf.Max(maxProbability, Mathf.Max(0f, imageSizeProbabilityCurve.Evaluate(candidate)));
            }

            if (maxProbability <= 0f)
            {
                return Random.value;
            }

            for (int attempt = 0; attempt < 32; attempt++)
            {
                float candidate = Random.value;
                float probability = Mathf.Max(0f, imageSizeProbabilityCurve.Evaluate(candidate));
                if (Random.value * maxProbability <= probability)
                {
                    return candidate;
                }
            }

            return SampleImageSizeProbabilityFallback(sampleCount);
        }

        /// <summary>
        /// Picks one of the evenly spaced points in proportion to its weight through a cumulative
        /// sum. If rounding leaves the target past the final sum, it returns 1.
        /// </summary>
        private float SampleImageSizeProbabilityFallback(int sampleCount)
        {
            float totalWeight = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                float candidate = sampleCount <= 1 ? 0f : i / (sampleCount - 1f);
                totalWeight += Mathf.Max(0f, imageSizeProbabilityCurve.Evaluate(candidate));
            }

            if (totalWeight <= 0f)
            {
                return Random.value;
            }

            float target = Random.value * totalWeight;
            float cumulativeWeight = 0f;
            for (int i = 0; i < sampleCount; i++)
            {
                float candidate = sampleCount <= 1 ? 0f : i / (sampleCount - 1f);
                cumulativeWeight += Mathf.Max(0f, imageSizeProbabilityCurve.Evaluate(candidate));
                if (target <= cumulativeWeight)
                {
                    return candidate;
                }
            }

            return 1f;
        }

        /// <summary>
        /// Places the bottom of the scaled sprite at initialBottomWorldY plus the offset. With
        /// local bounds.min.y = -2.56 and scale 0.625, the bottom is 1.6 below the pivot. So with
        /// an offset of -1, the pivot Y is 0 + 1.6 - 1 = 0.6. X and Z come from startPosition.
        /// </summary>
        private void ApplyPulledSpritePosition()
        {
            if (pulledSpriteRenderer == null || pulledSpriteRenderer.sprite == null || pulledSpriteTransform == null)
            {
                return;
            }

            float spriteBottomLocalY = pulledSpriteRenderer.sprite.bounds.min.y * pulledSpriteTransform.lossyScale.y;
            float y = initialBottomWorldY - spriteBottomLocalY + _currentPullOffsetY;
            pulledSpriteTransform.position = new Vector3(startPosition.x, y, startPosition.z);
        }

        /// <summary>
        /// True once the sprite's top edge, in world space, is at or below the line plus the
        /// tolerance.
        /// </summary>
        private bool IsPulledOut(Sprite sprite)
        {
            if (sprite == null || pulledSpriteTransform == null)
            {
                return false;
            }

            float pulledSpriteTop = pulledSpriteTransform.position.y + sprite.bounds.max.y * pulledSpriteTransform.lossyScale.y;
            return pulledSpriteTop <= alphaWidthWorldLineY + pullCompletionTolerance;
        }

        /// <summary>
        /// Ignored while already falling, so PullCompleted fires once per fall. It stops drag
        /// expressions and triggers the fall expression, breath and motion trail. The drag reaction
        /// overshoot starts only if a drag pulled during this gesture, not for purely click or auto
        /// completions.
        /// </summary>
        private void BeginFalling()
        {
            if (_isFalling)
            {
                return;
            }

            bool completedPull = _isPlayerPulling || _hadDragReactionPullThisGesture;
            _pullCompleted = true;
            _isPlayerPulling = false;
            _isFalling = true;
            _autoProgressActive = false;
            _wasPullProgressActive = false;
            _fallSpeed = Mathf.Max(0f, fallInitialSpeed);
            _pullActivityTargetValue = pullActivityRestValue;
            expressionController?.StopFastDragExpression();
            expressionController?.StopDragExpression();
            expressionController?.PlayFallStartExpression();
            PlayFallStartBreath();
            PlayFallMotionBlur();
            _fastDragExpressionActive = false;
            if (completedPull)
            {
                StartDragReactionRelease();
            }
            _hasPullMomentum = false;
            PullCompleted?.Invoke();
        }

        /// <summary>
        /// Speed grows before it moves the sprite. From 1.5 with an acceleration of 18 and a 0.016
        /// s frame, the speed becomes 1.788 and the sprite moves about 0.029. The width parameter
        /// keeps updating as the sprite passes the line. Once the top leaves the screen, the next
        /// sprite is selected.
        /// </summary>
        private void UpdateFalling()
        {
            if (!_isFalling || pulledSpriteTransform == null)
            {
                return;
            }

            _fallSpeed += fallAcceleration * Time.deltaTime;
            pulledSpriteTransform.position += Vector3.down * (_fallSpeed * Time.deltaTime);
            UpdateAlphaWidthParameter(pulledSpriteRenderer != null ? pulledSpriteRenderer.sprite : null);

            if (pulledSpriteRenderer == null || pulledSpriteRenderer.sprite == null)
            {
                SelectRandomSprite();
                return;
            }

            Sprite sprite = pulledSpriteRenderer.sprite;
            float top = pulledSpriteTransform.position.y
                + sprite.bounds.max.y * pulledSpriteTransform.lossyScale.y;
            if (top > fallOffscreenTopWorldY)
            {
                return;
            }

            SelectRandomSprite();
        }

        /// <summary>
        /// The distance needed to bring the sprite's top from its start to the line, plus padding,
        /// but never less than maxPullDistance. A sprite with a scaled height of 3.2 sitting on Y 0
        /// with the line at 0 needs 3.45, so the limit stays 7.6.
        /// </summary>
        private float GetPullDistanceLimit(Sprite sprite)
        {
            if (sprite == null || pulledSpriteTransform == null)
            {
                return maxPullDistance;
            }

            float spriteHeight = sprite.bounds.max.y - sprite.bounds.min.y;
            float startTopWorldY = initialBottomWorldY + spriteHeight * pulledSpriteTransform.lossyScale.y;
            float hiddenHeightAtAlphaLine = Mathf.Max(0f, startTopWorldY - alphaWidthWorldLineY);
            return Mathf.Max(maxPullDistance, hiddenHeightAtAlphaLine + pullDistancePadding);
        }

        /// <summary>
        /// Resolves each missing parameter by ID, finding a model by type if none is assigned. It
        /// is called from several per-frame updates, so it returns early once all three are found.
        /// When the drag reaction parameter is first found, easing starts from that parameter's
        /// current value.
        /// </summary>
        private void ResolveAlphaWidthParameter()
        {
            if (_alphaWidthParameter != null && _pullActivityParameter != null && _dragReactionParameter != null)
            {
                return;
            }

            if (live2DModel == null)
            {
                live2DModel = FindFirstObjectByType<CubismModel>();
            }

            if (live2DModel == null)
            {
                return;
            }

            if (_alphaWidthParameter == null && !string.IsNullOrWhiteSpace(alphaWidthParameterId))
            {
                _alphaWidthParameter = live2DModel.Parameters.FindById(alphaWidthParameterId);
            }

            if (_pullActivityParameter == null && !string.IsNullOrWhiteSpace(pullActivityParameterId))
            {
                _pullActivityParameter = live2DModel.Parameters.FindById(pullActivityParameterId);
            }

            if (_dragReactionParameter == null && !string.IsNullOrWhiteSpace(dragReactionParameterId))
            {
                _dragReactionParameter = live2DModel.Parameters.FindById(dragReactionParameterId);
                if (_dragReactionParameter != null)
                {
                    _dragReactionValue = _dragReactionParameter.Value;
                    _dragReactionTargetValue = dragReactionRestValue;
                }
            }

            ResolveParameterDriver();
        }

        /// <summary>
        /// A parameter is looked up again whenever its ID string no longer matches the one last
        /// resolved, so changing an ID at runtime takes effect on the next call.
        /// </summary>
        private void ResolveClickShakeParameters()
        {
            if (live2DModel == null)
            {
                live2DModel = FindFirstObjectByType<CubismModel>();
            }

            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            if (_clickShakePrimaryResolvedId != clickShakePrimaryParameterId)
            {
                _clickShakePrimaryResolvedId = clickShakePrimaryParameterId;
                _clickShakePrimaryParameter = null;
            }

            if (_clickShakeSecondaryResolvedId != clickShakeSecondaryParameterId)
            {
                _clickShakeSecondaryResolvedId = clickShakeSecondaryParameterId;
                _clickShakeSecondaryParameter = null;
            }

            if (_clickShakePrimaryParameter == null && !string.IsNullOrWhiteSpace(clickShakePrimaryParameterId))
            {
                _clickShakePrimaryParameter = live2DModel.Parameters.FindById(clickShakePrimaryParameterId);
            }

            if (_clickShakeSecondaryParameter == null && !string.IsNullOrWhiteSpace(clickShakeSecondaryParameterId))
            {
                _clickShakeSecondaryParameter = live2DModel.Parameters.FindById(clickShakeSecondaryParameterId);
            }
        }

        /// <summary>
        /// Makes sure the runtime driver component exists on the model's object, adding it if
        /// needed, and rebinds it on every call. In play mode the Cubism parameters inspector is
        /// disabled. When the set of components has changed, the update controller is refreshed.
        /// </summary>
        private void ResolveParameterDriver()
        {
            bool forceRefresh = false;
            if (live2DModel == null)
            {
                live2DModel = FindFirstObjectByType<CubismModel>();
            }

            if (live2DModel == null)
            {
                return;
            }

            if (_parameterDriver == null || _parameterDriver.gameObject != live2DModel.gameObject)
            {
                _parameterDriver = live2DModel.GetComponent<Live2DParameterRuntimeDriver>();
                if (_parameterDriver == null)
                {
                    _parameterDriver = live2DModel.gameObject.AddComponent<Live2DParameterRuntimeDriver>();
                }

                forceRefresh = true;
            }

            _parameterDriver.Bind(live2DModel);

            if (Application.isPlaying)
            {
                Live2D.Cubism.Framework.CubismParametersInspector parametersInspector =
                    live2DModel.GetComponent<Live2D.Cubism.Framework.CubismParametersInspector>();
                if (parametersInspector != null && parametersInspector.enabled)
                {
                    parametersInspector.enabled = false;
                    forceRefresh = true;
                }
            }

            Live2D.Cubism.Framework.CubismUpdateController updateController =
                live2DModel.GetComponent<Live2D.Cubism.Framework.CubismUpdateController>();
            if (forceRefresh && updateController != null)
            {
                updateController.Refresh();
            }
        }

        /// <summary>
        /// An active target snaps there at once through infinite speed. A rest target is approached
        /// per second. Going from 30 to -30 takes about 1.33 s at 45 per second, or 0.25 s at the
        /// fast speed used after completion. The target and speed go to the driver, and the same
        /// value is also overridden directly.
        /// </summary>
        private void UpdatePullActivityParameter()
        {
            ResolveAlphaWidthParameter();
            if (_pullActivityParameter == null)
            {
                return;
            }

            float returnSpeed = _isFalling || _pullCompleted
                ? pullActivityFastReturnSpeed
                : pullActivityReturnSpeed;
            bool snapToActiveValue = Mathf.Approximately(_pullActivityTargetValue, pullActivityActiveValue);
            if (snapToActiveValue)
            {
                returnSpeed = float.PositiveInfinity;
            }

            if (_parameterDriver != null)
            {
                _parameterDriver.SetPullActivity(
                    pullActivityParameterId,
                    _pullActivityTargetValue,
                    returnSpeed);
            }

            float value = Mathf.MoveTowards(
                _pullActivityParameter.Value,
                _pullActivityTargetValue,
                float.IsPositiveInfinity(returnSpeed) ? float.PositiveInfinity : returnSpeed * Time.deltaTime);
            _pullActivityParameter.OverrideValue(
                value,
                1f);
        }

        /// <summary>
        /// Mode 2 swings past rest to the overshoot value first. UpdateDragReactionParameter
        /// switches back to rest once that value is reached.
        /// </summary>
        private void StartDragReactionRelease()
        {
            _dragReactionTargetValue = dragReactionReleaseOvershootValue;
            _dragReactionMode = 2;
        }

        /// <summary>
        /// Moves the value toward the target at the speed for the current mode. Released from -15,
        /// it reaches 5 after 20 units at 120 per second, about 0.17 s, then switches to rest and
        /// returns to 0 at 45 per second.
        /// </summary>
        private void UpdateDragReactionParameter()
        {
            ResolveAlphaWidthParameter();
            if (_dragReactionParameter == null)
            {
                return;
            }

            float speed = _dragReactionMode == 1
                ? dragReactionPullSpeed
                : _dragReactionMode == 2
                    ? dragReactionOvershootSpeed
                    : dragReactionReturnSpeed;
            _dragReactionValue = Mathf.MoveTowards(
                _dragReactionValue,
                _dragReactionTargetValue,
                speed * Time.deltaTime);

            if (_dragReactionMode == 2
                && Mathf.Approximately(_dragReactionValue, _dragReactionTargetValue))
            {
                _dragReactionTargetValue = dragReactionRestValue;
                _dragReactionMode = 0;
            }

            _dragReactionParameter.OverrideValue(_dragReactionValue, 1f);
        }

        /// <summary>
        /// Maps the width ratio onto the parameter's own range. A ratio of 0.4 on a parameter from
        /// -30 to 30 gives -6. Without a parameter or sprite, the stored value is marked invalid so
        /// it is no longer reapplied.
        /// </summary>
        private void UpdateAlphaWidthParameter(Sprite sprite)
        {
            ResolveAlphaWidthParameter();
            if (_alphaWidthParameter == null || sprite == null)
            {
                _hasAlphaWidthParameterValue = false;
                return;
            }

            float widthRatio = GetAlphaWidthParameterRatioAtWorldLine(sprite);
            if (invertAlphaWidthValue)
            {
                widthRatio = 1f - widthRatio;
            }

            _alphaWidthParameterValue = Mathf.Lerp(
                _alphaWidthParameter.MinimumValue,
                _alphaWidthParameter.MaximumValue,
                widthRatio);
            _hasAlphaWidthParameterValue = true;
            ApplyAlphaWidthParameterValue();
        }

        /// <summary>
        /// Reapplied every LateUpdate with the last computed value, so the override persists on
        /// frames when the sprite does not move.
        /// </summary>
        private void ApplyAlphaWidthParameterValue()
        {
            if (!_hasAlphaWidthParameterValue)
            {
                return;
            }

            ResolveAlphaWidthParameter();
            if (_alphaWidthParameter == null)
            {
                return;
            }

            if (_parameterDriver != null)
            {
                _parameterDriver.SetAlphaWidth(
                    alphaWidthParameterId,
                    _alphaWidthParameterValue,
                    true);
            }
            _alphaWidthParameter.OverrideValue(
                _alphaWidthParameterValue,
                1f);
        }

        /// <summary>
        /// Converts the world line into the sprite's local space and finds where it falls between
        /// the bounds' bottom and top. It returns 0 when the line misses the sprite. The fraction
        /// is mapped to a texture row, counting from the bottom.
        /// </summary>
        private float GetAlphaWidthRatioAtWorldLine(Sprite sprite)
        {
            if (pulledSpriteTransform == null)
            {
                return 0f;
            }

            Rect textureRect = sprite.textureRect;
            int height = Mathf.RoundToInt(textureRect.height);
            if (height <= 0)
            {
                return 0f;
            }

            Vector3 lineInSpriteLocalSpace = pulledSpriteTransform.InverseTransformPoint(
                new Vector3(
                    0f,
                    alphaWidthWorldLineY,
                    pulledSpriteTransform.position.z));
            float y01 = Mathf.InverseLerp(
                sprite.bounds.min.y,
                sprite.bounds.max.y,
                lineInSpriteLocalSpace.y);
            if (y01 < 0f || y01 > 1f)
            {
                return 0f;
            }

            float[] widthRatios = GetAlphaWidthRatios(sprite);
            int centerY = Mathf.Clamp(Mathf.RoundToInt((height - 1) * y01), 0, height - 1);
            // The window starts half the thickness below the center row and is cut at the top row.
            // A thickness of 3 around row 50 samples rows 49 to 51. At row 0 it samples rows 0 to
            // 2.
            int halfSampleLineHeight = Mathf.Max(0, alphaWidthSampleLineThickness - 1) / 2;
            int startY = Mathf.Max(0, centerY - halfSampleLineHeight);
            int endY = Mathf.Min(height - 1, startY + alphaWidthSampleLineThickness - 1);
            float maximum = 0f;
            for (int y = startY; y <= endY; y++)
            {
                maximum = Mathf.Max(maximum, widthRatios[y]);
            }

            return maximum;
        }

        /// <summary>
        /// With normalization on, the ratio becomes this sprite's visible world width over the
        /// largest visible world width any sprite can reach. A ratio of 0.5 at width 3.2 gives 1.6,
        /// and against a maximum of 4.0 that is 0.4.
        /// </summary>
        private float GetAlphaWidthParameterRatioAtWorldLine(Sprite sprite)
        {
            float spriteWidthRatio = GetAlphaWidthRatioAtWorldLine(sprite);
            if (!normalizeAlphaWidthByMaximumPullSpriteSize)
            {
                return spriteWidthRatio;
            }

            float maximumPossibleAlphaWorldWidth = GetMaximumPossibleAlphaWorldWidth();
            if (maximumPossibleAlphaWorldWidth <= 0f)
            {
                return spriteWidthRatio;
            }

            float currentAlphaWorldWidth = Mathf.Max(0f, spriteWidthRatio * CurrentImageWorldWidth);
            return Mathf.Clamp01(currentAlphaWorldWidth / maximumPossibleAlphaWorldWidth);
        }

        /// <summary>
        /// The widest visible row of each sprite times that sprite's largest allowed width. It
        /// scans every runtime sprite on each call, reading pixels the first time a sprite is seen.
        /// The raw array is used only when the runtime list is empty.
        /// </summary>
        private float GetMaximumPossibleAlphaWorldWidth()
        {
            List<Sprite> sprites = _runtimeSprites.Count > 0 ? _runtimeSprites : null;
            float maximumWorldWidth = 0f;
            if (sprites != null)
            {
                for (int i = 0; i < sprites.Count; i++)
                {
                    GetImageWorldWidthRange(sprites[i], out _, out float imageWorldWidthMax);
                    maximumWorldWidth = Mathf.Max(
                        maximumWorldWidth,
                        GetMaximumAlphaWidthRatio(sprites[i]) * imageWorldWidthMax);
                }

                return maximumWorldWidth;
            }

            if (pullSprites != null)
            {
                for (int i = 0; i < pullSprites.Length; i++)
                {
                    GetImageWorldWidthRange(pullSprites[i], out _, out float imageWorldWidthMax);
                    maximumWorldWidth = Mathf.Max(
                        maximumWorldWidth,
                        GetMaximumAlphaWidthRatio(pullSprites[i]) * imageWorldWidthMax);
                }
            }

            return maximumWorldWidth;
        }

        private float GetMaximumAlphaWidthRatio(Sprite sprite)
        {
            if (sprite == null)
            {
                return 0f;
            }

            float[] widthRatios = GetAlphaWidthRatios(sprite);
            float maximumWidthRatio = 0f;
            for (int i = 0; i < widthRatios.Length; i++)
            {
                maximumWidthRatio = Mathf.Max(maximumWidthRatio, widthRatios[i]);
            }

            return maximumWidthRatio;
        }

        /// <summary>
        /// Always normalized across sprites, whatever normalizeAlphaWidthByMaximumPullSpriteSize
        /// says, so resistance can be compared between sprites. It falls back to the raw ratio when
        /// no maximum can be measured.
        /// </summary>
        private float GetPullResistanceWidthRatio(Sprite sprite)
        {
            if (sprite == null)
            {
                return 0f;
            }

            float maximumPossibleAlphaWorldWidth = GetMaximumPossibleAlphaWorldWidth();
            if (maximumPossibleAlphaWorldWidth <= 0f)
            {
                return GetAlphaWidthRatioAtWorldLine(sprite);
            }

            float currentAlphaWorldWidth = Mathf.Max(
                0f,
                GetAlphaWidthRatioAtWorldLine(sprite) * CurrentImageWorldWidth);
            return Mathf.Clamp01(currentAlphaWorldWidth / maximumPossibleAlphaWorldWidth);
        }

        /// <summary>
        /// Width ratio 0.5 with the defaults gives 2.25. After two relief steps of 0.25 it gives
        /// 1.75. The result never falls below 0.01.
        /// </summary>
        private float CalculatePullResistance(Sprite sprite)
        {
            float widthRatio = GetPullResistanceWidthRatio(sprite);
            float resistance = pullBaseResistance + widthRatio * pullResistanceByAlphaWidth;
            return Mathf.Max(0.01f, resistance - _pullResistanceRelief);
        }

        /// <summary>
        /// Momentum turns on when resistance falls by at least the threshold since the last moving
        /// sample, for example from 2.8 to 2.3. It turns off on any rise and is kept through flat
        /// or small drops.
        /// </summary>
        private void UpdatePullMomentum(float resistance)
        {
            if (!_hasLastPullResistance)
            {
                _lastPullResistance = resistance;
                _hasLastPullResistance = true;
                return;
            }

            float delta = resistance - _lastPullResistance;
            if (delta <= -pullMomentumDropThreshold)
            {
                _hasPullMomentum = true;
            }
            else if (delta > 0f)
            {
                _hasPullMomentum = false;
            }

            _lastPullResistance = resistance;
        }

        /// <summary>
        /// Time adds up only on moving frames at or above the threshold. Any moving frame below the
        /// threshold resets the count.
        /// </summary>
        private void UpdateHighResistanceReliefProgress(float resistance)
        {
            if (resistance >= pullHighResistanceThreshold)
            {
                _highResistanceDragTime += Time.deltaTime;
                if (_highResistanceDragTime >= pullHighResistanceRequiredTime)
                {
                    _hadSustainedHighResistanceThisDrag = true;
                }

                return;
            }

            _highResistanceDragTime = 0f;
        }

        /// <summary>
        /// Applied once per qualifying drag. With the defaults, relief reaches its 1.5 cap after
        /// six such drags on the same sprite.
        /// </summary>
        private void ApplyHighResistanceReliefAfterDrag()
        {
            if (!_hadSustainedHighResistanceThisDrag)
            {
                return;
            }

            _pullResistanceRelief = Mathf.Min(
                pullResistanceReliefMax,
                _pullResistanceRelief + pullResistanceReliefPerDrag);
            _hadSustainedHighResistanceThisDrag = false;
            _highResistanceDragTime = 0f;
        }

        /// <summary>
        /// Speed is new downward distance over frame time, in world units per second. With an
        /// optimum of 8, a full range of 2 and a tolerance of 8, a speed of 13 is 5 off, giving 1 -
        /// 3/6 = 0.5 bonus and a divider of 1.4. It returns 1 and clears the sample when the
        /// optimum or frame time is zero.
        /// </summary>
        private float CalculateOptimalSpeedBonusDivider(float additionalDownDistance, out float bonus01, out float pullSpeed)
        {
            if (optimalPullSpeed <= 0f || Time.deltaTime <= 0f)
            {
                bonus01 = 0f;
                pullSpeed = 0f;
                _speedGauge01 = 0f;
                _hasPullSpeedSample = false;
                return 1f;
            }

            pullSpeed = additionalDownDistance / Time.deltaTime;
            _speedGauge01 = CalculateSpeedGaugeValue(pullSpeed);
            float speedDifference = Mathf.Abs(pullSpeed - optimalPullSpeed);
            float fadeRange = Mathf.Max(0.01f, optimalPullSpeedTolerance - optimalPullSpeedFullBonusRange);
            bonus01 = speedDifference <= optimalPullSpeedFullBonusRange
                ? 1f
                : 1f - Mathf.Clamp01((speedDifference - optimalPullSpeedFullBonusRange) / fadeRange);
            _hasPullSpeedSample = true;
            return Mathf.Lerp(1f, optimalPullSpeedResistanceDivider, bonus01);
        }

        /// <summary>
        /// Falls back to scene objects with fixed names, including inactive ones. The slider is
        /// forced to a continuous 0..1 range. The slider's transform becomes the display root when
        /// none is set.
        /// </summary>
        private void ResolveSpeedBonusUi()
        {
            if (speedBonusSlider == null)
            {
                Slider[] sliders = FindObjectsByType<Slider>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < sliders.Length; i++)
                {
                    if (sliders[i].name == "DragSpeedSlider")
                    {
                        speedBonusSlider = sliders[i];
                        break;
                    }
                }
            }

            if (speedStateText == null)
            {
                TMP_Text[] texts = FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i].name == "Text (TMP)")
                    {
                        speedStateText = texts[i];
                        break;
                    }
                }
            }

            if (speedBonusSlider != null)
            {
                speedBonusSlider.minValue = 0f;
                speedBonusSlider.maxValue = 1f;
                speedBonusSlider.wholeNumbers = false;
            }

            if (speedDisplayRoot == null && speedBonusSlider != null)
            {
                speedDisplayRoot = speedBonusSlider.transform as RectTransform;
            }

            if (speedDisplayCanvas == null && speedDisplayRoot != null)
            {
                speedDisplayCanvas = speedDisplayRoot.GetComponentInParent<Canvas>();
            }

            ApplySpeedDisplayVisibility();
        }

        /// <summary>
        /// Toggles the root object when there is one. Otherwise the slider and text are toggled
        /// separately. SetActive is called only when the state actually differs.
        /// </summary>
        private void ApplySpeedDisplayVisibility()
        {
            if (speedDisplayRoot != null)
            {
                if (speedDisplayRoot.gameObject.activeSelf != _speedDisplayVisible)
                {
                    speedDisplayRoot.gameObject.SetActive(_speedDisplayVisible);
                }

                return;
            }

            if (speedBonusSlider != null)
            {
                if (speedBonusSlider.gameObject.activeSelf != _speedDisplayVisible)
                {
                    speedBonusSlider.gameObject.SetActive(_speedDisplayVisible);
                }
            }

            if (speedStateText != null)
            {
                if (speedStateText.gameObject.activeSelf != _speedDisplayVisible)
                {
                    speedStateText.gameObject.SetActive(_speedDisplayVisible);
                }
            }
        }

        /// <summary>
        /// Places the display at the pointer plus the offset, converted into the parent's local
        /// space. Without a RectTransform parent, the screen position is written directly as the
        /// world position.
        /// </summary>
        private void UpdateSpeedDisplayPosition()
        {
            if (!_speedDisplayVisible
                || !speedDisplayFollowsPointer
                || speedDisplayRoot == null)
            {
                return;
            }

            if (!TryGetPointerPosition(out Vector2 pointerPosition))
            {
                return;
            }

            RectTransform parentRect = speedDisplayRoot.parent as RectTransform;
            if (parentRect == null)
            {
                speedDisplayRoot.position = pointerPosition + speedDisplayPointerOffset;
                return;
            }

            Camera eventCamera = speedDisplayCanvas != null && speedDisplayCanvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? speedDisplayCanvas.worldCamera
                : null;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect,
                pointerPosition + speedDisplayPointerOffset,
                eventCamera,
                out Vector2 localPosition))
            {
                speedDisplayRoot.anchoredPosition = localPosition;
            }
        }

        /// <summary>
        /// The mouse is preferred whenever one exists. A touch position is used only while the
        /// primary touch is pressed.
        /// </summary>
        private static bool TryGetPointerPosition(out Vector2 pointerPosition)
        {
            if (Mouse.current != null)
            {
                pointerPosition = Mouse.current.position.ReadValue();
                return true;
            }

            if (Touchscreen.current != null)
            {
                TouchControl primaryTouch = Touchscreen.current.primaryTouch;
                if (primaryTouch.press.isPressed)
                {
                    pointerPosition = primaryTouch.position.ReadValue();
                    return true;
                }
            }

            pointerPosition = default;
            return false;
        }

        private void ResolveExpressionController()
        {
            if (expressionController == null)
            {
                expressionController = GetComponent<Live2DExpressionPatternController>();
            }
        }

        /// <summary>
        /// Looks on this object first, then on the model, then anywhere in the scene.
        /// </summary>
        private void ResolveBreathController()
        {
            if (breathController == null)
            {
                breathController = GetComponent<Live2DBreathRuntimeController>();
            }

            if (breathController == null && live2DModel != null)
            {
                breathController = live2DModel.GetComponent<Live2DBreathRuntimeController>();
            }

            if (breathController == null)
            {
                breathController = FindAnyObjectByType<Live2DBreathRuntimeController>();
            }
        }

        private void PlayFallStartBreath()
        {
            ResolveBreathController();
            breathController?.PlayTemporaryBreath(
                fallBreathAmplitude,
                fallBreathSpeedMultiplier,
                fallBreathReturnSeconds);
        }

        private void PlayFallMotionBlur()
        {
            if (!enableFallMotionBlur)
            {
                return;
            }

            ResolveMotionTrail();
            pulledImageMotionTrail?.EmitFor(fallMotionBlurSeconds);
        }

        private void PlayClickProgressMotionBlur()
        {
            if (!enableClickProgressMotionBlur)
            {
                return;
            }

            ResolveMotionTrail();
            pulledImageMotionTrail?.EmitFor(clickProgressMotionBlurSeconds);
        }

        /// <summary>
        /// Adds an emitter to the renderer's object when none exists, so trails work without setup.
        /// </summary>
        private void ResolveMotionTrail()
        {
            if (pulledImageMotionTrail != null)
            {
                return;
            }

            if (pulledSpriteRenderer == null)
            {
                return;
            }

            pulledImageMotionTrail = pulledSpriteRenderer.GetComponent<SpriteMotionTrailEmitter>();
            if (pulledImageMotionTrail == null)
            {
                pulledImageMotionTrail = pulledSpriteRenderer.gameObject.AddComponent<SpriteMotionTrailEmitter>();
            }
        }

        /// <summary>
        /// The slider eases toward the gauge with factor 1 - e^(-smoothing × dt), about 0.15 per
        /// frame at 10 and 0.016 s. The text is GOOD at or above the bonus threshold, otherwise
        /// SLOW or FAST depending on which side of the optimum the speed is.
        /// </summary>
        private void UpdateSpeedBonusUi()
        {
            if (speedBonusSlider != null)
            {
                float lerpSpeed = 1f - Mathf.Exp(-speedBonusDisplaySmoothing * Time.deltaTime);
                float targetValue = _hasPullSpeedSample ? _speedGauge01 : 0f;
                _displayedSpeedBonus01 = Mathf.Lerp(_displayedSpeedBonus01, targetValue, lerpSpeed);
                speedBonusSlider.SetValueWithoutNotify(_displayedSpeedBonus01);
            }

            if (speedStateText == null)
            {
                return;
            }

            if (!_hasPullSpeedSample || _lastPullSpeed <= 0f)
            {
                SetSpeedState(0);
                return;
            }

            float speedDifference = _lastPullSpeed - optimalPullSpeed;
            if (_optimalSpeedBonus01 >= goodSpeedTextThreshold)
            {
                SetSpeedState(2);
            }
            else if (speedDifference < 0f)
            {
                SetSpeedState(1);
            }
            else
            {
                SetSpeedState(3);
            }
        }

        /// <summary>
        /// Hysteresis: while a different state is requested, the hold timer counts down, and the
        /// switch happens only once it runs out. Requesting the current state again refills the
        /// timer. This is the only caller of UpdateFastDragExpressionState, and it is reached only
        /// when speedStateText is set.
        /// </summary>
        private void SetSpeedState(int nextState)
        {
            if (_speedState != nextState && _speedStateHoldTimer > 0f)
            {
                _speedStateHoldTimer -= Time.deltaTime;
            }
            else if (_speedState != nextState)
            {
                _speedState = nextState;
                _speedStateHoldTimer = speedStateHoldTime;
            }
            else
            {
                _speedStateHoldTimer = speedStateHoldTime;
            }

            if (speedStateText != null)
            {
                speedStateText.text = _speedState switch
                {
                    1 => slowSpeedText,
                    2 => goodSpeedText,
                    3 => fastSpeedText,
                    _ => noSpeedText
                };
            }

            UpdateFastDragExpressionState();
        }

        /// <summary>
        /// Maps the speed range from the optimum minus the tolerance to the optimum plus the
        /// tolerance onto 0..1. With 8 ± 8, a speed of 12 reads 0.75.
        /// </summary>
        private float CalculateSpeedGaugeValue(float pullSpeed)
        {
            if (optimalPullSpeed <= 0f)
            {
                return 0f;
            }

            float tolerance = Mathf.Max(0.01f, optimalPullSpeedTolerance);
            float minSpeed = Mathf.Max(0f, optimalPullSpeed - tolerance);
            float maxSpeed = optimalPullSpeed + tolerance;
            return Mathf.InverseLerp(minSpeed, maxSpeed, pullSpeed);
        }

        /// <summary>
        /// Starts the fast expression when the state is FAST and the raw speed meets the threshold.
        /// It keeps it for the hold time after that while the player is still pulling, and stops it
        /// otherwise.
        /// </summary>
        private void UpdateFastDragExpressionState()
        {
            bool isFastDrag = _isPlayerPulling
                && _hasPullSpeedSample
                && _speedState == 3
                && _lastPullSpeed >= fastDragExpressionSpeedThreshold;
            if (isFastDrag)
            {
                _fastDragExpressionHoldTimer = fastDragExpressionHoldSeconds;
                if (!_fastDragExpressionActive)
                {
                    expressionController?.PlayFastDragExpression();
                    _fastDragExpressionActive = true;
                }

                return;
            }

            if (_isPlayerPulling && _fastDragExpressionActive && _fastDragExpressionHoldTimer > 0f)
            {
                _fastDragExpressionHoldTimer = Mathf.Max(0f, _fastDragExpressionHoldTimer - Time.deltaTime);
                return;
            }

            if (_fastDragExpressionActive)
            {
                expressionController?.StopFastDragExpression();
                _fastDragExpressionActive = false;
            }
        }

        /// <summary>
        /// Plays the rest expression once, on the frame when pull progress stops while the sprite
        /// can still be pulled.
        /// </summary>
        private void UpdatePullProgressRestExpression()
        {
            bool isProgressActive = IsPullProgressActive;
            if (_wasPullProgressActive && !isProgressActive && CanAutoProgress())
            {
                expressionController?.PlayRestExpression();
            }

            _wasPullProgressActive = isProgressActive;
        }

        private float[] GetAlphaWidthRatios(Sprite sprite)
        {
            if (_alphaWidthRatiosBySprite.TryGetValue(sprite, out float[] widthRatios))
            {
                return widthRatios;
            }

            float[] calculatedWidthRatios = CalculateAlphaWidthRatios(sprite);
            _alphaWidthRatiosBySprite.Add(sprite, calculatedWidthRatios);
            return calculatedWidthRatios;
        }

        /// <summary>
        /// For each texture row, the span from the leftmost to the rightmost visible pixel, divided
        /// by the width. Gaps inside the span count as visible. In a 100-pixel-wide row visible
        /// from x 20 to 69, the ratio is 50/100 = 0.5. An empty texture rect gives an empty or
        /// all-zero array.
        /// </summary>
        private float[] CalculateAlphaWidthRatios(Sprite sprite)
        {
            Rect textureRect = sprite.textureRect;
            int width = Mathf.RoundToInt(textureRect.width);
            int height = Mathf.RoundToInt(textureRect.height);
            float[] widthRatios = new float[Mathf.Max(0, height)];
            if (width <= 0 || height <= 0)
            {
                return widthRatios;
            }

            Color32[] pixels = ReadSpritePixels(sprite, width, height);
            if (pixels == null || pixels.Length == 0)
            {
                return widthRatios;
            }

            int threshold = Mathf.RoundToInt(alphaThreshold * 255f);
            for (int y = 0; y < height; y++)
            {
                int rowStart = y * width;
                int minVisibleX = width;
                int maxVisibleX = -1;
                for (int x = 0; x < width; x++)
                {
                    if (pixels[rowStart + x].a <= threshold)
                    {
                        continue;
                    }

                    minVisibleX = Mathf.Min(minVisibleX, x);
                    maxVisibleX = Mathf.Max(maxVisibleX, x);
                }

                widthRatios[y] = maxVisibleX >= minVisibleX
                    ? Mathf.Clamp01((maxVisibleX - minVisibleX + 1f) / width)
                    : 0f;
            }

            return widthRatios;
        }

        /// <summary>
        /// Reads the sprite's rect from the texture's top mipmap on the CPU. Unity throws when a
        /// texture is not marked readable, and in that case the GPU path below is used.
        /// </summary>
        private static Color32[] ReadSpritePixels(Sprite sprite, int width, int height)
        {
            Texture2D texture = sprite.texture;
            Rect textureRect = sprite.textureRect;
            int x = Mathf.RoundToInt(textureRect.x);
            int y = Mathf.RoundToInt(textureRect.y);

            try
            {
                return texture.GetPixels32(0).ExtractRect(texture.width, x, y, width, height);
            }
            catch (System.Exception)
            {
                return ReadSpritePixelsFromRenderTexture(texture, x, y, width, height);
            }
        }

        /// <summary>
        /// Blits the whole texture into a temporary render texture and reads back only the sprite's
        /// rect. The finally block restores the previous active render texture and frees both
        /// temporaries, even if the read throws.
        /// </summary>
        private static Color32[] ReadSpritePixelsFromRenderTexture(Texture2D texture, int x, int y, int width, int height)
        {
            RenderTexture previousRenderTexture = RenderTexture.active;
            RenderTexture tempRenderTexture = RenderTexture.GetTemporary(
                texture.width,
                texture.height,
                0,
                RenderTextureFormat.ARGB32);
            Texture2D readableTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            try
            {
                Graphics.Blit(texture, tempRenderTexture);
                RenderTexture.active = tempRenderTexture;
                readableTexture.ReadPixels(new Rect(x, y, width, height), 0, 0);
                readableTexture.Apply(false, false);
                return readableTexture.GetPixels32();
            }
            finally
            {
                RenderTexture.active = previousRenderTexture;
                RenderTexture.ReleaseTemporary(tempRenderTexture);
                Object.Destroy(readableTexture);
            }
        }

        /// <summary>
        /// Serialized per-sprite width range. The two widths may be entered in either order,
        /// because GetImageWorldWidthRange sorts them.
        /// </summary>
        [System.Serializable]
        private sealed class PullSpriteSizeSetting
        {
            [InspectorName("画像")]
            public Sprite sprite;
            [InspectorName("最小横幅")]
            [Min(0.1f)] public float minWorldWidth = 1.8f;
            [InspectorName("最大横幅")]
            [Min(0.1f)] public float maxWorldWidth = 2.6f;
        }
    }
}
