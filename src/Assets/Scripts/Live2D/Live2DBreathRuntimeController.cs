/*
 * Overrides one Cubism model parameter each frame with a sine wave around center, named by
 * parameterId. The script is an ICubismUpdatable, so a CubismUpdateController drives OnLateUpdate
 * in its execution order. PlayTemporaryBreath sets a one-off amplitude and speed, which
 * UpdateTemporaryBreath then eases back to the inspector amplitude and speed 1 over returnSeconds.
 * The model and parameter are looked up lazily, and the lookup is retried every frame until it
 * succeeds.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using UnityEngine;

namespace ZENTAREN
{
    public sealed class Live2DBreathRuntimeController : MonoBehaviour, ICubismUpdatable
    {
        [SerializeField] private CubismModel model;
        [SerializeField] private string parameterId = "ParamBreath";
        [SerializeField] private float center = 0.5f;
        [SerializeField, Min(0f)] private float amplitude = 0.5f;
        [SerializeField, Min(0.01f)] private float cycleSeconds = 3.5f;

        private CubismParameter _parameter;
        private float _phase;
        private float _currentAmplitude;
        private float _returnStartAmplitude;
        private float _returnStartSpeedMultiplier;
        private float _returnTimer;
        private float _returnSeconds;
        private float _currentSpeedMultiplier;
        private bool _returningToDefault;

        public int ExecutionOrder
        {
            // The order sits ten below the physics controller's execution order.
            get { return CubismUpdateExecutionOrder.CubismPhysicsController - 10; }
        }

        public bool NeedsUpdateOnEditing
        {
            get { return false; }
        }

        public bool HasUpdateController { get; set; }

        private void Awake()
        {
            ResolveParameter();
        }

        private void OnEnable()
        {
            ResolveParameter();
            // Asks a CubismUpdateController on this GameObject to refresh its list of updatables
            // after this component is enabled.
            RefreshUpdateController();
        }

        public void Configure(CubismModel targetModel)
        {
            if (model != targetModel)
            {
                // The cached parameter belongs to the previous model, so it is cleared to force a
                // lookup on the new one.
                _parameter = null;
            }

            model = targetModel;
            ResolveParameter();
        }

        public void PlayTemporaryBreath(float targetAmplitude, float targetSpeedMultiplier, float returnSeconds)
        {
            _currentAmplitude = Mathf.Max(0f, targetAmplitude);
            _currentSpeedMultiplier = Mathf.Max(0.01f, targetSpeedMultiplier);
            _returnStartAmplitude = _currentAmplitude;
            _returnStartSpeedMultiplier = _currentSpeedMultiplier;
            _returnTimer = 0f;
            _returnSeconds = Mathf.Max(0f, returnSeconds);
            // A returnSeconds of 0 means no easing back: the given amplitude and speed stay until
            // the next call.
            _returningToDefault = _returnSeconds > 0f;
            // π/2 is the peak of the sine, so the burst starts at full height; for example, center
            // 0.5 with amplitude 1 gives 1.5.
            _phase = Mathf.PI / 2f;
        }

        public void OnLateUpdate()
        {
            if (!enabled)
            {
                return;
            }

            ResolveParameter();

            if (_parameter == null)
            {
                return;
            }

            UpdateTemporaryBreath();
            // Each frame adds dt/cycleSeconds of a full 2π turn, times the speed multiplier. For
            // example, with dt 0.02, cycle 3.5 and multiplier 1, the phase grows by about 0.0359
            // rad.
            _phase += Time.deltaTime / Mathf.Max(0.01f, cycleSeconds) * _currentSpeedMultiplier * Mathf.PI * 2f;

            // Wrapping keeps the phase small; sine gives the same result on the wrapped value.
            if (_phase > Mathf.PI * 2f)
            {
                _phase %= Mathf.PI * 2f;
            }

            float value = center + Mathf.Sin(_phase) * _currentAmplitude;
            _parameter.OverrideValue(value);
        }

        private void UpdateTemporaryBreath()
        {
            if (!_returningToDefault)
            {
                return;
            }

            _returnTimer += Time.deltaTime;
            float t = _returnSeconds <= 0f ? 1f : Mathf.Clamp01(_returnTimer / _returnSeconds);
            // Smoothstep makes the return ease in and out: t = 0.25 becomes 0.15625, and t = 0.5
            // stays 0.5.
            t = t * t * (3f - 2f * t);
            _currentAmplitude = Mathf.Lerp(_returnStartAmplitude, amplitude, t);
            _currentSpeedMultiplier = Mathf.Lerp(_returnStartSpeedMultiplier, 1f, t);

            // At the end, the exact defaults are set so no interpolation error is left behind.
            if (t >= 1f)
            {
                _returningToDefault = false;
                _currentAmplitude = amplitude;
                _currentSpeedMultiplier = 1f;
            }
        }

        private void ResolveParameter()
        {
            if (model == null)
            {
                model = this.FindCubismModel();
            }

            if (model == null || model.Parameters == null || string.IsNullOrWhiteSpace(parameterId))
            {
                return;
            }

            // A new component starts with a speed multiplier of 0, which would freeze the phase at
            // an amplitude of 0. The first successful resolve therefore seeds the inspector
            // amplitude and speed 1.
            if (_currentSpeedMultiplier <= 0f)
            {
                _currentAmplitude = amplitude;
                _currentSpeedMultiplier = 1f;
            }

            // The lookup runs only while nothing is cached; a failed FindById leaves the field
            // null, so the lookup is retried on the next call.
            if (ReferenceEquals(_parameter, null))
            {
                _parameter = model.Parameters.FindById(parameterId);
            }
        }

        private void RefreshUpdateController()
        {
            CubismUpdateController updateController = GetComponent<CubismUpdateController>();

            if (updateController != null)
            {
                updateController.Refresh();
            }
        }
    }
}
