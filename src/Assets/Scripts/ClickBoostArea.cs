/*
 * Turns clicks on a UI area into the controller's click boost, blocking further clicks for a
 * cooldown and showing the time left on a radial gauge and a text label. A click plays the main
 * image sequence at once. If an extra player is set, it also arms a timer that Update counts down
 * before the extra sequence starts. Pointer enter, exit and disable report whether the pointer is
 * over the area to the auto-progress controller. The cooldown length can be changed at runtime,
 * and a debug flag can switch the cooldown off by making its effective length zero.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZENTAREN
{
    public sealed class ClickBoostArea : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private DragPullGameController controller;
        [SerializeField] private PullAutoProgressController autoProgressController;
        [SerializeField] private ImageSequencePlayer imageSequencePlayer;
        [SerializeField] private ImageSequencePlayer extraImageSequencePlayer;
        [SerializeField, Min(0f)] private float extraSequenceDelaySeconds = 0.34f;
        [SerializeField, Min(0f)] private float clickCooldownSeconds = 0.15f;
        [SerializeField] private Image cooldownGaugeImage;
        [SerializeField] private TMP_Text cooldownGaugeText;
        [SerializeField] private bool showCooldownGaugeWhenReady = true;
        [SerializeField] private string cooldownReadyText = "OK";
        [SerializeField] private string cooldownRemainingTextFormat = "{0:0.0}";
        [SerializeField, InspectorName("デバッグ用: クリッククールタイム無効")]
        private bool cooldownDisabledForDebug = false;

        /// <summary>
        /// A value of -1 means no delayed extra playback is pending; Update only counts it down
        /// while it is zero or above.
        /// </summary>
        private float _extraSequenceDelayTimer = -1f;
        /// <summary>
        /// Seconds left before a click is accepted again. It can dip slightly below zero after
        /// counting down, which still counts as ready.
        /// </summary>
        private float _cooldownTimer;

        public float ClickCooldownSeconds => clickCooldownSeconds;

        public bool CooldownDisabledForDebug => cooldownDisabledForDebug;

        /// <summary>
        /// The debug flag forces zero, so clicks are never blocked and the gauge fraction is always
        /// zero.
        /// </summary>
        private float EffectiveClickCooldownSeconds => cooldownDisabledForDebug ? 0f : clickCooldownSeconds;

        public void SetClickCooldownSeconds(float seconds)
        {
            clickCooldownSeconds = Mathf.Max(0f, seconds);
            // Clamping keeps a running cooldown from outlasting the new length: 0.12 s remaining
            // with a new length of 0.1 becomes 0.1. A zero length clears it at once.
            if (EffectiveClickCooldownSeconds <= 0f)
            {
                _cooldownTimer = 0f;
            }
            else
            {
                _cooldownTimer = Mathf.Min(_cooldownTimer, EffectiveClickCooldownSeconds);
            }
            UpdateCooldownGauge();
        }

        public void SetCooldownDisabledForDebug(bool disabled)
        {
            cooldownDisabledForDebug = disabled;
            // Turning the flag on clears any remaining cooldown. Turning it off starts none; the
            // next accepted click does.
            if (cooldownDisabledForDebug)
            {
                _cooldownTimer = 0f;
            }

            UpdateCooldownGauge();
        }

        public void ToggleCooldownDisabledForDebug()
        {
            SetCooldownDisabledForDebug(!cooldownDisabledForDebug);
        }

        private void Awake()
        {
            if (controller == null)
            {
                controller = GetComponentInParent<DragPullGameController>();
            }

            if (autoProgressController == null)
            {
                // Falls back to the controller's own GameObject, then to a scene search. It may
                // still end up null, so every use is null-conditional.
                autoProgressController = controller != null
                    ? controller.GetComponent<PullAutoProgressController>()
                    : FindAnyObjectByType<PullAutoProgressController>();
            }
        }

        private void OnDisable()
        {
            // Clears the inside state on disable so the auto-progress controller is not left
            // thinking the pointer is still over the area.
            autoProgressController?.SetClickBoostPointerInside(false);
        }

        private void Update()
        {
            if (_cooldownTimer > 0f)
            {
                _cooldownTimer -= Time.deltaTime;
            }

            // Refreshed every frame, even when idle, so gauge and text always track the timer.
            UpdateCooldownGauge();

            if (_extraSequenceDelayTimer < 0f)
            {
                return;
            }

            // With the default 0.34 s delay, the extra sequence starts on the first frame where
            // the summed deltaTime since the click reaches 0.34.
            _extraSequenceDelayTimer -= Time.deltaTime;
            if (_extraSequenceDelayTimer <= 0f)
            {
                _extraSequenceDelayTimer = -1f;
                extraImageSequencePlayer?.PlayFromStart();
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks during cooldown are dropped. A click the controller rejects starts neither
            // the animations nor a cooldown.
            if (_cooldownTimer > 0f || controller == null)
            {
                return;
            }

            if (!controller.ApplyClickBoost())
            {
                return;
            }

            imageSequencePlayer?.PlayFromStart();
            if (extraImageSequencePlayer != null)
            {
                // A new click resets the delay, so a pending extra playback is pushed back rather
                // than played twice.
                _extraSequenceDelayTimer = extraSequenceDelaySeconds;
            }
            _cooldownTimer = EffectiveClickCooldownSeconds;
            UpdateCooldownGauge();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            autoProgressController?.SetClickBoostPointerInside(true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            autoProgressController?.SetClickBoostPointerInside(false);
        }

        private void UpdateCooldownGauge()
        {
            if (cooldownGaugeImage == null)
            {
                // With no gauge image, zero is passed as the fraction, so text visibility then
                // depends only on showCooldownGaugeWhenReady.
                UpdateCooldownText(0f);
                return;
            }

            cooldownGaugeImage.type = Image.Type.Filled;
            cooldownGaugeImage.fillMethod = Image.FillMethod.Radial360;
            cooldownGaugeImage.fillClockwise = false;
            float cooldownDuration = EffectiveClickCooldownSeconds;
            // Fraction of the cooldown remaining, drawn counter-clockwise: 0.075 s left of 0.15
            // gives a fill of 0.5.
            float cooldown01 = cooldownDuration <= 0f ? 0f : Mathf.Clamp01(_cooldownTimer / cooldownDuration);
            cooldownGaugeImage.fillAmount = cooldown01;

            // The gauge is hidden only when it is ready and showCooldownGaugeWhenReady is false.
            // Comparing first avoids redundant SetActive calls each frame.
            if (cooldownGaugeImage.gameObject.activeSelf != (showCooldownGaugeWhenReady || cooldown01 > 0f))
            {
                cooldownGaugeImage.gameObject.SetActive(showCooldownGaugeWhenReady || cooldown01 > 0f);
            }

            UpdateCooldownText(cooldown01);
        }

        private void UpdateCooldownText(float cooldown01)
        {
            if (cooldownGaugeText == null)
            {
                return;
            }

            bool shouldShowText = showCooldownGaugeWhenReady || cooldown01 > 0f;
            if (cooldownGaugeText.gameObject.activeSelf != shouldShowText)
            {
                cooldownGaugeText.gameObject.SetActive(shouldShowText);
            }

            // The choice rests on the raw timer: 0.12 s left shows "0.1" with the default format,
            // and zero or less shows the ready text.
            cooldownGaugeText.text = _cooldownTimer > 0f
                ? string.Format(cooldownRemainingTextFormat, Mathf.Max(0f, _cooldownTimer))
                : cooldownReadyText;
        }
    }
}
