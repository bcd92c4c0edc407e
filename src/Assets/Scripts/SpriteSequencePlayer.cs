/*
 * Plays an array of sprites once on a SpriteRenderer at a fixed rate and stops after the last
 * frame. The frame is computed from total elapsed time rather than stepped per tick, so a slow
 * frame skips sprites instead of stretching playback; with hideWhenStopped the renderer is
 * disabled while nothing is playing.
 */
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// Lightweight sprite-frame animation controller.
    /// </summary>
    public sealed class SpriteSequencePlayer : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetRenderer;
        [SerializeField] private Sprite[] frames;
        [SerializeField, Min(0.01f)] private float framesPerSecond = 24f;
        [SerializeField] private bool playOnEnable;
        [SerializeField] private bool hideWhenStopped = true;
        [SerializeField] private bool useUnscaledTime;

        private float _elapsed;
        private bool _isPlaying;

        public bool IsPlaying => _isPlaying;
        public SpriteRenderer TargetRenderer => targetRenderer;

        private void Awake()
        {
            if (targetRenderer == null)
                targetRenderer = GetComponent<SpriteRenderer>();

            // Hidden at start only when no playback will begin on enable.
            if (hideWhenStopped && !playOnEnable)
                SetVisible(false);
        }

        private void OnEnable()
        {
            if (playOnEnable)
                PlayFromStart();
        }

        private void Update()
        {
            if (!_isPlaying || targetRenderer == null || frames == null || frames.Length == 0)
                return;

            _elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // At 24 fps, 0.1 s elapsed gives frame 2; with 10 frames playback stops once about
            // 0.417 s have passed.
            int frameIndex = Mathf.FloorToInt(_elapsed * framesPerSecond);
            if (frameIndex >= frames.Length)
            {
                Stop();
                return;
            }

            targetRenderer.sprite = frames[frameIndex];
        }

        public void PlayFromStart()
        {
            if (targetRenderer == null || frames == null || frames.Length == 0)
                return;

            _elapsed = 0f;
            _isPlaying = true;
            targetRenderer.sprite = frames[0];
            SetVisible(true);
        }

        public void PlayFromStart(Sprite[] nextFrames, float nextFramesPerSecond)
        {
            frames = nextFrames;
            // Rates at or below zero are raised to 0.01; a null or empty array makes PlayFromStart
            // return without starting playback.
            framesPerSecond = Mathf.Max(0.01f, nextFramesPerSecond);
            PlayFromStart();
        }

        public void Configure(SpriteRenderer renderer, bool hideStopped, bool unscaledTime)
        {
            targetRenderer = renderer;
            hideWhenStopped = hideStopped;
            useUnscaledTime = unscaledTime;
            // Clears playOnEnable and stops, so with hideStopped true the new renderer is hidden
            // immediately.
            playOnEnable = false;
            Stop();
        }

        public void Stop()
        {
            _isPlaying = false;
            if (hideWhenStopped)
                SetVisible(false);
        }

        private void SetVisible(bool visible)
        {
            if (targetRenderer != null)
                targetRenderer.enabled = visible;
        }
    }
}
