/*
 * Blends chosen Cubism parameters toward rule targets as the drag-pull width grows. Each frame it
 * runs from the update controller's hook, or from LateUpdate when this object has no controller.
 * It smooths the pull width ratio, converts it to a per-rule weight, eases that weight, and
 * overrides each parameter with a lerp toward its active or idle target. While hover auto-resume
 * is active, every weight falls toward zero.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using UnityEngine;

namespace ZENTAREN
{
    [DefaultExecutionOrder(20030)]
    public sealed class Live2DWidthExpressionBlendController : MonoBehaviour, ICubismUpdatable
    {
        /// <summary>
        /// Weight is 0 below blendStartWidthRatio, 1 at fullBlendWidthRatio and linear between
        /// them. activeTargetValue applies while pull progress is active, and idleTargetValue
        /// otherwise.
        /// </summary>
        [System.Serializable]
        public sealed class WidthBlendRule
        {
            public string parameterId;
            public float activeTargetValue;
            public float idleTargetValue;
            [Range(0f, 1f)]
            public float blendStartWidthRatio = 0.45f;
            [Range(0f, 1f)]
            public float fullBlendWidthRatio = 0.8f;
        }

        [SerializeField] private DragPullGameController controller;
        [SerializeField] private Live2DExpressionPatternController expressionController;
        [SerializeField] private CubismModel live2DModel;
        [SerializeField] private WidthBlendRule[] rules;
        [SerializeField, Min(0f)] private float widthSmoothingSpeed = 8f;
        [SerializeField, Min(0f)] private float blendResponseSpeed = 12f;

        private CubismParameter[] _parameters;
        private float[] _weights;
        /// <summary>
        /// Starts at -1 so the first resolve runs even when rules is empty.
        /// </summary>
        private int _resolvedRuleCount = -1;
        private CubismModel _resolvedModel;
        /// <summary>
        /// Sprite the smoothed width belongs to. A different sprite restarts smoothing at the raw
        /// ratio.
        /// </summary>
        private Sprite _smoothedSprite;
        private float _smoothedWidthRatio;
        private bool _hasSmoothedWidthRatio;

        public int ExecutionOrder => CubismUpdateExecutionOrder.CubismRenderController - 3;

        public bool NeedsUpdateOnEditing => false;

        public bool HasUpdateController { get; set; }

        private void Awake()
        {
            ResolveReferences();
            ResolveParameters();
        }

        private void OnEnable()
        {
            ResolveReferences();
            ResolveParameters();
            // Only this object is checked. With a CubismUpdateController present, LateUpdate
            // returns early and the blend runs from OnLateUpdate alone.
            HasUpdateController = GetComponent<CubismUpdateController>() != null;
        }

        private void LateUpdate()
        {
            if (HasUpdateController)
            {
                return;
            }

            ApplyWidthBlend(Time.deltaTime);
        }

        public void OnLateUpdate()
        {
            ApplyWidthBlend(Time.deltaTime);
        }

        private void ApplyWidthBlend(float deltaTime)
        {
            ResolveReferences();
            ResolveParameters();
            if (controller == null || live2DModel == null || rules == null || rules.Length == 0)
            {
                return;
            }

            // Hover auto-resume zeroes both the width and every target weight, so the blends ease
            // back out instead of following the pull.
            bool hoverResetOverridesPull = expressionController != null && expressionController.IsHoverAutoResumeExpressionActive;
            float smoothedWidthRatio = hoverResetOverridesPull ? 0f : GetSmoothedWidthRatio(deltaTime);
            bool pullProgressActive = controller.IsPullProgressActive;
            // Frame-rate independent step. At speed 12 and 0.016 s, 1 - e^-0.192 ≈ 0.175 is the
            // most a weight may move in one frame. A zero or negative speed gives a full step.
            float blendLerp = blendResponseSpeed <= 0f ? 1f : 1f - Mathf.Exp(-blendResponseSpeed * deltaTime);

            for (int i = 0; i < rules.Length; i++)
            {
                WidthBlendRule rule = rules[i];
                if (rule == null || string.IsNullOrWhiteSpace(rule.parameterId))
                {
                    continue;
                }

                CubismParameter parameter = i < _parameters.Length ? _parameters[i] : null;
                if (parameter == null)
                {
                    continue;
                }

                float targetWeight = hoverResetOverridesPull ? 0f : CalculateWidthWeight(smoothedWidthRatio, rule);
                // MoveTowards caps each weight change at blendLerp. A weight at zero leaves the
                // parameter untouched.
                _weights[i] = Mathf.MoveTowards(_weights[i], targetWeight, blendLerp);
                if (_weights[i] <= 0f)
                {
                    continue;
                }

                float targetValue = pullProgressActive ? rule.activeTargetValue : rule.idleTargetValue;
                // The target is clamped into the parameter's range, then lerped from the current
                // value by the weight, e.g. value 0, target 1 and weight 0.5 give 0.5.
                targetValue = Mathf.Clamp(targetValue, parameter.MinimumValue, parameter.MaximumValue);
                float overrideValue = Mathf.Lerp(parameter.Value, targetValue, _weights[i]);
                parameter.OverrideValue(overrideValue);
            }
        }

        private float GetSmoothedWidthRatio(float deltaTime)
        {
            float targetWidthRatio = Mathf.Clamp01(controller.GetCurrentPullWidthRatio());
            Sprite currentSprite = controller.CurrentPullSprite;

            // On the first call or after a sprite change it snaps to the raw ratio, rather than
            // easing from a stale width.
            if (!_hasSmoothedWidthRatio || _smoothedSprite != currentSprite)
            {
                _smoothedSprite = currentSprite;
                _smoothedWidthRatio = targetWidthRatio;
                _hasSmoothedWidthRatio = true;
                return _smoothedWidthRatio;
            }

            // Exponential smoothing: speed 8 at 0.016 s closes 1 - e^-0.128 ≈ 0.12 of the gap per
            // frame. A zero speed or zero delta time snaps to the target.
            float lerp = widthSmoothingSpeed <= 0f || deltaTime <= 0f
                ? 1f
                : 1f - Mathf.Exp(-widthSmoothingSpeed * deltaTime);
            _smoothedWidthRatio = Mathf.Lerp(_smoothedWidthRatio, targetWidthRatio, lerp);
            return _smoothedWidthRatio;
        }

        /// <summary>
        /// Min and Max swap reversed ratios, so the weight always rises with width. The defaults
        /// 0.45 and 0.8 give 0.5 at width 0.625. Equal ratios become a step at the start ratio.
        /// </summary>
        private static float CalculateWidthWeight(float widthRatio, WidthBlendRule rule)
        {
            float startRatio = Mathf.Clamp01(rule.blendStartWidthRatio);
            float fullRatio = Mathf.Clamp01(rule.fullBlendWidthRatio);
            if (Mathf.Approximately(startRatio, fullRatio))
            {
                return widthRatio >= startRatio ? 1f : 0f;
            }

            return Mathf.InverseLerp(Mathf.Min(startRatio, fullRatio), Mathf.Max(startRatio, fullRatio), widthRatio);
        }

        /// <summary>
        /// Empty references fall back to the first matching object in the scene, and the search is
        /// retried on every call while a reference is still null.
        /// </summary>
        private void ResolveReferences()
        {
            if (controller == null)
            {
                controller = Object.FindAnyObjectByType<DragPullGameController>();
            }

            if (live2DModel == null)
            {
                live2DModel = Object.FindAnyObjectByType<CubismModel>();
            }

            if (expressionController == null)
            {
                expressionController = Object.FindAnyObjectByType<Live2DExpressionPatternController>();
            }
        }

        private void ResolveParameters()
        {
            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            // Resolves again only when the model or the rule count changes. Each rebuild resets
            // every weight to zero.
            if (_resolvedModel == live2DModel && _resolvedRuleCount == (rules?.Length ?? 0))
            {
                return;
            }

            _resolvedModel = live2DModel;
            _resolvedRuleCount = rules?.Length ?? 0;
            _parameters = new CubismParameter[_resolvedRuleCount];
            _weights = new float[_resolvedRuleCount];

            for (int i = 0; i < _resolvedRuleCount; i++)
            {
                WidthBlendRule rule = rules[i];
                if (rule == null || string.IsNullOrWhiteSpace(rule.parameterId))
                {
                    continue;
                }

                _parameters[i] = live2DModel.Parameters.FindById(rule.parameterId);
            }
        }
    }
}
