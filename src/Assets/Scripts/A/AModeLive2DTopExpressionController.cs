/*
 * Plays a random Live2D expression when the pushed sprite reaches the top, or while the movement
 * gauge resets, blending its parameters in, holding them and blending them back out. Each frame
 * ApplyExpressionFrame reads the sprite and gauge controllers, starts a pattern on the rising edge
 * of either condition, moves a weight through the blend phases and overrides every parameter of
 * the pattern. The frame is applied either from this component's LateUpdate or from a runtime
 * driver added to the model, which joins the Cubism update order when a CubismUpdateController is
 * present. Original and last-applied values are kept per parameter, so a pattern that replaces
 * another mid-blend starts from the values on screen and still returns to the values from before
 * the first pattern.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// This order places LateUpdate after AModeAlphaWidthParameterController's order of 20000.
    /// </summary>
    [DefaultExecutionOrder(20030)]
    public sealed class AModeLive2DTopExpressionController : MonoBehaviour
    {
        [SerializeField] private CubismModel live2DModel;
        [SerializeField] private AModeSpriteController aModeSpriteController;
        [SerializeField] private AModeMovementGaugeController movementGaugeController;
        /// <summary>
        /// Compared against AModeSpriteController.CurrentPushTop01; pushes at or above it count as
        /// being at the top.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float topExpressionStart01 = 0.01f;
        [SerializeField] private Live2DExpressionPatternController.ExpressionPattern[] topPatterns;
        [SerializeField] private Live2DExpressionPatternController.ExpressionPattern[] fullGaugePatterns;
        /// <summary>
        /// A duration of zero makes MoveWeight jump straight to its target.
        /// </summary>
        [SerializeField, Min(0f)] private float blendInSeconds = 0.12f;
        [SerializeField, Min(0f)] private float holdSeconds = 0.2f;
        [SerializeField, Min(0f)] private float blendOutSeconds = 0.18f;
        /// <summary>
        /// Maps the linear weight to the blend ratio. A null or keyless curve falls back to the
        /// weight itself.
        /// </summary>
        [SerializeField] private AnimationCurve blendCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        /// <summary>
        /// One entry is picked at random and passed to
        /// PullSequenceEffectController.PlayPullingPatternByIndex.
        /// </summary>
        [SerializeField] private int[] topEffectPullingPatternIndexes = { 0, 1 };
        [SerializeField] private PullSequenceEffectController sequenceEffectController;

        private Live2DExpressionPatternController.ExpressionPattern _currentPattern;
        /// <summary>
        /// Indexed like _currentPattern.parameters, this holds the values the parameters return to
        /// during hold and blend-out.
        /// </summary>
        private float[] _originalValues;
        /// <summary>
        /// The value of each parameter when the pattern started, used only while blending in.
        /// </summary>
        private float[] _blendStartValues;
        /// <summary>
        /// Last value written per parameter index, so the next StartPattern can begin from what is
        /// on screen.
        /// </summary>
        private string[] _lastAppliedParameterIds;
        private float[] _lastAppliedValues;
        private float _holdTimer;
        private float _expressionWeight;
        /// <summary>
        /// _phase: 0 blend in, 1 hold, 2 blend out.
        /// </summary>
        private int _phase;
        /// <summary>
        /// _currentState: 0 none, 1 top, 2 full gauge.
        /// </summary>
        private int _currentState;
        private bool _topExpressionActive;
        private bool _fullGaugeExpressionActive;
        private AModeLive2DTopExpressionRuntimeDriver _runtimeDriver;

        public string CurrentExpressionName => _currentPattern == null || string.IsNullOrWhiteSpace(_currentPattern.name)
            ? "-"
            : _currentPattern.name;

        public string CurrentExpressionPhaseName => _currentPattern == null
            ? "-"
            : GetPhaseName(_phase);

        public string CurrentExpressionStateName => GetStateName(_currentState);

        public bool IsTopExpressionActive => _topExpressionActive;

        public bool IsFullGaugeExpressionActive => _fullGaugeExpressionActive;

        private void Awake()
        {
            ResolveReferences();
            ConfigureRuntimeDriver();
        }

        private void OnEnable()
        {
            ResolveReferences();
            ConfigureRuntimeDriver();
        }

        private void LateUpdate()
        {
            // When the driver reports a CubismUpdateController, the driver calls
            // ApplyExpressionFrame from the Cubism update instead, so the frame is not applied
            // from both paths.
            if (_runtimeDriver == null || !_runtimeDriver.HasUpdateController)
            {
                ApplyExpressionFrame(Time.deltaTime);
            }
        }

        internal void ApplyExpressionFrame(float deltaTime)
        {
            ResolveReferences();

            bool movementGaugeResetting = movementGaugeController != null
                                          && movementGaugeController.isActiveAndEnabled
                                          && movementGaugeController.IsResetting;
            // A gauge reset takes priority and forces the top condition off for that frame.
            bool spriteAtTopStart = !movementGaugeResetting
                                    && aModeSpriteController != null
                                    && aModeSpriteController.isActiveAndEnabled
                                    && aModeSpriteController.IsPushActive
                                    && aModeSpriteController.CurrentPushTop01 >= topExpressionStart01;
            if (movementGaugeResetting)
            {
                // Starts on the first reset frame, or when a reset frame finds another state
                // active. Because StartFullGaugeExpression sets state 2 even without a pattern,
                // later reset frames do not pick again.
                if (!_fullGaugeExpressionActive || _currentState != 2)
                {
                    StartFullGaugeExpression();
                }
            }
            else if (spriteAtTopStart && !_topExpressionActive)
            {
                // Starts only on the rising edge of the top condition, so holding the sprite at
                // the top does not restart the pattern.
                StartTopExpression();
            }

            // These flags record this frame's conditions for edge detection on the next frame.
            _topExpressionActive = spriteAtTopStart;
            _fullGaugeExpressionActive = movementGaugeResetting;

            if (movementGaugeResetting && _currentState == 2 && _currentPattern != null)
            {
                // While the reset lasts, the hold timer is zero, so blend-out begins on the first
                // frame after the reset ends.
                _holdTimer = 0f;
                // The phase is read before the weight moves, so the hold label appears one frame
                // after the weight reaches 1.
                _phase = _expressionWeight >= 1f ? 1 : 0;
                _expressionWeight = MoveWeight(_expressionWeight, 1f, blendInSeconds, deltaTime);
            }
            else if (spriteAtTopStart && _currentState == 1 && _currentPattern != null)
            {
                // While the sprite stays at the top, the timer is refilled every frame, so the
                // hold counts down only after it leaves. Example: blendInSeconds 0.12 at a 0.02 s
                // frame reaches full weight in 6 frames.
                _holdTimer = holdSeconds;
                _phase = _expressionWeight >= 1f ? 1 : 0;
                _expressionWeight = MoveWeight(_expressionWeight, 1f, blendInSeconds, deltaTime);
            }
            else if (_currentPattern != null && _holdTimer > 0f)
            {
                _holdTimer = Mathf.Max(0f, _holdTimer - deltaTime);
                _phase = 1;
                _expressionWeight = 1f;
            }
            else if (_currentPattern != null)
            {
                _phase = 2;
                _expressionWeight = MoveWeight(_expressionWeight, 0f, blendOutSeconds, deltaTime);
                // At zero weight the state is cleared and the method returns before writing, so no
                // override is made on this frame.
                if (_expressionWeight <= 0f)
                {
                    ClearExpression();
                    return;
                }
            }

            if (_currentPattern == null || _currentPattern.parameters == null || _currentPattern.parameters.Length == 0)
            {
                return;
            }

            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            for (int index = 0; index < _currentPattern.parameters.Length; index++)
            {
                Live2DExpressionPatternController.ParameterValue definition = _currentPattern.parameters[index];
                if (definition == null || string.IsNullOrWhiteSpace(definition.parameterId))
                {
                    continue;
                }

                CubismParameter parameter = live2DModel.Parameters.FindById(definition.parameterId);
                if (parameter == null)
                {
                    continue;
                }

                // If the stored arrays are shorter than the parameter list, the parameter's
                // current value stands in.
                float originalValue = _originalValues != null && index < _originalValues.Length
                    ? _originalValues[index]
                    : parameter.Value;
                float ratio = EvaluateCurve(_expressionWeight);
                float blendStartValue = _blendStartValues != null && index < _blendStartValues.Length
                    ? _blendStartValues[index]
                    : originalValue;
                // Blend-in runs from the start value and later phases from the original. Both
                // reach the target at ratio 1, so the switch to hold is seamless. Example:
                // original 0, start 0.4, target 1 and ratio 0.5 give 0.7 while blending in but 0.5
                // while blending out.
                float value = _phase == 0
                    ? Mathf.LerpUnclamped(blendStartValue, definition.value, ratio)
                    : Mathf.LerpUnclamped(originalValue, definition.value, ratio);
                // Curve output is clamped to 0..1, but the result is also clamped to the
                // parameter's own range before it is written.
                value = Mathf.Clamp(value, parameter.MinimumValue, parameter.MaximumValue);
                parameter.OverrideValue(value);
                RememberAppliedValue(index, definition.parameterId, value);
            }
        }

        private void StartTopExpression()
        {
            Live2DExpressionPatternController.ExpressionPattern randomTopPattern = SelectRandomPattern(topPatterns);
            if (randomTopPattern != null)
            {
                StartPattern(randomTopPattern, 1);
            }

            GameAudioController.Instance?.PlayASpriteTopSe();
            GameAudioController.Instance?.PlayASpriteTopVoice();
            PlayTopEffect();
        }

        public void ResetToNeutral()
        {
            // This is the only path that writes the original values back; ClearExpression alone
            // leaves the parameters at their last values.
            RestoreCurrentPatternOriginalValues();
            _topExpressionActive = false;
            _fullGaugeExpressionActive = false;
            _holdTimer = 0f;
            ClearExpression();
        }

        private void StartFullGaugeExpression()
        {
            Live2DExpressionPatternController.ExpressionPattern randomFullGaugePattern = SelectRandomPattern(fullGaugePatterns);
            if (randomFullGaugePattern == null)
            {
                // With no valid pattern, state 2 is still recorded so the reset branch does not
                // retry every frame.
                ClearExpression();
                _currentState = 2;
                return;
            }

            StartPattern(randomFullGaugePattern, 2);
        }

        private void PlayTopEffect()
        {
            if (sequenceEffectController == null
                || topEffectPullingPatternIndexes == null
                || topEffectPullingPatternIndexes.Length == 0)
            {
                return;
            }

            // The integer Random.Range excludes its upper bound, so any entry can be picked.
            int patternIndex = topEffectPullingPatternIndexes[Random.Range(0, topEffectPullingPatternIndexes.Length)];
            sequenceEffectController.PlayPullingPatternByIndex(patternIndex);
        }

        private void StartPattern(Live2DExpressionPatternController.ExpressionPattern pattern, int state)
        {
            ResolveReferences();
            // Without a model the pattern is not started and the previous pattern and state are
            // kept.
            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            // The previous arrays are saved before being replaced so their values can be looked up
            // by parameter id.
            Live2DExpressionPatternController.ExpressionPattern previousPattern = _currentPattern;
            float[] previousOriginalValues = _originalValues;
            string[] previousAppliedParameterIds = _lastAppliedParameterIds;
            float[] previousAppliedValues = _lastAppliedValues;

            _currentPattern = pattern;
            _currentState = state;
            // Callers pass only patterns that passed IsValidPattern, so parameters is non-null
            // here.
            _originalValues = new float[pattern.parameters.Length];
            _blendStartValues = new float[pattern.parameters.Length];
            _lastAppliedParameterIds = null;
            _lastAppliedValues = null;

            for (int index = 0; index < pattern.parameters.Length; index++)
            {
                Live2DExpressionPatternController.ParameterValue definition = pattern.parameters[index];
                CubismParameter parameter = definition == null || string.IsNullOrWhiteSpace(definition.parameterId)
                    ? null
                    : live2DModel.Parameters.FindById(definition.parameterId);
                // Takes the value the previous pattern last wrote for this id, or else the
                // parameter's live value.
                float currentValue = parameter != null
                    ? GetPreviousAppliedValue(previousAppliedParameterIds, previousAppliedValues, definition.parameterId, parameter.Value)
                    : 0f;
                // Inherits the previous pattern's original for a shared id. If pattern A moved a
                // value from 0 to 0.6 and B takes over, B starts at 0.6 but still returns to 0.
                _originalValues[index] = parameter != null
                    ? GetPreviousOriginalValue(previousPattern, previousOriginalValues, definition.parameterId, currentValue)
                    : 0f;
                _blendStartValues[index] = currentValue;
            }

            _expressionWeight = 0f;
            _holdTimer = 0f;
            // Each started pattern begins blending in from zero weight.
            _phase = 0;
        }

        private void ClearExpression()
        {
            _currentPattern = null;
            _originalValues = null;
            _blendStartValues = null;
            _lastAppliedParameterIds = null;
            _lastAppliedValues = null;
            _holdTimer = 0f;
            _expressionWeight = 0f;
            _phase = 0;
            _currentState = 0;
        }

        private void RestoreCurrentPatternOriginalValues()
        {
            ResolveReferences();
            if (_currentPattern == null
                || _currentPattern.parameters == null
                || _originalValues == null
                || live2DModel == null
                || live2DModel.Parameters == null)
            {
                return;
            }

            for (int index = 0; index < _currentPattern.parameters.Length && index < _originalValues.Length; index++)
            {
                Live2DExpressionPatternController.ParameterValue definition = _currentPattern.parameters[index];
                if (definition == null || string.IsNullOrWhiteSpace(definition.parameterId))
                {
                    continue;
                }

                CubismParameter parameter = live2DModel.Parameters.FindById(definition.parameterId);
                if (parameter == null)
                {
                    continue;
                }

                parameter.OverrideValue(Mathf.Clamp(_originalValues[index], parameter.MinimumValue, parameter.MaximumValue));
            }
        }

        private float EvaluateCurve(float t)
        {
            if (blendCurve == null || blendCurve.length <= 0)
            {
                return t;
            }

            // The curve result is clamped to 0..1 before it is used as a blend ratio.
            return Mathf.Clamp01(blendCurve.Evaluate(t));
        }

        private static float GetPreviousOriginalValue(
            Live2DExpressionPatternController.ExpressionPattern previousPattern,
            float[] previousOriginalValues,
            string parameterId,
            float fallback)
        {
            if (previousPattern == null
                || previousPattern.parameters == null
                || previousOriginalValues == null
                || string.IsNullOrWhiteSpace(parameterId))
            {
                return fallback;
            }

            // Matching is by parameter id, not by index, because the two patterns can list
            // parameters in different orders.
            for (int index = 0; index < previousPattern.parameters.Length && index < previousOriginalValues.Length; index++)
            {
                Live2DExpressionPatternController.ParameterValue definition = previousPattern.parameters[index];
                if (definition != null && definition.parameterId == parameterId)
                {
                    return previousOriginalValues[index];
                }
            }

            return fallback;
        }

        private static float MoveWeight(float current, float target, float seconds, float deltaTime)
        {
            if (seconds <= 0f)
            {
                return target;
            }

            // The step per frame is deltaTime / seconds; for example 0.02 / 0.18 ≈ 0.11 of full
            // weight per frame while blending out.
            return Mathf.MoveTowards(current, target, deltaTime / seconds);
        }

        private void RememberAppliedValue(int index, string parameterId, float value)
        {
            if (_currentPattern == null || _currentPattern.parameters == null)
            {
                return;
            }

            int parameterCount = _currentPattern.parameters.Length;
            // The arrays are reset whenever the pattern's parameter count differs, which drops
            // values from a differently sized pattern.
            if (_lastAppliedParameterIds == null || _lastAppliedParameterIds.Length != parameterCount)
            {
                _lastAppliedParameterIds = new string[parameterCount];
                _lastAppliedValues = new float[parameterCount];
            }

            if (index < 0 || index >= parameterCount)
            {
                return;
            }

            _lastAppliedParameterIds[index] = parameterId;
            _lastAppliedValues[index] = value;
        }

        private static float GetPreviousAppliedValue(
            string[] parameterIds,
            float[] values,
            string parameterId,
            float fallback)
        {
            if (parameterIds == null || values == null || string.IsNullOrWhiteSpace(parameterId))
            {
                return fallback;
            }

            for (int index = 0; index < parameterIds.Length && index < values.Length; index++)
            {
                if (parameterIds[index] == parameterId)
                {
                    return values[index];
                }
            }

            return fallback;
        }

        /// <summary>
        /// Picks uniformly among valid patterns by counting them, drawing k, then returning the
        /// k-th valid one. Example: [A, null, B] gives count 2; k = 1 skips A and the null entry,
        /// then returns B.
        /// </summary>
        private Live2DExpressionPatternController.ExpressionPattern SelectRandomPattern(
            Live2DExpressionPatternController.ExpressionPattern[] patterns)
        {
            if (patterns == null || patterns.Length == 0)
            {
                return null;
            }

            int validPatternCount = 0;
            for (int index = 0; index < patterns.Length; index++)
            {
                if (IsValidPattern(patterns[index]))
                {
                    validPatternCount++;
                }
            }

            if (validPatternCount <= 0)
            {
                return null;
            }

            int selectedIndex = Random.Range(0, validPatternCount);
            for (int index = 0; index < patterns.Length; index++)
            {
                Live2DExpressionPatternController.ExpressionPattern pattern = patterns[index];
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

        private static bool IsValidPattern(Live2DExpressionPatternController.ExpressionPattern pattern)
        {
            return pattern != null && pattern.parameters != null && pattern.parameters.Length > 0;
        }

        private static string GetPhaseName(int phase)
        {
            switch (phase)
            {
                case 0:
                    return "Blend In";
                case 1:
                    return "Hold";
                case 2:
                    return "Blend Out";
                default:
                    return "-";
            }
        }

        private static string GetStateName(int state)
        {
            switch (state)
            {
                case 1:
                    return "Top";
                case 2:
                    return "Full Gauge";
                default:
                    return "None";
            }
        }

        private void ResolveReferences()
        {
            if (live2DModel == null)
            {
                // FindAnyObjectByType makes no promise about which instance it returns when there
                // are several.
                live2DModel = FindAnyObjectByType<CubismModel>();
            }

            if (aModeSpriteController == null)
            {
                aModeSpriteController = FindAnyObjectByType<AModeSpriteController>();
            }

            if (movementGaugeController == null)
            {
                movementGaugeController = FindAnyObjectByType<AModeMovementGaugeController>();
            }

            if (sequenceEffectController == null)
            {
                sequenceEffectController = FindAnyObjectByType<PullSequenceEffectController>();
            }
        }

        /// <summary>
        /// Ensures one driver on the model, binds it to this controller and refreshes the
        /// CubismUpdateController so the driver is added to its update list.
        /// </summary>
        private void ConfigureRuntimeDriver()
        {
            if (live2DModel == null)
            {
                return;
            }

            _runtimeDriver = live2DModel.GetComponent<AModeLive2DTopExpressionRuntimeDriver>();
            if (_runtimeDriver == null)
            {
                _runtimeDriver = live2DModel.gameObject.AddComponent<AModeLive2DTopExpressionRuntimeDriver>();
            }

            _runtimeDriver.Bind(this);
            live2DModel.GetComponent<Live2D.Cubism.Framework.CubismUpdateController>()?.Refresh();
        }
    }

    /// <summary>
    /// Implements ICubismUpdatable so a CubismUpdateController on the model can call OnLateUpdate
    /// in its sorted order, and through it ApplyExpressionFrame.
    /// </summary>
    public sealed class AModeLive2DTopExpressionRuntimeDriver : MonoBehaviour, Live2D.Cubism.Framework.ICubismUpdatable
    {
        private AModeLive2DTopExpressionController _controller;

        /// <summary>
        /// Sits just before CubismRenderController in the update controller's order, so overrides
        /// are in place before rendering data is updated.
        /// </summary>
        public int ExecutionOrder => Live2D.Cubism.Framework.CubismUpdateExecutionOrder.CubismRenderController - 4;

        public bool NeedsUpdateOnEditing => false;

        /// <summary>
        /// Read by the controller's LateUpdate to decide whether it must apply the frame itself.
        /// </summary>
        public bool HasUpdateController { get; set; }

        public void Bind(AModeLive2DTopExpressionController controller)
        {
            _controller = controller;
            // Rechecked on Bind and OnEnable, so a CubismUpdateController added or removed later
            // is picked up only at those points.
            HasUpdateController = GetComponent<Live2D.Cubism.Framework.CubismUpdateController>() != null;
        }

        private void OnEnable()
        {
            HasUpdateController = GetComponent<Live2D.Cubism.Framework.CubismUpdateController>() != null;
        }

        public void OnLateUpdate()
        {
            // Skips the update while this driver is disabled or the bound controller is inactive
            // or disabled.
            if (!enabled || _controller == null || !_controller.isActiveAndEnabled)
            {
                return;
            }

            _controller.ApplyExpressionFrame(Time.deltaTime);
        }
    }
}
