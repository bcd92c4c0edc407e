/*
 * Shakes this transform's local position in a decaying oscillation each time the
 * DragPullGameController raises ClickProgressStarted. LateUpdate re-resolves the controller and
 * re-checks the subscription every frame, so a controller that appears or is reassigned later is
 * picked up and the old one is unsubscribed. Offsets are added to a captured rest position, which
 * is restored when the shake ends or the component is disabled.
 */
using UnityEngine;

namespace ZENTAREN
{
    public sealed class ClickProgressCameraShake : MonoBehaviour
    {
        [SerializeField] private DragPullGameController controller;
        [SerializeField, Min(0f)] private float duration = 0.45f;
        [SerializeField, Min(0f)] private float amplitude = 0.18f;
        [SerializeField, Min(0f)] private float frequency = 18f;
        [SerializeField, Min(0f)] private float damping = 6f;
        [SerializeField, Range(0f, 1f)] private float verticalAmount = 0.25f;

        private DragPullGameController _subscribedController;
        /// <summary>
        /// Rest position; every shake offset is added to it, and it is written back when shaking
        /// stops.
        /// </summary>
        private Vector3 _baseLocalPosition;
        private float _elapsed;
        private bool _isShaking;

        private void Awake()
        {
            _baseLocalPosition = transform.localPosition;
            ResolveController();
        }

        private void OnEnable()
        {
            _baseLocalPosition = transform.localPosition;
            ResolveController();
            SubscribeController();
        }

        private void OnDisable()
        {
            UnsubscribeController();
            transform.localPosition = _baseLocalPosition;
            _isShaking = false;
        }

        private void LateUpdate()
        {
            // Checking each frame picks up a controller created after this component was enabled.
            ResolveController();
            SubscribeController();

            if (!_isShaking)
            {
                return;
            }

            _elapsed += Time.deltaTime;
            // A zero duration or amplitude also ends the shake at once, snapping back to the rest
            // position.
            if (_elapsed >= duration || duration <= 0f || amplitude <= 0f)
            {
                _isShaking = false;
                transform.localPosition = _baseLocalPosition;
                return;
            }

            // At 0.2 s with the defaults, decay is e^-1.2 ≈ 0.30 and the phase is 3.6 cycles, so
            // cos ≈ -0.81 and the x offset is about 0.18 × 0.30 × -0.81 ≈ -0.044.
            float decay = Mathf.Exp(-damping * _elapsed);
            float wave = Mathf.Cos(Mathf.PI * 2f * frequency * _elapsed);
            float xOffset = amplitude * decay * wave;
            // Sine is a quarter cycle from the cosine, and it is scaled by verticalAmount, so the
            // path is a shrinking ellipse.
            float yOffset = amplitude * verticalAmount * decay * Mathf.Sin(Mathf.PI * 2f * frequency * _elapsed);
            transform.localPosition = _baseLocalPosition + new Vector3(xOffset, yOffset, 0f);
        }

        private void StartShake()
        {
            // The rest position is captured only when idle, so a restart mid-shake does not take a
            // displaced position as the new rest position.
            if (!_isShaking)
            {
                _baseLocalPosition = transform.localPosition;
            }

            _elapsed = 0f;
            _isShaking = true;
            // The first frame sits at full x amplitude, matching cos(0) = 1 when elapsed time is
            // zero.
            transform.localPosition = _baseLocalPosition + new Vector3(amplitude, 0f, 0f);
        }

        private void ResolveController()
        {
            if (controller == null)
            {
                controller = FindAnyObjectByType<DragPullGameController>();
            }
        }

        private void SubscribeController()
        {
            if (controller == _subscribedController)
            {
                return;
            }

            // The old controller is unsubscribed first, so StartShake is attached through this
            // component to at most one controller.
            UnsubscribeController();
            _subscribedController = controller;
            if (_subscribedController != null)
            {
                _subscribedController.ClickProgressStarted += StartShake;
            }
        }

        private void UnsubscribeController()
        {
            if (_subscribedController == null)
            {
                return;
            }

            _subscribedController.ClickProgressStarted -= StartShake;
            _subscribedController = null;
        }
    }
}
