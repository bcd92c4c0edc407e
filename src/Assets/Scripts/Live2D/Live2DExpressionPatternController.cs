/*
 * Drives a Live2D model's parameters through named poses: each pose blends from the live values to
 * its targets, may hold, then blends back to the values saved when it, or the pose it replaced,
 * started. Held requests (click hold, fast drag, drag, auto progress, rest) fill priority slots,
 * and ActivateBestHeldExpression shows the highest filled slot whenever a slot or the current pose
 * changes; one-shot poses play once and then hand back to that choice. ApplyExpressionFrame
 * advances the timers and writes overrides each frame. The runtime driver calls it inside the
 * Cubism update controller when the model has one, and LateUpdate calls it otherwise.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using System;
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// Plays Live2D characteristic expressions as reusable temporary poses.
    ///
    /// An expression is a set of Cubism parameter values with one name, for example
    /// "ParamAngleX = -10" as "head turned sharply left". Each timed pose consists of up
    /// to three phases: Blend In, Hold, and Blend Out.
    /// </summary>
    [DefaultExecutionOrder(20010)]
    public sealed class Live2DExpressionPatternController : MonoBehaviour
    {
        /// <summary>
        /// One parameter target in a pose; parameterId is looked up with FindById on the model's
        /// parameters, and entries whose id is blank or not found are skipped both when a pose
        /// starts and when it is applied.
        /// </summary>
        [Serializable]
        public sealed class ParameterValue
        {
            public string parameterId;
            public float value;
        }

        /// <summary>
        /// A named pose; only patterns with a non-null, non-empty parameters array are eligible in
        /// SelectRandomPattern, and name is what CurrentExpressionName shows.
        /// </summary>
        [Serializable]
        public sealed class ExpressionPattern
        {
            public string name;
            public ParameterValue[] parameters;
        }

        /// <summary>
        /// Identifiers of what requested the current pose; they feed GetStateName and decide which
        /// held slot a Stop call or a priority check refers to.
        /// </summary>
        private const int STATE_NONE = 0;
        private const int STATE_AUTO_PROGRESS = 1;
        private const int STATE_DRAG = 2;
        private const int STATE_FAST_DRAG = 3;
        private const int STATE_CLICK_HOLD = 4;
        private const int STATE_NEXT_PULL_START = 5;
        private const int STATE_CLICK_INSTANT = 6;
        private const int STATE_REST_START = 7;
        private const int STATE_FALL_START = 8;
        private const int STATE_HOVER_AUTO_RESUME = 9;

        /// <summary>
        /// Index of the current phase in ApplyExpressionFrame and AdvancePhase: blend toward the
        /// targets, stay on the targets, blend back.
        /// </summary>
        private const int PHASE_IN = 0;
        private const int PHASE_HOLD = 1;
        private const int PHASE_OUT = 2;
        private const int PHASE_NONE = 0;

        /// <summary>
        /// Model whose parameters are overridden; when left unassigned, ResolveLive2DModel fills it
        /// with any CubismModel found in the scene.
        /// </summary>
        [SerializeField] private CubismModel live2DModel;

        /// <summary>
        /// Default timings for held poses and for the plain StartPattern overload; a zero blend-in
        /// jumps straight to the targets on the first frame because ApplyExpressionFrame treats a
        /// zero duration as t = 1.
        /// </summary>
        [SerializeField, Min(0.0f)] private float blendInSeconds = 0.12f;
        [SerializeField, Min(0.0f)] private float holdSeconds = 0.45f;
        [SerializeField, Min(0.0f)] private float blendOutSeconds = 0.18f;

        /// <summary>
        /// Blend-in and curve used only by PlayRestExpression; the held rest slot uses the default
        /// timings above.
        /// </summary>
        [SerializeField, Min(0.0f)] private float restBlendInSeconds = 0.16f;
        [SerializeField] private AnimationCurve restBlendCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        /// <summary>
        /// Click instant poses wait this long before starting, and during that wait a click hold
        /// pose neither activates nor counts down.
        /// </summary>
        [SerializeField, Min(0.0f)] private float clickInstantDelaySeconds = 0.7f;
        [SerializeField, Min(0.0f)] private float clickInstantBlendInSeconds = 0.04f;
        /// <summary>
        /// The hover blend-in also delays the body drop, the motion seconds set the length of the
        /// shake window and the minimum display time, and the two ids name the extra parameters
        /// moved on top of the hover pose.
        /// </summary>
        [SerializeField, Min(0.0f)] private float hoverAutoResumeBlendInSeconds = 0.08f;
        [SerializeField] private AnimationCurve hoverAutoResumeBlendCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField, Min(0.01f)] private float hoverAutoResumeMotionSeconds = 1.5f;
        [SerializeField] private string hoverAutoResumeShakeParameterId = "ParamAngleX";
        [SerializeField] private float hoverAutoResumeShakeAmplitude = 12.0f;
        [SerializeField, Min(0.5f)] private float hoverAutoResumeShakeCycles = 3.0f;
        [SerializeField, Range(0f, 1f)] private float hoverAutoResumeShakeStart01 = 0.45f;
        [SerializeField] private string hoverAutoResumeBodyParameterId = "ParamBodyAngleY";
        [SerializeField] private float hoverAutoResumeBodyDrop = -5.0f;
        [SerializeField, Min(0.0f)] private float hoverAutoResumeBodyDropSeconds = 0.12f;

        /// <summary>
        /// Candidate pools for each request; one valid entry is picked at random per request, and
        /// an empty or all-invalid pool makes the request do nothing.
        /// </summary>
        [SerializeField] private ExpressionPattern[] autoProgressPatterns;
        [SerializeField] private ExpressionPattern[] dragPatterns;
        [SerializeField] private ExpressionPattern[] fastDragPatterns;
        [SerializeField] private ExpressionPattern[] nextPullStartPatterns;
        [SerializeField] private ExpressionPattern[] clickInstantPatterns;
        [SerializeField] private ExpressionPattern[] clickHoldPatterns;
        [SerializeField] private ExpressionPattern[] restStartPatterns;
        [SerializeField] private ExpressionPattern[] hoverAutoResumePatterns;
        [SerializeField] private ExpressionPattern[] fallStartPatterns;

        /// <summary>
        /// _currentPattern is the one pose being written; _startValues are the values Blend Out
        /// returns to, _blendStartValues the live values Blend In starts from, and _releaseValues,
        /// when not null, the values Blend Out starts from.
        /// </summary>
        private ExpressionPattern _currentPattern;
        private float[] _startValues;
        private float[] _blendStartValues;
        private float[] _releaseValues;
        /// <summary>
        /// _timer counts seconds inside the current phase and is reset by AdvancePhase;
        /// _holdCurrentPattern keeps the pose in Hold until it is replaced or blended out.
        /// </summary>
        private float _timer;
        private int _phase;
        private int _currentState;
        private bool _holdCurrentPattern;
        /// <summary>
        /// Durations and curve captured by StartPattern for the current pose, so later changes to
        /// the serialized defaults do not alter a pose already playing.
        /// </summary>
        private float _currentBlendInSeconds;
        private float _currentHoldSeconds;
        private float _currentBlendOutSeconds;
        private AnimationCurve _currentBlendCurve;

        /// <summary>
        /// Held slots checked by GetBestActiveHeldPattern; a non-null slot means that request is
        /// still active even while another pose is showing.
        /// </summary>
        private ExpressionPattern _activeAutoProgressPattern;
        private ExpressionPattern _activeDragPattern;
        private ExpressionPattern _activeFastDragPattern;
        private ExpressionPattern _activeClickHoldPattern;
        private ExpressionPattern _activeRestPattern;
        /// <summary>
        /// A click instant pose waiting for its delay, plus the remaining seconds for it and for
        /// the click hold slot.
        /// </summary>
        private ExpressionPattern _pendingClickInstantPattern;
        private float _pendingClickInstantTimer;
        private float _clickHoldTimer;

        /// <summary>
        /// Cached shake and body parameters for the hover motion, keyed by the id they were found
        /// with, plus their values at the hover start and the time elapsed since then.
        /// </summary>
        private CubismParameter _hoverAutoResumeShakeParameter;
        private CubismParameter _hoverAutoResumeBodyParameter;
        private string _hoverAutoResumeShakeResolvedId;
        private string _hoverAutoResumeBodyResolvedId;
        private float _hoverAutoResumeShakeBaseValue;
        private float _hoverAutoResumeBodyBaseValue;
        private float _hoverAutoResumeMotionTimer;
        /// <summary>
        /// Component on the model that calls ApplyExpressionFrame from the Cubism update sequence.
        /// </summary>
        private Live2DExpressionRuntimeDriver _runtimeDriver;

        /// <summary>
        /// Name of the pose being written, or "-" when none is playing or its name is blank.
        /// </summary>
        public string CurrentExpressionName
        {
            get
            {
                return _currentPattern == null || string.IsNullOrWhiteSpace(_currentPattern.name) ? "-" : _currentPattern.name;
            }
        }

        public string CurrentExpressionStateName
        {
            get
            {
                return GetStateName(_currentState);
            }
        }

        public string CurrentExpressionPhaseName
        {
            get
            {
                return _currentPattern == null ? "-" : GetPhaseName(_phase);
            }
        }

        /// <summary>
        /// True while a hover auto resume pose is current, including its Blend Out, since the state
        /// is cleared only when Blend Out ends.
        /// </summary>
        public bool IsHoverAutoResumeExpressionActive
        {
            get
            {
                return _currentPattern != null && _currentState == STATE_HOVER_AUTO_RESUME;
            }
        }

        /// <summary>
        /// Uses the same 0.01 floor as ApplyHoverAutoResumeMotion, so callers can wait out the
        /// whole shake window; with the default 1.5 this returns 1.5.
        /// </summary>
        public float HoverAutoResumeMinimumDisplaySeconds
        {
            get
            {
                return Mathf.Max(0.01f, hoverAutoResumeMotionSeconds);
            }
        }

        /// <summary>
        /// Each Play/Stop pair fills or clears one held slot; Play picks a new random pattern, and
        /// Stop changes the pose only if that state is the one showing.
        /// </summary>
        public void PlayAutoProgressExpression()
        {
            StartHeldExpression(STATE_AUTO_PROGRESS, autoProgressPatterns);
        }

        public void StopAutoProgressExpression()
        {
            StopHeldExpression(STATE_AUTO_PROGRESS);
        }

        public void PlayDragExpression()
        {
            StartHeldExpression(STATE_DRAG, dragPatterns);
        }

        public void StopDragExpression()
        {
            StopHeldExpression(STATE_DRAG);
        }

        public void PlayFastDragExpression()
        {
            StartHeldExpression(STATE_FAST_DRAG, fastDragPatterns);
        }

        public void StopFastDragExpression()
        {
            StopHeldExpression(STATE_FAST_DRAG);
        }

        /// <summary>
        /// One-shot pose with the default timings; when its Blend Out ends, AdvancePhase hands back
        /// to any held slot that is still filled.
        /// </summary>
        public void PlayNextPullStartExpression()
        {
            ExpressionPattern pattern = SelectRandomPattern(nextPullStartPatterns);
            if (pattern != null)
            {
                StartPattern(pattern, STATE_NEXT_PULL_START, false);
            }
        }

        /// <summary>
        /// With the default 0.7 second delay the pose is stored and later started by
        /// UpdatePendingClickInstant; a second click before then replaces the stored pattern and
        /// restarts the delay.
        /// </summary>
        public void PlayClickInstantExpression()
        {
            ExpressionPattern pattern = SelectRandomPattern(clickInstantPatterns);
            if (pattern == null)
            {
                return;
            }

            if (clickInstantDelaySeconds <= 0.0f)
            {
                StartClickInstantPattern(pattern);
                return;
            }

            _pendingClickInstantPattern = pattern;
            _pendingClickInstantTimer = clickInstantDelaySeconds;
        }

        /// <summary>
        /// Fills the click hold slot for the given seconds, clamped at zero; zero clears the slot
        /// on the first frame it is allowed to count down.
        /// </summary>
        public void PlayClickHoldExpression(float seconds)
        {
            ExpressionPattern pattern = SelectRandomPattern(clickHoldPatterns);
            if (pattern == null)
            {
                return;
            }

            _activeClickHoldPattern = pattern;
            _clickHoldTimer = Mathf.Max(0.0f, seconds);

            // While a click instant pose is waiting, or playing unheld, the slot is only recorded;
            // it is shown once that pose ends and AdvancePhase calls ActivateBestHeldExpression.
            if (_pendingClickInstantPattern != null || _currentState == STATE_CLICK_INSTANT && !_holdCurrentPattern)
            {
                return;
            }

            ActivateBestHeldExpression();
        }

        /// <summary>
        /// One-shot rest pose with its own blend-in and curve, unlike PlayHeldRestExpression, which
        /// fills the lowest-priority held slot.
        /// </summary>
        public void PlayRestExpression()
        {
            ExpressionPattern pattern = SelectRandomPattern(restStartPatterns);
            if (pattern != null)
            {
                StartPattern(pattern, STATE_REST_START, false, restBlendInSeconds, holdSeconds, blendOutSeconds, restBlendCurve);
            }
        }

        public void PlayHeldRestExpression()
        {
            ExpressionPattern pattern = SelectRandomPattern(restStartPatterns);
            if (pattern == null)
            {
                return;
            }

            _activeRestPattern = pattern;
            ActivateBestHeldExpression();
        }

        /// <summary>
        /// Starts the hover pose as a held pose, so it stays in Hold until another pose replaces it
        /// or ActivateBestHeldExpression blends it out; returns false when the pool has no valid
        /// pattern.
        /// </summary>
        public bool PlayHoverAutoResumeExpression(float holdDuration)
        {
            ExpressionPattern pattern = SelectRandomPattern(hoverAutoResumePatterns);
            if (pattern == null)
            {
                return false;
            }

            float requestedHoldSeconds = Mathf.Max(0.0f, holdDuration);
            StartPattern(pattern, STATE_HOVER_AUTO_RESUME, true, hoverAutoResumeBlendInSeconds, requestedHoldSeconds, blendOutSeconds, hoverAutoResumeBlendCurve);
            return true;
        }

        /// <summary>
        /// Clears the rest slot, and only when the held rest pose is the one showing does the next
        /// held slot take over or the pose blend out.
        /// </summary>
        public void StopHeldRestExpression()
        {
            _activeRestPattern = null;

            if (_currentState == STATE_REST_START && _holdCurrentPattern)
            {
                ActivateBestHeldExpression();
            }
        }

        /// <summary>
        /// Every held slot is cleared first, so when the fall pose ends AdvancePhase finds nothing
        /// to resume and no held pose returns.
        /// </summary>
        public void PlayFallStartExpression()
        {
            ClearHeldExpressions();
            ExpressionPattern pattern = SelectRandomPattern(fallStartPatterns);
            if (pattern != null)
            {
                StartPattern(pattern, STATE_FALL_START, false);
            }
        }

        /// <summary>
        /// Writes each saved start value back at once, clamped to the parameter range, instead of
        /// blending, then forgets the pose, every held slot and any pending click.
        /// </summary>
        public void ResetToNeutral()
        {
            ClearHeldExpressions();
            RestoreCurrentPatternOriginalValues();
            _currentPattern = null;
            _startValues = null;
            _blendStartValues = null;
            _releaseValues = null;
            _timer = 0.0f;
            _phase = PHASE_NONE;
            _currentState = STATE_NONE;
            _holdCurrentPattern = false;
        }

        /// <summary>
        /// Awake and OnEnable both resolve the model and bind the driver; ConfigureRuntimeDriver
        /// adds a driver only when the model lacks one.
        /// </summary>
        private void Awake()
        {
            ResolveLive2DModel();
            ConfigureRuntimeDriver();
        }

        private void OnEnable()
        {
            ResolveLive2DModel();
            ConfigureRuntimeDriver();
        }

        /// <summary>
        /// Fallback path: without a CubismUpdateController the driver is never called, so frames
        /// are applied here; when one exists this is skipped so no frame is applied twice.
        /// </summary>
        private void LateUpdate()
        {
            if (_runtimeDriver == null || !_runtimeDriver.HasUpdateController)
            {
                ApplyExpressionFrame(Time.deltaTime);
            }
        }

        /// <summary>
        /// Counts down the click timers first, so a pose they start is written in this same frame,
        /// then writes every parameter of the current pose, adds the hover motion, and advances the
        /// phase once t reaches 1. Example with a 0.12 second blend-in and 0.03 second frames: t
        /// runs 0.25, 0.5, 0.75, 1.0, and on the fourth frame the targets are reached and the next
        /// phase begins; time past the phase end is dropped.
        /// </summary>
        internal void ApplyExpressionFrame(float deltaTime)
        {
            UpdatePendingClickInstant(deltaTime);
            UpdateTimedHeldExpressions(deltaTime);

            if (_currentPattern == null || _currentPattern.parameters == null || _currentPattern.parameters.Length <= 0)
            {
                return;
            }

            ResolveLive2DModel();
            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            // A zero phase duration gives t = 1 at once, so that phase lasts exactly one frame.
            _timer += deltaTime;
            float phaseDuration = GetCurrentPhaseDuration();
            float t = phaseDuration <= 0.0f ? 1.0f : Mathf.Clamp01(_timer / phaseDuration);

            for (int index = 0; index < _currentPattern.parameters.Length; index++)
            {
                ParameterValue parameterValue = _currentPattern.parameters[index];
                if (parameterValue == null || string.IsNullOrWhiteSpace(parameterValue.parameterId))
                {
                    continue;
                }

                CubismParameter parameter = live2DModel.Parameters.FindById(parameterValue.parameterId);
                if (parameter == null)
                {
                    continue;
                }

                // Each fallback covers a missing array: without saved start values the live value
                // is used, and without release values Blend Out starts from the target itself.
                float originalValue = _startValues != null && index < _startValues.Length ? _startValues[index] : parameter.Value;
                float blendStartValue = _blendStartValues != null && index < _blendStartValues.Length ? _blendStartValues[index] : originalValue;
                float releaseValue = _releaseValues != null && index < _releaseValues.Length ? _releaseValues[index] : parameterValue.value;
                // Curved progress, shared by Blend In and Blend Out; Hold ignores it.
                float curveT = EvaluateCurrentBlendCurve(t);
                float value;

                switch (_phase)
                {
                    // Example: blending from 0 toward a target of -10 with curveT 0.5 writes -5.
                    case PHASE_IN:
                        value = Mathf.Lerp(blendStartValue, parameterValue.value, curveT);
                        break;
                    case PHASE_HOLD:
                        value = parameterValue.value;
                        break;
                    // Blends from the values captured by BeginBlendOutFromCurrentValues, or from
                    // the targets, back to the saved start values.
                    case PHASE_OUT:
                        value = Mathf.Lerp(releaseValue, originalValue, curveT);
                        break;
                    default:
                        value = parameter.Value;
                        break;
                }

                parameter.OverrideValue(value);
            }

            // Runs after the pattern values are written, so for a shared parameter the hover
            // offset sits on top of this frame's pattern value.
            ApplyHoverAutoResumeMotion(deltaTime);

            if (t < 1.0f)
            {
                return;
            }

            // Advancing only after the write means the frame that completes a phase still shows
            // that phase's end value.
            AdvancePhase();
        }

        /// <summary>
        /// Picks a random pattern even when the slot is already filled, so a repeated Play call can
        /// switch patterns; picking the same one does not restart it, and an empty pool leaves the
        /// slot unchanged.
        /// </summary>
        private void StartHeldExpression(int state, ExpressionPattern[] patterns)
        {
            ExpressionPattern pattern = SelectRandomPattern(patterns);
            if (pattern == null)
            {
                return;
            }

            SetActiveHeldPattern(state, pattern);
            ActivateBestHeldExpression();
        }

        /// <summary>
        /// Counts the valid patterns, draws an index among them, then walks the array again
        /// skipping invalid ones. Example: [A, null, B] with A and B valid gives validCount 2;
        /// Random.Range(0, 2) returns 0 or 1, and 1 skips A and the null to return B.
        /// </summary>
        private ExpressionPattern SelectRandomPattern(ExpressionPattern[] patterns)
        {
            if (patterns == null || patterns.Length <= 0)
            {
                return null;
            }

            int validCount = 0;
            for (int index = 0; index < patterns.Length; index++)
            {
                if (IsValidPattern(patterns[index]))
                {
                    validCount++;
                }
            }

            if (validCount <= 0)
            {
                return null;
            }

            int selectedIndex = UnityEngine.Random.Range(0, validCount);
            for (int index = 0; index < patterns.Length; index++)
            {
                ExpressionPattern pattern = patterns[index];
                if (!IsValidPattern(pattern))
                {
                    continue;
                }

                if (selectedIndex == 0)
                {
                    return pattern;
                }

                selectedIndex--;
            }

            return null;
        }

        private static bool IsValidPattern(ExpressionPattern pattern)
        {
            return pattern != null && pattern.parameters != null && pattern.parameters.Length > 0;
        }

        /// <summary>
        /// Labels for debug display; STATE_NONE and any unknown value read "None".
        /// </summary>
        private static string GetStateName(int state)
        {
            switch (state)
            {
                case STATE_AUTO_PROGRESS:
                    return "Auto Progress";
                case STATE_DRAG:
                    return "Drag";
                case STATE_FAST_DRAG:
                    return "Fast Drag";
                case STATE_CLICK_HOLD:
                    return "Click Hold";
                case STATE_NEXT_PULL_START:
                    return "Next Pull Start";
                case STATE_CLICK_INSTANT:
                    return "Click Instant";
                case STATE_REST_START:
                    return "Rest Start";
                case STATE_FALL_START:
                    return "Fall Start";
                case STATE_HOVER_AUTO_RESUME:
                    return "Hover Auto Resume";
                default:
                    return "None";
            }
        }

        /// <summary>
        /// Phase label for CurrentExpressionPhaseName; values outside the three phases read "-".
        /// </summary>
        private static string GetPhaseName(int phase)
        {
            switch (phase)
            {
                case PHASE_IN:
                    return "Blend In";
                case PHASE_HOLD:
                    return "Hold";
                case PHASE_OUT:
                    return "Blend Out";
                default:
                    return "-";
            }
        }

        /// <summary>
        /// A null or keyless curve falls back to linear progress, and the result is clamped so a
        /// curve that overshoots 0 to 1 cannot push a value past its endpoints.
        /// </summary>
        private float EvaluateCurrentBlendCurve(float t)
        {
            if (_currentBlendCurve == null || _currentBlendCurve.length <= 0)
            {
                return t;
            }

            return Mathf.Clamp01(_currentBlendCurve.Evaluate(t));
        }

        /// <summary>
        /// Adds a procedural shake and body drop while the hover pose is current, timed by its own
        /// timer rather than by the phase timer. With the defaults the motion lasts 1.5 seconds and
        /// the shake runs from 0.675 to 1.5 seconds.
        /// </summary>
        private void ApplyHoverAutoResumeMotion(float deltaTime)
        {
            if (_currentState != STATE_HOVER_AUTO_RESUME)
            {
                return;
            }

            ResolveHoverAutoResumeParameters();
            _hoverAutoResumeMotionTimer += deltaTime;

            float motionSeconds = Mathf.Max(0.01f, hoverAutoResumeMotionSeconds);
            float motionT = Mathf.Clamp01(_hoverAutoResumeMotionTimer / motionSeconds);

            if (_hoverAutoResumeShakeParameter != null)
            {
                // shakeT maps that window onto 0 to 1; the sine gives three swings with the
                // default cycles, and the half-sine envelope fades them in and out, so the offset
                // stays within 12 either way and is 0 at both ends. Past the window this method no
                // longer overrides the shake parameter.
                float shakeStart = Mathf.Clamp01(hoverAutoResumeShakeStart01);
                if (motionT >= shakeStart && motionT < 1.0f)
                {
                    float shakeT = Mathf.InverseLerp(shakeStart, 1.0f, motionT);
                    float sine = Mathf.Sin(shakeT * hoverAutoResumeShakeCycles * Mathf.PI * 2.0f);
                    float envelope = Mathf.Sin(shakeT * Mathf.PI);
                    OverrideHoverMotionValue(_hoverAutoResumeShakeParameter, _hoverAutoResumeShakeBaseValue, hoverAutoResumeShakeAmplitude * sine * envelope);
                }
            }

            if (_hoverAutoResumeBodyParameter != null)
            {
                // The drop waits for the hover blend-in (0.08 seconds by default, capped at the
                // motion length), then ramps from 0 to the drop over the drop seconds and stays
                // there; with the defaults it reaches -5 at 0.20 seconds.
                float bodyDelay = Mathf.Min(Mathf.Max(0.0f, hoverAutoResumeBlendInSeconds), motionSeconds);
                if (_hoverAutoResumeMotionTimer < bodyDelay)
                {
                    return;
                }

                float bodyT = hoverAutoResumeBodyDropSeconds <= 0.0f ? 1.0f : Mathf.Clamp01((_hoverAutoResumeMotionTimer - bodyDelay) / hoverAutoResumeBodyDropSeconds);
                OverrideHoverMotionValue(_hoverAutoResumeBodyParameter, _hoverAutoResumeBodyBaseValue, Mathf.Lerp(0.0f, hoverAutoResumeBodyDrop, bodyT));
            }
        }

        /// <summary>
        /// Looks a parameter up again only when its id changed since the last lookup or the last
        /// lookup found nothing; a blank id leaves it null, which turns that part of the motion
        /// off.
        /// </summary>
        private void ResolveHoverAutoResumeParameters()
        {
            ResolveLive2DModel();
            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            if (_hoverAutoResumeShakeResolvedId != hoverAutoResumeShakeParameterId)
            {
                _hoverAutoResumeShakeResolvedId = hoverAutoResumeShakeParameterId;
                _hoverAutoResumeShakeParameter = null;
            }

            if (_hoverAutoResumeBodyResolvedId != hoverAutoResumeBodyParameterId)
            {
                _hoverAutoResumeBodyResolvedId = hoverAutoResumeBodyParameterId;
                _hoverAutoResumeBodyParameter = null;
            }

            if (_hoverAutoResumeShakeParameter == null && !string.IsNullOrWhiteSpace(hoverAutoResumeShakeParameterId))
            {
                _hoverAutoResumeShakeParameter = live2DModel.Parameters.FindById(hoverAutoResumeShakeParameterId);
            }

            if (_hoverAutoResumeBodyParameter == null && !string.IsNullOrWhiteSpace(hoverAutoResumeBodyParameterId))
            {
                _hoverAutoResumeBodyParameter = live2DModel.Parameters.FindById(hoverAutoResumeBodyParameterId);
            }
        }

        /// <summary>
        /// When the pose also drives the parameter, the offset is added to the value written this
        /// frame; otherwise it is added to the value saved at the hover start, so offsets never
        /// pile up across frames. The result is clamped to the parameter's range.
        /// </summary>
        private void OverrideHoverMotionValue(CubismParameter parameter, float fallbackBaseValue, float offset)
        {
            float baseValue = CurrentPatternContainsParameter(parameter) ? parameter.Value : fallbackBaseValue;
            parameter.OverrideValue(Mathf.Clamp(baseValue + offset, parameter.MinimumValue, parameter.MaximumValue));
        }

        private bool CurrentPatternContainsParameter(CubismParameter parameter)
        {
            if (parameter == null || _currentPattern == null || _currentPattern.parameters == null)
            {
                return false;
            }

            for (int index = 0; index < _currentPattern.parameters.Length; index++)
            {
                ParameterValue parameterValue = _currentPattern.parameters[index];
                if (parameterValue != null && parameterValue.parameterId == parameter.Id)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// These overloads fill in the default timings and a null curve, which
        /// EvaluateCurrentBlendCurve treats as linear.
        /// </summary>
        private void StartPattern(ExpressionPattern pattern, int state, bool hold)
        {
            StartPattern(pattern, state, hold, blendInSeconds, holdSeconds, blendOutSeconds);
        }

        private void StartPattern(ExpressionPattern pattern, int state, bool hold, float blendInDuration, float holdDuration, float blendOutDuration)
        {
            StartPattern(pattern, state, hold, blendInDuration, holdDuration, blendOutDuration, null);
        }

        /// <summary>
        /// Replaces the current pose at once, without a Blend Out of its own, and does nothing when
        /// no model is found.
        /// </summary>
        private void StartPattern(ExpressionPattern pattern, int state, bool hold, float blendInDuration, float holdDuration, float blendOutDuration, AnimationCurve blendCurve)
        {
            ResolveLive2DModel();
            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            // The previous pose and its start values are kept so that shared parameters can
            // inherit those start values through GetCurrentOriginalValue.
            ExpressionPattern previousPattern = _currentPattern;
            float[] previousStartValues = _startValues;

            _currentPattern = pattern;
            _currentState = state;
            _holdCurrentPattern = hold;
            _currentBlendInSeconds = Mathf.Max(0.0f, blendInDuration);
            _currentHoldSeconds = Mathf.Max(0.0f, holdDuration);
            _currentBlendOutSeconds = Mathf.Max(0.0f, blendOutDuration);
            _currentBlendCurve = blendCurve;
            _releaseValues = null;
            // Both arrays line up with pattern.parameters by index; entries that do not resolve
            // get 0 and are skipped when applied.
            _startValues = new float[pattern.parameters.Length];
            _blendStartValues = new float[pattern.parameters.Length];

            for (int index = 0; index < pattern.parameters.Length; index++)
            {
                ParameterValue parameterValue = pattern.parameters[index];
                CubismParameter parameter = parameterValue != null && !string.IsNullOrWhiteSpace(parameterValue.parameterId)
                    ? live2DModel.Parameters.FindById(parameterValue.parameterId)
                    : null;
                // Example: ParamAngleX rests at 0, a drag pose has moved it to -10, and a fast
                // drag pose replaces it; the start value stays 0, taken from the drag pose, while
                // Blend In begins at the live -10, so Blend Out later returns to 0.
                _startValues[index] = parameter != null
                    ? GetCurrentOriginalValue(previousPattern, previousStartValues, parameterValue.parameterId, parameter.Value)
                    : 0.0f;
                _blendStartValues[index] = parameter != null ? parameter.Value : _startValues[index];
            }

            _timer = 0.0f;
            _phase = PHASE_IN;

            // The hover base values are read before this pose writes anything, so they hold the
            // values from before the hover pose.
            if (state == STATE_HOVER_AUTO_RESUME)
            {
                ResolveHoverAutoResumeParameters();
                _hoverAutoResumeShakeBaseValue = _hoverAutoResumeShakeParameter != null ? _hoverAutoResumeShakeParameter.Value : 0.0f;
                _hoverAutoResumeBodyBaseValue = _hoverAutoResumeBodyParameter != null ? _hoverAutoResumeBodyParameter.Value : 0.0f;
                _hoverAutoResumeMotionTimer = 0.0f;
            }
        }

        /// <summary>
        /// The pending request is cleared before starting so UpdatePendingClickInstant does not
        /// fire it again.
        /// </summary>
        private void StartClickInstantPattern(ExpressionPattern pattern)
        {
            _pendingClickInstantPattern = null;
            _pendingClickInstantTimer = 0.0f;
            StartPattern(pattern, STATE_CLICK_INSTANT, false, clickInstantBlendInSeconds, holdSeconds, blendOutSeconds);
        }

        /// <summary>
        /// Finds parameterId in the previous pose and returns its saved start value, using the
        /// first matching entry, or returns the fallback (the live value) when the previous pose
        /// lacks it.
        /// </summary>
        private static float GetCurrentOriginalValue(ExpressionPattern previousPattern, float[] previousStartValues, string parameterId, float fallback)
        {
            if (previousPattern == null || previousPattern.parameters == null || previousStartValues == null)
            {
                return fallback;
            }

            for (int index = 0; index < previousPattern.parameters.Length && index < previousStartValues.Length; index++)
            {
                ParameterValue parameterValue = previousPattern.parameters[index];
                if (parameterValue != null && parameterValue.parameterId == parameterId)
                {
                    return previousStartValues[index];
                }
            }

            return fallback;
        }

        /// <summary>
        /// Clears the slot, then changes the pose only when that held state is the one showing; if
        /// a higher-priority held pose is showing, it carries on unchanged.
        /// </summary>
        private void StopHeldExpression(int state)
        {
            ClearActiveHeldPattern(state);

            if (_currentPattern == null || !_holdCurrentPattern || _currentState != state)
            {
                return;
            }

            ActivateBestHeldExpression();
        }

        /// <summary>
        /// Starts the highest-priority filled slot as a held pose with the default timings, unless
        /// it is already showing as held, which would otherwise restart its Blend In. With every
        /// slot empty a held pose blends out, while a one-shot pose is left to finish.
        /// </summary>
        private void ActivateBestHeldExpression()
        {
            ExpressionPattern pattern = GetBestActiveHeldPattern(out int state);

            if (pattern != null)
            {
                if (_currentPattern == pattern && _currentState == state && _holdCurrentPattern)
                {
                    return;
                }

                StartPattern(pattern, state, true);
                return;
            }

            if (_currentPattern != null && _holdCurrentPattern)
            {
                BeginBlendOutFromCurrentValues();
            }
        }

        /// <summary>
        /// Priority order is click hold, fast drag, drag, auto progress, rest; state is STATE_NONE
        /// when every slot is empty.
        /// </summary>
        private ExpressionPattern GetBestActiveHeldPattern(out int state)
        {
            if (_activeClickHoldPattern != null)
            {
                state = STATE_CLICK_HOLD;
                return _activeClickHoldPattern;
            }

            if (_activeFastDragPattern != null)
            {
                state = STATE_FAST_DRAG;
                return _activeFastDragPattern;
            }

            if (_activeDragPattern != null)
            {
                state = STATE_DRAG;
                return _activeDragPattern;
            }

            if (_activeAutoProgressPattern != null)
            {
                state = STATE_AUTO_PROGRESS;
                return _activeAutoProgressPattern;
            }

            if (_activeRestPattern != null)
            {
                state = STATE_REST_START;
                return _activeRestPattern;
            }

            state = STATE_NONE;
            return null;
        }

        /// <summary>
        /// Counts the click hold down only while no click instant pose is waiting or playing
        /// unheld, so the hold time starts once the hold pose can show. When it runs out the slot
        /// clears, and the pose changes only if the click hold pose is the one showing.
        /// </summary>
        private void UpdateTimedHeldExpressions(float deltaTime)
        {
            if (_activeClickHoldPattern == null)
            {
                return;
            }

            if (_pendingClickInstantPattern != null || _currentState == STATE_CLICK_INSTANT && !_holdCurrentPattern)
            {
                return;
            }

            _clickHoldTimer -= deltaTime;
            if (_clickHoldTimer > 0.0f)
            {
                return;
            }

            _activeClickHoldPattern = null;
            if (_currentState == STATE_CLICK_HOLD && _holdCurrentPattern)
            {
                ActivateBestHeldExpression();
            }
        }

        /// <summary>
        /// Example: with 0.7 seconds pending and 0.5 second frames, the first frame leaves 0.2 and
        /// the second reaches -0.3 and starts the pose.
        /// </summary>
        private void UpdatePendingClickInstant(float deltaTime)
        {
            if (_pendingClickInstantPattern == null)
            {
                return;
            }

            _pendingClickInstantTimer -= deltaTime;
            if (_pendingClickInstantTimer > 0.0f)
            {
                return;
            }

            StartClickInstantPattern(_pendingClickInstantPattern);
        }

        /// <summary>
        /// Covers only the three slots that StartHeldExpression fills; the click hold and rest
        /// slots are set by their own methods.
        /// </summary>
        private void SetActiveHeldPattern(int state, ExpressionPattern pattern)
        {
            switch (state)
            {
                case STATE_AUTO_PROGRESS:
                    _activeAutoProgressPattern = pattern;
                    break;
                case STATE_DRAG:
                    _activeDragPattern = pattern;
                    break;
                case STATE_FAST_DRAG:
                    _activeFastDragPattern = pattern;
                    break;
            }
        }

        private void ClearActiveHeldPattern(int state)
        {
            switch (state)
            {
                case STATE_AUTO_PROGRESS:
                    _activeAutoProgressPattern = null;
                    break;
                case STATE_DRAG:
                    _activeDragPattern = null;
                    break;
                case STATE_FAST_DRAG:
                    _activeFastDragPattern = null;
                    break;
            }
        }

        private void ClearHeldExpressions()
        {
            _activeAutoProgressPattern = null;
            _activeDragPattern = null;
            _activeFastDragPattern = null;
            _activeClickHoldPattern = null;
            _activeRestPattern = null;
            _pendingClickInstantPattern = null;
            _pendingClickInstantTimer = 0.0f;
            _clickHoldTimer = 0.0f;
        }

        /// <summary>
        /// Captures the live values as the Blend Out starting points, since a held pose may be
        /// stopped partway through Blend In, then switches to Blend Out with the current pose's
        /// timing. If the model or pattern is missing, the pose is dropped without restoring any
        /// values.
        /// </summary>
        private void BeginBlendOutFromCurrentValues()
        {
            ResolveLive2DModel();
            if (_currentPattern == null || live2DModel == null || live2DModel.Parameters == null || _currentPattern.parameters == null)
            {
                _currentPattern = null;
                _startValues = null;
                _blendStartValues = null;
                _releaseValues = null;
                _phase = PHASE_NONE;
                _currentState = STATE_NONE;
                _holdCurrentPattern = false;
                return;
            }

            _releaseValues = new float[_currentPattern.parameters.Length];
            for (int index = 0; index < _currentPattern.parameters.Length; index++)
            {
                ParameterValue parameterValue = _currentPattern.parameters[index];
                CubismParameter parameter = parameterValue != null && !string.IsNullOrWhiteSpace(parameterValue.parameterId)
                    ? live2DModel.Parameters.FindById(parameterValue.parameterId)
                    : null;
                _releaseValues[index] = parameter != null ? parameter.Value : 0.0f;
            }

            _timer = 0.0f;
            _phase = PHASE_OUT;
            _holdCurrentPattern = false;
        }

        /// <summary>
        /// Restores only entries that have both a resolvable id and a saved start value at the same
        /// index.
        /// </summary>
        private void RestoreCurrentPatternOriginalValues()
        {
            ResolveLive2DModel();

            if (_currentPattern == null || _currentPattern.parameters == null || _startValues == null || live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            for (int index = 0; index < _currentPattern.parameters.Length && index < _startValues.Length; index++)
            {
                ParameterValue parameterValue = _currentPattern.parameters[index];
                if (parameterValue == null || string.IsNullOrWhiteSpace(parameterValue.parameterId))
                {
                    continue;
                }

                CubismParameter parameter = live2DModel.Parameters.FindById(parameterValue.parameterId);
                if (parameter != null)
                {
                    parameter.OverrideValue(Mathf.Clamp(_startValues[index], parameter.MinimumValue, parameter.MaximumValue));
                }
            }
        }

        /// <summary>
        /// Blend In moves to Hold, or to Blend Out when hold is zero, but held poses always go to
        /// Hold. Held poses stay in Hold, with the timer restarting each period. Blend Out ends the
        /// pose and hands over to the best held slot. Example for a click instant pose with the
        /// defaults: 0.04 s in, 0.45 s hold, 0.18 s out.
        /// </summary>
        private void AdvancePhase()
        {
            _timer = 0.0f;

            if (_phase == PHASE_IN)
            {
                _phase = _currentHoldSeconds <= 0.0f ? PHASE_OUT : PHASE_HOLD;
                if (_holdCurrentPattern && _phase == PHASE_OUT)
                {
                    _phase = PHASE_HOLD;
                }
            }
            else if (_phase == PHASE_HOLD)
            {
                if (_holdCurrentPattern)
                {
                    return;
                }

                _phase = PHASE_OUT;
            }
            else
            {
                _currentPattern = null;
                _startValues = null;
                _blendStartValues = null;
                _releaseValues = null;
                _phase = PHASE_NONE;
                _currentState = STATE_NONE;
                _holdCurrentPattern = false;
                ActivateBestHeldExpression();
            }
        }

        /// <summary>
        /// Phases outside the three get 0, which ApplyExpressionFrame turns into t = 1.
        /// </summary>
        private float GetCurrentPhaseDuration()
        {
            float phaseDuration;

            switch (_phase)
            {
                case PHASE_IN:
                    phaseDuration = _currentBlendInSeconds;
                    break;
                case PHASE_HOLD:
                    phaseDuration = _currentHoldSeconds;
                    break;
                case PHASE_OUT:
                    phaseDuration = _currentBlendOutSeconds;
                    break;
                default:
                    phaseDuration = 0.0f;
                    break;
            }

            return phaseDuration;
        }

        /// <summary>
        /// Searches the scene for a CubismModel only when none is set, and configures the driver
        /// right away so a model found this way also gets one.
        /// </summary>
        private void ResolveLive2DModel()
        {
            if (live2DModel == null)
            {
                live2DModel = FindAnyObjectByType<CubismModel>();
                ConfigureRuntimeDriver();
            }
        }

        /// <summary>
        /// Adds the driver to the model when missing, binds it to this controller and refreshes the
        /// update controller so the driver is part of its update list; without an update
        /// controller, LateUpdate applies the frames instead.
        /// </summary>
        private void ConfigureRuntimeDriver()
        {
            if (live2DModel == null)
            {
                return;
            }

            _runtimeDriver = live2DModel.GetComponent<Live2DExpressionRuntimeDriver>();
            if (_runtimeDriver == null)
            {
                _runtimeDriver = live2DModel.gameObject.AddComponent<Live2DExpressionRuntimeDriver>();
            }

            _runtimeDriver.Bind(this);

            CubismUpdateController updateController = live2DModel.GetComponent<CubismUpdateController>();
            if (updateController != null)
            {
                updateController.Refresh();
            }
        }
    }

    /// <summary>
    /// Applies expression parameter overrides during the same Cubism update sequence used by
    /// physics, so drag input does not bypass the model's normal hair/clothes calculation.
    /// </summary>
    public sealed class Live2DExpressionRuntimeDriver : MonoBehaviour, ICubismUpdatable
    {
        private Live2DExpressionPatternController _controller;

        /// <summary>
        /// Places the driver just before the render controller in the Cubism update order, so the
        /// overrides are written before rendering.
        /// </summary>
        public int ExecutionOrder
        {
            get
            {
                return CubismUpdateExecutionOrder.CubismRenderController - 5;
            }
        }

        /// <summary>
        /// False keeps the update controller from calling this driver outside Play Mode.
        /// </summary>
        public bool NeedsUpdateOnEditing
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Read by the controller's LateUpdate to avoid applying a frame twice; Bind and OnEnable
        /// set it from whether the model has a CubismUpdateController.
        /// </summary>
        public bool HasUpdateController { get; set; }

        public void Bind(Live2DExpressionPatternController controller)
        {
            _controller = controller;
            HasUpdateController = GetComponent<CubismUpdateController>() != null;
        }

        private void OnEnable()
        {
            HasUpdateController = GetComponent<CubismUpdateController>() != null;
        }

        /// <summary>
        /// Called by the update controller; it skips when this driver or the bound controller is
        /// disabled, so no frame is applied while the controller is off.
        /// </summary>
        public void OnLateUpdate()
        {
            if (!enabled || _controller == null || !_controller.isActiveAndEnabled)
            {
                return;
            }

            _controller.ApplyExpressionFrame(Time.deltaTime);
        }
    }
}
