/*
 * Drives an automatic pull on a DragPullGameController by alternating timed progress and rest
 * phases, and poses a Live2D model to match. Update runs the phase cycle: during progress it feeds
 * the controller a per-frame amount that falls as the pull width ratio grows and rises while the
 * player drags, and during rest it may roll a hover-triggered early end to a long rest. LateUpdate
 * then eases and vibrates two angle parameters toward the targets Update chose and overrides them
 * on the model. A resume rate saved to PlayerPrefs is raised by the controller's click-boost event
 * and sets how likely hovering is to end a long rest. A slider, found by name if unassigned, shows
 * a smoothed 0-1 power value.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using UnityEngine;
using UnityEngine.UI;

namespace ZENTAREN
{
    /// <summary>
    /// Unity runs this component's Update and LateUpdate after scripts with a lower execution
    /// order, so its controller calls and parameter overrides come after theirs in each frame.
    /// </summary>
    [DefaultExecutionOrder(20001)]
    public sealed class PullAutoProgressController : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key under which longRestResumeRate is stored; it is read in Awake and
        /// written whenever the rate changes.
        /// </summary>
        private const string LongRestResumeRateSaveKey = "ZENTAREN.Save.LongRestResumeRate";

        [SerializeField] private DragPullGameController controller;
        [SerializeField] private CubismModel live2DModel;
        [SerializeField] private Live2DExpressionPatternController expressionController;
        [SerializeField] private bool autoProgressEnabled = true;
        /// <summary>
        /// The progress rate is interpolated from maxProgressPerSecond at width ratio 0 down to
        /// minProgressPerSecond at ratio 1, so the two fields are swapped relative to width.
        /// </summary>
        [SerializeField, Min(0f)] private float minProgressPerSecond = 0.08f;
        [SerializeField, Min(0f)] private float maxProgressPerSecond = 0.32f;
        [SerializeField, Min(0f)] private float minProgressDuration = 0.35f;
        [SerializeField, Min(0f)] private float maxProgressDuration = 0.9f;
        [SerializeField, Min(0f)] private float minRestDuration = 0.45f;
        [SerializeField, Min(0f)] private float maxRestDuration = 1.4f;
        /// <summary>
        /// Long-rest probability is longRestChance plus longRestWidthChanceBonus times the width
        /// ratio, clamped to 0-1; with the defaults a full width gives 0.08 + 0.25 = 0.33.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float longRestChance = 0.08f;
        [SerializeField, Range(0f, 1f)] private float longRestWidthChanceBonus = 0.25f;
        [SerializeField, Min(0f)] private float minLongRestDuration = 3f;
        [SerializeField, Min(0f)] private float maxLongRestDuration = 6f;
        [SerializeField, Min(0f)] private float clickResumeRateAdd = 100f;
        /// <summary>
        /// Persisted value, never below zero; the inspector value only serves as the default when
        /// no saved value exists.
        /// </summary>
        [SerializeField, Min(0f)] private float longRestResumeRate;
        /// <summary>
        /// Resume rate at which a hover roll always succeeds; it also divides the rate to give the
        /// 0-1 input of the probability curve.
        /// </summary>
        [SerializeField, Min(1f)] private float hoverResumeGuaranteedRate = 1000f;
        [SerializeField, Min(0f)] private float hoverResumeCheckInterval = 0.25f;
        [SerializeField, Min(0f)] private float hoverResumeExpressionLeadSeconds = 0.2f;
        [SerializeField, Min(0f)] private float hoverResumeStartDelaySeconds = 0.8f;
        /// <summary>
        /// Maps the normalized resume rate to a hover-resume probability; an empty curve falls back
        /// to the normalized rate itself.
        /// </summary>
        [SerializeField] private AnimationCurve hoverResumeProbabilityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField, Min(1f)] private float playerDragBoostMultiplier = 2f;
        [SerializeField] private string angleYParameterId = "ParamAngleY";
        [SerializeField] private string bodyAngleYParameterId = "ParamBodyAngleY";
        /// <summary>
        /// Head and body angle targets eased to at the start of each progress phase; rest phases
        /// ease both back to zero.
        /// </summary>
        [SerializeField] private float angleYProgressTarget = -15f;
        [SerializeField] private float bodyAngleYProgressTarget = 15f;
        [SerializeField, Min(0.01f)] private float poseEaseDuration = 0.25f;
        [SerializeField] private AnimationCurve poseEaseCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField, Min(0f)] private float vibrationAmplitude = 1.5f;
        [SerializeField, Min(0f)] private float vibrationFrequency = 18f;
        [SerializeField, Min(0f)] private float autoProgressPowerDisplaySmoothing = 12f;
        [SerializeField] private Slider autoProgressPowerSlider;
        [SerializeField] private bool hidePowerGaugeWhenUnavailable = true;

        private CubismParameter _angleYParameter;
        private CubismParameter _bodyAngleYParameter;
        private bool _isProgressing;
        private bool _isLongResting;
        private bool _isPoseEasing;
        private float _phaseTimer;
        private float _poseEaseTimer;
        private float _poseEaseStartAngleY;
        private float _poseEaseStartBodyAngleY;
        private float _poseTargetAngleY;
        private float _poseTargetBodyAngleY;
        private float _poseAngleY;
        private float _poseBodyAngleY;
        private float _vibrationTimer;
        private float _hoverResumeCheckTimer;
        /// <summary>
        /// Negative means no hover resume is pending; zero or more is the time left before a
        /// pending resume starts progress.
        /// </summary>
        private float _hoverResumeLeadTimer = -1f;
        /// <summary>
        /// Target gauge value set by Update; _displayedAutoProgressPower01 trails it with
        /// exponential smoothing.
        /// </summary>
        private float _currentAutoProgressPower01;
        private float _displayedAutoProgressPower01;
        private bool _clickBoostPointerInside;
        /// <summary>
        /// Controller instance the click-boost handler is currently attached to, so a changed
        /// controller reference is detected and re-subscribed.
        /// </summary>
        private DragPullGameController _subscribedController;

        /// <summary>
        /// True only while a progress phase is running and auto progress is currently allowed at
        /// all.
        /// </summary>
        public bool IsProgressing =>
            _isProgressing &&
            autoProgressEnabled &&
            controller != null &&
            controller.CanAutoProgress();

        public bool IsLongResting =>
            _isLongResting &&
            autoProgressEnabled &&
            controller != null &&
            controller.CanAutoProgress();

        public float LongRestResumeRate => longRestResumeRate;
        public float CurrentAutoProgressPower01 => _currentAutoProgressPower01;

        /// <summary>
        /// The saved rate is loaded first so later logic sees it; the component always starts in a
        /// short rest, never a long one. OnEnable repeats the resolve and rest steps right after.
        /// </summary>
        private void Awake()
        {
            LoadLongRestResumeRate();
            ResolveController();
            SubscribeController();
            ResolveLive2DParameters();
            ResolveExpressionController();
            ResolvePowerGauge();
            StartRestPhase(false);
        }

        private void OnEnable()
        {
            ResolveController();
            SubscribeController();
            ResolveLive2DParameters();
            ResolveExpressionController();
            ResolvePowerGauge();
            StartRestPhase(false);
        }

        /// <summary>
        /// Detaches the event handler and releases the controller and expressions so nothing keeps
        /// running from a disabled component; the smoothed display value is left where it was.
        /// </summary>
        private void OnDisable()
        {
            UnsubscribeController();
            expressionController?.StopAutoProgressExpression();
            expressionController?.StopHeldRestExpression();

            if (controller != null)
            {
                controller.SetAutoProgressActive(false);
            }

            SetAutoProgressPower(0f, false);
            SetPowerGaugeVisible(false);
        }

        /// <summary>
        /// References are re-resolved every frame so a controller or slider that appears later is
        /// picked up.
        /// </summary>
        private void Update()
        {
            ResolveController();
            SubscribeController();
            ResolvePowerGauge();

            // When auto progress is unavailable, an active progress phase drops to a short rest
            // and the power reads as unavailable, which can hide the gauge.
            if (!autoProgressEnabled || controller == null || !controller.CanAutoProgress())
            {
                if (_isProgressing && controller != null)
                {
                    StartRestPhase(false);
                }

                SetAutoProgressPower(0f, false);
                UpdatePowerGauge();
                return;
            }

            // While a hover resume is pending, the controller is held inactive and the phase timer
            // is not advanced; progress starts once the lead time runs out.
            if (_hoverResumeLeadTimer >= 0f)
            {
                _hoverResumeLeadTimer -= Time.deltaTime;
                controller.SetAutoProgressActive(false);
                SetAutoProgressPower(0f, false);
                UpdatePowerGauge();

                if (_hoverResumeLeadTimer <= 0f)
                {
                    _hoverResumeLeadTimer = -1f;
                    StartProgressPhase();
                }

                return;
            }

            // During the ease into the progress pose the controller stays active but no progress
            // is applied and the phase timer does not tick, so the progress duration only counts
            // once the pose has arrived.
            if (_isProgressing && _isPoseEasing)
            {
                controller.SetAutoProgressActive(true);
                return;
            }

            // A finished progress phase moves to rest with long rests allowed; a finished rest,
            // short or long, starts progress.
            _phaseTimer -= Time.deltaTime;
            if (_phaseTimer <= 0f)
            {
                if (_isProgressing)
                {
                    StartRestPhase(true);
                }
                else
                {
                    StartProgressPhase();
                }
            }

            // Checked again because StartProgressPhase just above starts a new pose ease.
            if (_isProgressing && _isPoseEasing)
            {
                controller.SetAutoProgressActive(true);
                return;
            }

            // During rest the power is zero but still marked available, so the gauge stays shown
            // and decays toward zero.
            if (!_isProgressing)
            {
                UpdateHoverResumeFromLongRest();
                controller.SetAutoProgressActive(false);
                SetAutoProgressPower(0f, true);
                UpdatePowerGauge();
                return;
            }

            controller.SetAutoProgressActive(true);
            // Example with the defaults: width ratio 0.25 gives Lerp(0.32, 0.08, 0.25) = 0.26 per
            // second, and 0.52 while the player pulls; the gauge clamps 0.52 to a full 1.
            float widthRatio = Mathf.Clamp01(controller.GetCurrentPullWidthRatio());
            float progressPerSecond = Mathf.Lerp(maxProgressPerSecond, minProgressPerSecond, widthRatio);
            if (controller.IsPlayerPulling)
            {
                progressPerSecond *= playerDragBoostMultiplier;
            }
            SetAutoProgressPower(progressPerSecond, true);
            UpdatePowerGauge();
            // Progress is scaled by the frame time, so the amount per second does not depend on
            // frame rate.
            controller.ApplyAutoProgress(progressPerSecond * Time.deltaTime);
        }

        /// <summary>
        /// Pose values are written after Update has picked phase and targets; parameters stay unset
        /// until the model and IDs are found.
        /// </summary>
        private void LateUpdate()
        {
            ResolveLive2DParameters();
            UpdatePoseValues();

            if (_angleYParameter != null)
            {
                _angleYParameter.OverrideValue(_poseAngleY);
            }

            if (_bodyAngleYParameter != null)
            {
                _bodyAngleYParameter.OverrideValue(_poseBodyAngleY);
            }
        }

        /// <summary>
        /// Falls back to a DragPullGameController on the same GameObject.
        /// </summary>
        private void ResolveController()
        {
            if (controller == null)
            {
                controller = GetComponent<DragPullGameController>();
            }
        }

        /// <summary>
        /// Does nothing while the reference is unchanged; otherwise it moves the handler to the new
        /// controller, or just detaches it when the reference became null.
        /// </summary>
        private void SubscribeController()
        {
            if (_subscribedController == controller)
            {
                return;
            }

            UnsubscribeController();
            _subscribedController = controller;

            if (_subscribedController != null)
            {
                _subscribedController.ClickBoostApplied += HandleClickBoostApplied;
            }
        }

        private void UnsubscribeController()
        {
            if (_subscribedController == null)
            {
                return;
            }

            _subscribedController.ClickBoostApplied -= HandleClickBoostApplied;
            _subscribedController = null;
        }

        private void ResolveExpressionController()
        {
            if (expressionController == null)
            {
                expressionController = GetComponent<Live2DExpressionPatternController>();
            }
        }

        /// <summary>
        /// While unassigned, the slider is searched across the scene on every call, inactive
        /// objects included, and the first one named AutoProgressPowerSlider is taken. The 0-1
        /// float range is reapplied on each call.
        /// </summary>
        private void ResolvePowerGauge()
        {
            if (autoProgressPowerSlider == null)
            {
                Slider[] sliders = FindObjectsByType<Slider>(FindObjectsInactive.Include, FindObjectsSortMode.None);

                for (int i = 0; i < sliders.Length; i++)
                {
                    if (sliders[i].name == "AutoProgressPowerSlider")
                    {
                        autoProgressPowerSlider = sliders[i];
                        break;
                    }
                }
            }

            if (autoProgressPowerSlider == null)
            {
                return;
            }

            autoProgressPowerSlider.minValue = 0f;
            autoProgressPowerSlider.maxValue = 1f;
            autoProgressPowerSlider.wholeNumbers = false;
        }

        /// <summary>
        /// Only toggles the GameObject when its active state differs from the requested one.
        /// </summary>
        public void SetPowerGaugeVisible(bool visible)
        {
            ResolvePowerGauge();

            if (autoProgressPowerSlider != null && autoProgressPowerSlider.gameObject.activeSelf != visible)
            {
                autoProgressPowerSlider.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Normalizes a rate between the smaller and larger of the two rate fields; with the
        /// defaults 0.2 per second gives (0.2 - 0.08) / 0.24 = 0.5. Equal bounds give a full gauge.
        /// </summary>
        private void SetAutoProgressPower(float progressPerSecond, bool available)
        {
            if (!available)
            {
                _currentAutoProgressPower01 = 0f;
                return;
            }

            float min = Mathf.Min(minProgressPerSecond, maxProgressPerSecond);
            float max = Mathf.Max(minProgressPerSecond, maxProgressPerSecond);

            _currentAutoProgressPower01 = Mathf.Approximately(min, max)
                ? 1f
                : Mathf.Clamp01(Mathf.InverseLerp(min, max, progressPerSecond));
        }

        /// <summary>
        /// With hidePowerGaugeWhenUnavailable off the gauge shows whenever this component is
        /// active. Smoothing uses blend = 1 - e^(-k·dt), independent of frame rate: k = 12 at 60
        /// fps gives about 0.18 of the gap per frame.
        /// </summary>
        private void UpdatePowerGauge()
        {
            if (autoProgressPowerSlider == null)
            {
                return;
            }

            bool shouldDisplay = isActiveAndEnabled && (!hidePowerGaugeWhenUnavailable || (autoProgressEnabled && controller != null && controller.CanAutoProgress()));
            if (autoProgressPowerSlider.gameObject.activeSelf != shouldDisplay)
            {
                autoProgressPowerSlider.gameObject.SetActive(shouldDisplay);
            }

            if (!shouldDisplay)
            {
                return;
            }

            float blend = autoProgressPowerDisplaySmoothing <= 0f
                ? 1f
                : 1f - Mathf.Exp(-autoProgressPowerDisplaySmoothing * Time.deltaTime);

            _displayedAutoProgressPower01 = Mathf.Lerp(_displayedAutoProgressPower01, _currentAutoProgressPower01, blend);
            autoProgressPowerSlider.SetValueWithoutNotify(_displayedAutoProgressPower01);
        }

        /// <summary>
        /// Falls back to the first CubismModel in the scene; each parameter is looked up once and
        /// cached, and blank IDs are skipped.
        /// </summary>
        private void ResolveLive2DParameters()
        {
            if (live2DModel == null)
            {
                live2DModel = FindFirstObjectByType<CubismModel>();
            }

            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            if (_angleYParameter == null && !string.IsNullOrWhiteSpace(angleYParameterId))
            {
                _angleYParameter = live2DModel.Parameters.FindById(angleYParameterId);
            }

            if (_bodyAngleYParameter == null && !string.IsNullOrWhiteSpace(bodyAngleYParameterId))
            {
                _bodyAngleYParameter = live2DModel.Parameters.FindById(bodyAngleYParameterId);
            }
        }

        /// <summary>
        /// An active ease runs alone and suppresses vibration; LerpUnclamped lets a curve that
        /// overshoots 0-1 carry the pose beyond its target. At the end the pose snaps to target and
        /// the vibration clock restarts from zero.
        /// </summary>
        private void UpdatePoseValues()
        {
            if (_isPoseEasing)
            {
                _poseEaseTimer += Time.deltaTime;
                float time = Mathf.Clamp01(_poseEaseTimer / poseEaseDuration);
                float curved = poseEaseCurve != null ? poseEaseCurve.Evaluate(time) : time;

                _poseAngleY = Mathf.LerpUnclamped(_poseEaseStartAngleY, _poseTargetAngleY, curved);
                _poseBodyAngleY = Mathf.LerpUnclamped(_poseEaseStartBodyAngleY, _poseTargetBodyAngleY, curved);

                if (time >= 1f)
                {
                    _isPoseEasing = false;
                    _poseAngleY = _poseTargetAngleY;
                    _poseBodyAngleY = _poseTargetBodyAngleY;
                    _vibrationTimer = 0f;
                }

                return;
            }

            // Vibration runs only in progress after easing. Head and body move in opposite
            // directions; with the defaults the head swings between -16.5 and -13.5 at 18 cycles
            // per second.
            if (!_isProgressing || vibrationAmplitude <= 0f || vibrationFrequency <= 0f)
            {
                _poseAngleY = _poseTargetAngleY;
                _poseBodyAngleY = _poseTargetBodyAngleY;
                return;
            }

            _vibrationTimer += Time.deltaTime;
            float vibration = Mathf.Sin(_vibrationTimer * vibrationFrequency * Mathf.PI * 2f) * vibrationAmplitude;
            _poseAngleY = _poseTargetAngleY + vibration;
            _poseBodyAngleY = _poseTargetBodyAngleY - vibration;
        }

        /// <summary>
        /// The ease starts from the current pose, vibration offset included, so switching phases
        /// mid-ease or mid-shake causes no jump.
        /// </summary>
        private void StartPoseEase(float angleY, float bodyAngleY)
        {
            _poseEaseStartAngleY = _poseAngleY;
            _poseEaseStartBodyAngleY = _poseBodyAngleY;
            _poseTargetAngleY = angleY;
            _poseTargetBodyAngleY = bodyAngleY;
            _poseEaseTimer = 0f;
            _isPoseEasing = true;
        }

        /// <summary>
        /// Clears any long rest and pending hover lead; the duration is drawn between the smaller
        /// and larger field, so swapped inspector values still give a valid range.
        /// </summary>
        private void StartProgressPhase()
        {
            _isProgressing = true;
            _isLongResting = false;
            _hoverResumeLeadTimer = -1f;
            expressionController?.StopHeldRestExpression();
            expressionController?.PlayAutoProgressExpression();
            StartPoseEase(angleYProgressTarget, bodyAngleYProgressTarget);
            _phaseTimer = Random.Range(Mathf.Min(minProgressDuration, maxProgressDuration), Mathf.Max(minProgressDuration, maxProgressDuration));
        }

        /// <summary>
        /// The width ratio is read when the rest starts; a long rest is only possible when
        /// allowLongRest is set, which Update does only after a finished progress phase.
        /// </summary>
        private void StartRestPhase(bool allowLongRest)
        {
            _isProgressing = false;
            _hoverResumeLeadTimer = -1f;
            expressionController?.StopAutoProgressExpression();
            StartPoseEase(0f, 0f);

            float widthRatio = controller != null ? Mathf.Clamp01(controller.GetCurrentPullWidthRatio()) : 0f;
            float longRestProbability = Mathf.Clamp01(longRestChance + (longRestWidthChanceBonus * widthRatio));

            _isLongResting = allowLongRest && Random.value < longRestProbability;
            if (_isLongResting)
            {
                expressionController?.PlayHeldRestExpression();
                _phaseTimer = Random.Range(Mathf.Min(minLongRestDuration, maxLongRestDuration), Mathf.Max(minLongRestDuration, maxLongRestDuration));
            }
            else
            {
                expressionController?.StopHeldRestExpression();
                _phaseTimer = Random.Range(Mathf.Min(minRestDuration, maxRestDuration), Mathf.Max(minRestDuration, maxRestDuration));
            }

            if (controller != null)
            {
                controller.SetAutoProgressActive(false);
            }
        }

        /// <summary>
        /// Entering zeroes the check timer, so the next long-rest frame rolls immediately instead
        /// of waiting a full interval.
        /// </summary>
        public void SetClickBoostPointerInside(bool inside)
        {
            _clickBoostPointerInside = inside;
            if (inside)
            {
                _hoverResumeCheckTimer = 0f;
            }
        }

        /// <summary>
        /// Negative amounts are ignored and the rate stops at zero; the result is saved at once.
        /// </summary>
        public void ReduceLongRestResumeRate(float amount)
        {
            longRestResumeRate = Mathf.Max(0f, longRestResumeRate - Mathf.Max(0f, amount));
            SaveLongRestResumeRate();
        }

        /// <summary>
        /// Clears the rate and any pending hover resume in memory only; PlayerPrefs keeps the old
        /// value until the next save.
        /// </summary>
        public void ResetSavedLongRestResumeRateForRuntime()
        {
            longRestResumeRate = 0f;
            _hoverResumeCheckTimer = 0f;
            _hoverResumeLeadTimer = -1f;
        }

        /// <summary>
        /// Each click boost raises and saves the rate, and during a long rest also ends it at once,
        /// without the hover expression lead.
        /// </summary>
        private void HandleClickBoostApplied()
        {
            longRestResumeRate = Mathf.Max(0f, longRestResumeRate + Mathf.Max(0f, clickResumeRateAdd));
            SaveLongRestResumeRate();

            if (IsLongResting)
            {
                StartProgressPhase();
            }
        }

        /// <summary>
        /// The current field value is the default when the key is absent; negative stored values
        /// are raised to zero.
        /// </summary>
        private void LoadLongRestResumeRate()
        {
            longRestResumeRate = Mathf.Max(0f, PlayerPrefs.GetFloat(LongRestResumeRateSaveKey, longRestResumeRate));
        }

        private void SaveLongRestResumeRate()
        {
            PlayerPrefs.SetFloat(LongRestResumeRateSaveKey, Mathf.Max(0f, longRestResumeRate));
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Rolls only during a long rest while the pointer is inside, with no resume already
        /// pending, and at most once per check interval (minimum 0.01 s). If the expression
        /// controller accepts the hover expression, the voice plays and the lead waits at least the
        /// expression's minimum display time.
        /// </summary>
        private void UpdateHoverResumeFromLongRest()
        {
            if (!_isLongResting || !_clickBoostPointerInside || _hoverResumeLeadTimer >= 0f)
            {
                return;
            }

            _hoverResumeCheckTimer -= Time.deltaTime;
            if (_hoverResumeCheckTimer > 0f)
            {
                return;
            }

            _hoverResumeCheckTimer = Mathf.Max(0.01f, hoverResumeCheckInterval);
            if (!RollHoverResume())
            {
                return;
            }

            float expressionMinimumDelay = 0f;
            if (expressionController != null && expressionController.PlayHoverAutoResumeExpression(hoverResumeExpressionLeadSeconds))
            {
                expressionMinimumDelay = expressionController.HoverAutoResumeMinimumDisplaySeconds;
                GameAudioController.Instance?.PlayHoverAutoProgressVoice();
            }

            // Example: a 0.8 s start delay and a 1.2 s expression minimum give a 1.2 s lead; only
            // a zero delay starts progress in the same frame.
            float delay = Mathf.Max(0f, hoverResumeStartDelaySeconds, expressionMinimumDelay);
            if (delay <= 0f)
            {
                StartProgressPhase();
                return;
            }

            _hoverResumeLeadTimer = delay;
        }

        /// <summary>
        /// Example: rate 500 with a guaranteed rate of 1000 gives 0.5, which the default linear
        /// curve turns into a 50% chance per roll; rate 1000 or more always succeeds.
        /// </summary>
        private bool RollHoverResume()
        {
            float normalizedResumeRate = Mathf.Clamp01(longRestResumeRate / Mathf.Max(1f, hoverResumeGuaranteedRate));
            if (normalizedResumeRate >= 1f)
            {
                return true;
            }

            float resumeProbability = hoverResumeProbabilityCurve != null && hoverResumeProbabilityCurve.length > 0
                ? Mathf.Clamp01(hoverResumeProbabilityCurve.Evaluate(normalizedResumeRate))
                : normalizedResumeRate;

            return Random.value < resumeProbability;
        }
    }
}
