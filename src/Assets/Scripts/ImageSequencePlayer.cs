/*
 * Plays a Sprite array once on a UI Image as a flipbook. PlayFromStart resets the clock, shows the
 * first frame and turns the Image on. Update works out the frame from the elapsed time and the
 * frame rate, and calls Stop once that frame index runs past the last sprite. Visibility is
 * switched through Image.enabled, not the GameObject, so the component keeps receiving Update.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZENTAREN
{
    public sealed class ImageSequencePlayer : MonoBehaviour
    {
        [SerializeField] private Image targetImage;
        [SerializeField] private Sprite[] frames;
        [SerializeField, Min(0.01f)] private float framesPerSecond = 24f;
        [SerializeField] private bool playOnEnable;
        [SerializeField] private bool hideWhenStopped = true;
        [SerializeField] private bool useUnscaledTime;

        private float _elapsed;
        private bool _isPlaying;

        public bool IsPlaying
        {
            get { return _isPlaying; }
        }

        private void Awake()
        {
            if (targetImage == null)
            {
                targetImage = GetComponent<Image>();
            }

            // The Image is only hidden here when OnEnable will not start playback, since OnEnable
            // runs after Awake and would make it visible again.
            if (hideWhenStopped && !playOnEnable)
            {
                SetVisible(false);
            }
        }

        private void OnEnable()
        {
            if (playOnEnable)
            {
                PlayFromStart();
            }
        }

        private void Update()
        {
            if (!_isPlaying || targetImage == null || frames == null || frames.Length == 0)
            {
                return;
            }

            _elapsed += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;
            // At 24 fps, an elapsed time of 0.1 s gives floor(2.4) = 2, the third sprite. With 10
            // frames, playback ends once elapsed time reaches 10/24 ≈ 0.417 s.
            int frameIndex = Mathf.FloorToInt(_elapsed * framesPerSecond);

            // There is no looping: the last sprite stays on screen until the index reaches Length.
            if (frameIndex >= frames.Length)
            {
                Stop();
                return;
            }

            targetImage.sprite = frames[frameIndex];
        }

        public void PlayFromStart()
        {
            if (targetImage == null || frames == null || frames.Length == 0)
            {
                return;
            }

            _elapsed = 0f;
            _isPlaying = true;
            targetImage.sprite = frames[0];
            SetVisible(true);
        }

        public void PlayFromStart(Sprite[] nextFrames, float nextFramesPerSecond)
        {
            frames = nextFrames;
            // The rate is held to the inspector's minimum so the frame index always advances; a
            // rate of 0 would pin playback to the first frame.
            framesPerSecond = Mathf.Max(0.01f, nextFramesPerSecond);
            PlayFromStart();
        }

        public void Stop()
        {
            // The current sprite is not cleared; with hideWhenStopped off, the last frame shown
            // stays visible.
            _isPlaying = false;

            if (hideWhenStopped)
            {
                SetVisible(false);
            }
        }

        private void SetVisible(bool visible)
        {
            if (targetImage != null)
            {
                targetImage.enabled = visible;
            }
        }
    }
}
