/*
 * Accumulates the vertical distance a tracked transform travels into a 0–1 gauge and mirrors it on
 * a UI slider. When the gauge fills, it raises GaugeFilled, plays audio, a motion trail and a
 * pulsing flash, and eases the transform up to a top Y. It then drains the gauge over resetSeconds
 * while pinning the transform at that top Y. After the drain it moves the transform to a wait
 * position and holds it there through a cooldown before counting resumes. Unassigned references
 * are searched for in the scene on every Update, so inspector fields may be left empty.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace ZENTAREN
{
    /// <summary>
    /// 移動量をゲージにして、満タン後にリセットしながら上端へ移動させる制御。
    /// </summary>
    [DefaultExecutionOrder(20050)]
    public sealed class AModeMovementGaugeController : MonoBehaviour
    {
        /// <summary>
        /// World units of vertical travel that fill the gauge; with the default 8, moving up 2 and
        /// back down 2 adds 0.5, because both directions count.
        /// </summary>
        [SerializeField]
        [Min(0.01f)]
        private float movementForFullGauge = 8f;

        [SerializeField]
        [Min(0f)]
        private float resetSeconds = 2f;

        /// <summary>
        /// Seconds after a drain during which movement is ignored and the transform is held at the
        /// wait position.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float cooldownSeconds = 2f;

        /// <summary>
        /// When true, frames where the tracked object is inactive in the hierarchy add nothing, and
        /// its Y is re-baselined instead.
        /// </summary>
        [SerializeField]
        private bool countOnlyWhenTrackedObjectActive = true;

        [SerializeField]
        [Min(0f)]
        private float moveToTopSeconds = 0.15f;

        [SerializeField]
        private AnimationCurve moveToTopCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        /// <summary>
        /// Played at most once per fill, when the move-to-top easing finishes.
        /// </summary>
        [SerializeField]
        private PullSequenceEffectController.SequencePattern fullGaugeTopPattern = new PullSequenceEffectController.SequencePattern();

        /// <summary>
        /// The flash shows this many alpha pulses spread evenly over flashSeconds.
        /// </summary>
        [SerializeField]
        [Min(1)]
        private int flashCount = 3;

        [SerializeField]
        [Min(0.01f)]
        private float flashSeconds = 0.45f;

        [SerializeField, Range(0f, 1f)]
        private float flashAlpha = 0.35f;

        [SerializeField]
        private bool enableMoveToTopMotionBlur = true;

        [SerializeField]
        [Min(0f)]
        private float moveToTopMotionBlurSeconds = 0.22f;

        [SerializeField]
        private AModeSpriteController aModeSpriteController;

        [SerializeField]
        private Transform trackedTransform;

        [SerializeField]
        private Slider gaugeSlider;

        [SerializeField]
        private PullSequenceEffectController sequenceEffectController;

        [SerializeField]
        private SpriteRenderer flashRenderer;

        [SerializeField]
        private SpriteMotionTrailEmitter moveToTopMotionTrail;

        /// <summary>
        /// Raised synchronously from StartReset, before the audio, trail and flash start.
        /// </summary>
        public event Action GaugeFilled;

        public float Gauge01 => _gauge01;

        public bool IsResetting => _isResetting;

        public bool IsCoolingDown => _cooldownTimer > 0f;

        public bool IsMovingToTop => _movingToTop;

        private float _gauge01;
        private float _resetTimer;
        private float _cooldownTimer;
        private float _moveToTopTimer;
        private float _flashTimer;
        /// <summary>
        /// Y from the previous counted frame; valid only while _hasLastY is true.
        /// </summary>
        private float _lastY;
        private float _moveToTopStartY;
        private Color _flashBaseColor;
        private bool _hasLastY;
        private bool _isResetting;
        private bool _movingToTop;
        private bool _playedTopSequence;
        private bool _flashActive;
        private bool _hasFlashBaseColor;

        /// <summary>
        /// Awake and OnEnable run the same setup, and on first activation both run.
        /// </summary>
        private void Awake()
        {
            ResolveReferences();
            ConfigureSlider();
            CaptureCurrentY();
            ApplySliderValue();
        }

        private void OnEnable()
        {
            ResolveReferences();
            ConfigureSlider();
            CaptureCurrentY();
            ApplySliderValue();
        }

        /// <summary>
        /// The flash is advanced first, so it keeps animating even on frames that return early
        /// below.
        /// </summary>
        private void Update()
        {
            ResolveReferences();
            UpdateFlash();

            if (trackedTransform == null)
            {
                return;
            }

            if (countOnlyWhenTrackedObjectActive && !trackedTransform.gameObject.activeInHierarchy)
            {
                // Re-baselining here means distance moved while inactive is not counted once the
                // object becomes active again.
                CaptureCurrentY();
                return;
            }

            if (_isResetting)
            {
                UpdateReset();
                // The reset moves the transform itself, so the baseline is refreshed to keep those
                // forced moves out of the gauge.
                CaptureCurrentY();
                return;
            }

            if (_cooldownTimer > 0f)
            {
                _cooldownTimer = Mathf.Max(0f, _cooldownTimer - Time.deltaTime);
                // Movement during cooldown is overridden and re-baselined, so it never reaches the
                // gauge.
                HoldAtWaitPosition();
                CaptureCurrentY();
                ApplySliderValue();
                return;
            }

            AddMovementSinceLastFrame();
            ApplySliderValue();
        }

        private void AddMovementSinceLastFrame()
        {
            float currentY = trackedTransform.position.y;
            // On the first counted frame there is no previous Y, so it only records a baseline.
            if (!_hasLastY)
            {
                _lastY = currentY;
                _hasLastY = true;
                return;
            }

            // Absolute difference, so up and down travel both fill the gauge.
            float deltaY = Mathf.Abs(currentY - _lastY);
            _lastY = currentY;
            if (deltaY <= 0f)
            {
                return;
            }

            // Example: gauge 0.9 and a 1.2-unit move with the default 8 gives 0.9 + 0.15 = 1.05,
            // clamped to 1, which triggers the reset.
            _gauge01 = Mathf.Clamp01(_gauge01 + deltaY / movementForFullGauge);
            if (_gauge01 >= 1f)
            {
                StartReset();
            }
        }

        private void StartReset()
        {
            _gauge01 = 1f;
            _resetTimer = 0f;
            _moveToTopTimer = 0f;
            // The easing starts from the transform's current height, captured before anything
            // moves it.
            _moveToTopStartY = trackedTransform != null ? trackedTransform.position.y : 0f;
            _isResetting = true;
            _movingToTop = true;
            _playedTopSequence = false;
            GaugeFilled?.Invoke();
            GameAudioController.Instance?.PlayGaugeMaxSe();
            GameAudioController.Instance?.PlayGaugeMaxVoice();
            PlayMoveToTopMotionBlur();
            StartFlash();
            ApplySliderValue();
        }

        private void UpdateReset()
        {
            _resetTimer += Time.deltaTime;
            // With resetSeconds 2, after 0.5 s t is 0.25 and the gauge shows 0.75; a value of 0
            // finishes on the first reset frame.
            float t = resetSeconds <= 0f ? 1f : Mathf.Clamp01(_resetTimer / resetSeconds);
            _gauge01 = Mathf.Lerp(1f, 0f, t);
            ApplySliderValue();
            // Runs on every reset frame, so the transform stays at the top for the whole drain.
            UpdateTopHoldPosition();

            if (t < 1f)
            {
                return;
            }

            _gauge01 = 0f;
            _isResetting = false;
            _movingToTop = false;
            StopFlash();
            // The transform leaves the top position when the drain ends, and the cooldown starts
            // on the same frame.
            HoldAtWaitPosition();
            _cooldownTimer = cooldownSeconds;
            ApplySliderValue();
        }

        private void UpdateTopHoldPosition()
        {
            if (trackedTransform == null)
            {
                return;
            }

            float topY = GetTopY();
            Vector3 position = trackedTransform.position;

            if (_movingToTop)
            {
                _moveToTopTimer += Time.deltaTime;
                // Same zero-duration rule as the drain: a non-positive duration reaches the top in
                // one frame.
                float t = moveToTopSeconds <= 0f ? 1f : Mathf.Clamp01(_moveToTopTimer / moveToTopSeconds);
                float curveT = moveToTopCurve != null ? moveToTopCurve.Evaluate(t) : t;
                // LerpUnclamped lets a curve that goes past 1 overshoot the top before settling.
                position.y = Mathf.LerpUnclamped(_moveToTopStartY, topY, curveT);
                trackedTransform.position = position;

                if (t < 1f)
                {
                    return;
                }

                _movingToTop = false;
                PlayTopSequenceOnce();
            }

            // Once the easing is done, the Y is pinned to topY every frame while the reset
            // continues.
            position = trackedTransform.position;
            position.y = topY;
            trackedTransform.position = position;
        }

        private void HoldAtWaitPosition()
        {
            if (trackedTransform == null)
            {
                return;
            }

            // Without a sprite controller the position is left as is.
            trackedTransform.position = aModeSpriteController != null ? aModeSpriteController.WaitPosition : trackedTransform.position;
        }

        private void PlayTopSequenceOnce()
        {
            if (_playedTopSequence)
            {
                return;
            }

            _playedTopSequence = true;
            sequenceEffectController?.PlaySequencePatternToEnd24Fps(fullGaugeTopPattern);
        }

        private void StartFlash()
        {
            ResolveFlashRenderer();
            if (flashRenderer == null)
            {
                return;
            }

            CaptureFlashBaseColor();
            _flashTimer = 0f;
            _flashActive = true;
        }

        private void UpdateFlash()
        {
            if (!_flashActive || flashRenderer == null)
            {
                return;
            }

            _flashTimer += Time.deltaTime;
            float duration = Mathf.Max(0.01f, flashSeconds);
            float t = Mathf.Clamp01(_flashTimer / duration);
            // Example: with flashCount 3 the sine argument runs from 0 to 3π as t goes from 0 to
            // 1, so the absolute sine rises and falls three times and alpha peaks at flashAlpha
            // each time.
            float pulse = Mathf.Abs(Mathf.Sin(t * flashCount * Mathf.PI));
            Color color = _flashBaseColor;
            color.a = flashAlpha * pulse;
            flashRenderer.color = color;

            if (t < 1f)
            {
                return;
            }

            StopFlash();
        }

        private void StopFlash()
        {
            if (flashRenderer != null)
            {
                // Falls back to the renderer's current color when no base color was captured, then
                // hides it by zeroing alpha.
                Color color = _hasFlashBaseColor ? _flashBaseColor : flashRenderer.color;
                color.a = 0f;
                flashRenderer.color = color;
            }

            _flashActive = false;
            _flashTimer = 0f;
        }

        private void CaptureFlashBaseColor()
        {
            if (flashRenderer == null)
            {
                return;
            }

            _flashBaseColor = flashRenderer.color;
            // The stored base color is fully transparent, so UpdateFlash sets only the alpha and
            // StopFlash can restore the hidden state.
            _flashBaseColor.a = 0f;
            _hasFlashBaseColor = true;
        }

        private float GetTopY()
        {
            // Without a sprite controller the top is the current Y, so the move-to-top leaves the
            // height unchanged.
            return aModeSpriteController != null
                ? aModeSpriteController.MaxDragY
                : trackedTransform.position.y;
        }

        private void CaptureCurrentY()
        {
            if (trackedTransform == null)
            {
                _hasLastY = false;
                return;
            }

            _lastY = trackedTransform.position.y;
            _hasLastY = true;
        }

        private void ResolveReferences()
        {
            if (aModeSpriteController == null)
            {
                aModeSpriteController = FindAnyObjectByType<AModeSpriteController>();
            }

            // The tracked transform defaults to the sprite controller's own transform.
            if (trackedTransform == null && aModeSpriteController != null)
            {
                trackedTransform = aModeSpriteController.transform;
            }

            if (gaugeSlider == null)
            {
                // Includes inactive objects, so a hidden slider named A_Slider is still found; the
                // first match wins.
                Slider[] sliders = FindObjectsByType<Slider>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                for (int i = 0; i < sliders.Length; i++)
                {
                    if (sliders[i].name == "A_Slider")
                    {
                        gaugeSlider = sliders[i];
                        break;
                    }
                }
            }

            if (sequenceEffectController == null)
            {
                sequenceEffectController = FindAnyObjectByType<PullSequenceEffectController>();
            }

            ResolveFlashRenderer();
            ResolveMotionTrail();
        }

        private void ResolveFlashRenderer()
        {
            if (flashRenderer != null)
            {
                return;
            }

            // The search is repeated on every call until a renderer named flash_0 exists. When one
            // is found, it is hidden right away.
            SpriteRenderer[] renderers = FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i].name == "flash_0")
                {
                    flashRenderer = renderers[i];
                    CaptureFlashBaseColor();
                    StopFlash();
                    return;
                }
            }
        }

        private void ConfigureSlider()
        {
            if (gaugeSlider == null)
            {
                return;
            }

            gaugeSlider.minValue = 0f;
            gaugeSlider.maxValue = 1f;
            // The gauge value is a fraction, so the slider range is forced to a continuous 0–1.
            gaugeSlider.wholeNumbers = false;
        }

        private void PlayMoveToTopMotionBlur()
        {
            if (!enableMoveToTopMotionBlur)
            {
                return;
            }

            ResolveMotionTrail();
            moveToTopMotionTrail?.EmitFor(moveToTopMotionBlurSeconds);
        }

        private void ResolveMotionTrail()
        {
            if (moveToTopMotionTrail != null)
            {
                return;
            }

            if (trackedTransform == null)
            {
                return;
            }

            // If the tracked object has no trail emitter, one is added to it, which changes that
            // object.
            moveToTopMotionTrail = trackedTransform.GetComponent<SpriteMotionTrailEmitter>();
            if (moveToTopMotionTrail == null)
            {
                moveToTopMotionTrail = trackedTransform.gameObject.AddComponent<SpriteMotionTrailEmitter>();
            }
        }

        private void ApplySliderValue()
        {
            if (gaugeSlider != null)
            {
                // Sets the value without firing the slider's onValueChanged, so listeners are not
                // triggered by this display update.
                gaugeSlider.SetValueWithoutNotify(_gauge01);
            }
        }
    }
}
