/*
 * Drives two Cubism parameters from outside values on each Cubism late update. One parameter is
 * overridden directly with a stored value. The other is eased toward a target at a given speed.
 * Setters record parameter IDs and values, and IDs are resolved lazily against the bound or found
 * model, so setters may run before any model exists.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using UnityEngine;

namespace ZENTAREN
{
    public sealed class Live2DParameterRuntimeDriver : MonoBehaviour, ICubismUpdatable
    {
        private CubismModel _model;
        private CubismParameter _alphaWidthParameter;
        private CubismParameter _pullActivityParameter;
        private string _alphaWidthParameterId;
        private string _pullActivityParameterId;
        private bool _hasAlphaWidthValue;
        private bool _hasPullActivityValue;
        private bool _pullActivityInitialized;
        private float _alphaWidthValue;
        private float _pullActivityValue;
        private float _pullActivityTargetValue;
        private float _pullActivitySpeed;

        /// <summary>
        /// Sorts ten steps ahead of the render controller in the Cubism update order, so these
        /// overrides are written before rendering.
        /// </summary>
        public int ExecutionOrder => CubismUpdateExecutionOrder.CubismRenderController - 10;

        public bool NeedsUpdateOnEditing => false;

        public bool HasUpdateController { get; set; }

        /// <summary>
        /// Rebinding the same model only retries resolution. A different model drops both cached
        /// parameters and forces the pull value to be reseeded.
        /// </summary>
        public void Bind(CubismModel model)
        {
            if (_model == model)
            {
                ResolveParameters();
                return;
            }

            _model = model;
            _alphaWidthParameter = null;
            _pullActivityParameter = null;
            _pullActivityInitialized = false;
            ResolveParameters();
        }

        /// <summary>
        /// Passing hasValue false keeps the value but stops overriding. A changed ID clears the
        /// cached parameter so it is looked up again.
        /// </summary>
        public void SetAlphaWidth(string parameterId, float value, bool hasValue)
        {
            if (_alphaWidthParameterId != parameterId)
            {
                _alphaWidthParameterId = parameterId;
                _alphaWidthParameter = null;
            }

            _alphaWidthValue = value;
            _hasAlphaWidthValue = hasValue;
            ResolveParameters();
        }

        /// <summary>
        /// Any call enables the pull override. A new ID also clears seeding, so easing starts from
        /// the new parameter's current value.
        /// </summary>
        public void SetPullActivity(string parameterId, float targetValue, float speed)
        {
            if (_pullActivityParameterId != parameterId)
            {
                _pullActivityParameterId = parameterId;
                _pullActivityParameter = null;
                _pullActivityInitialized = false;
            }

            _pullActivityTargetValue = targetValue;
            _pullActivitySpeed = speed;
            _hasPullActivityValue = true;
            ResolveParameters();
        }

        public void OnLateUpdate()
        {
            ResolveParameters();

            if (_hasAlphaWidthValue && _alphaWidthParameter != null)
            {
                _alphaWidthParameter.OverrideValue(_alphaWidthValue);
            }

            if (!_hasPullActivityValue || _pullActivityParameter == null)
            {
                return;
            }

            // Seeding from the parameter's own value makes the first frames ease from where the
            // model already is, instead of jumping from zero.
            if (!_pullActivityInitialized)
            {
                _pullActivityValue = _pullActivityParameter.Value;
                _pullActivityInitialized = true;
            }

            // Positive infinity snaps straight to the target. Otherwise each step is speed times
            // frame time, e.g. speed 2 at 0.016 s moves 0.032 toward the target without
            // overshooting it.
            _pullActivityValue = float.IsPositiveInfinity(_pullActivitySpeed)
                ? _pullActivityTargetValue
                : Mathf.MoveTowards(_pullActivityValue, _pullActivityTargetValue, _pullActivitySpeed * Time.deltaTime);
            _pullActivityParameter.OverrideValue(_pullActivityValue);
        }

        /// <summary>
        /// Finds a model from this component when none is bound. It looks up only the IDs whose
        /// cached parameter is still null, so an ID that is not found is retried on every call.
        /// </summary>
        private void ResolveParameters()
        {
            if (_model == null)
            {
                _model = this.FindCubismModel();
            }

            if (_model == null || _model.Parameters == null)
            {
                return;
            }

            if (_alphaWidthParameter == null && !string.IsNullOrWhiteSpace(_alphaWidthParameterId))
            {
                _alphaWidthParameter = _model.Parameters.FindById(_alphaWidthParameterId);
            }

            if (_pullActivityParameter == null && !string.IsNullOrWhiteSpace(_pullActivityParameterId))
            {
                _pullActivityParameter = _model.Parameters.FindById(_pullActivityParameterId);
            }
        }
    }
}
