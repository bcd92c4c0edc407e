/*
 * Plays three kinds of audio from one shared instance: a looping ambient clip, one-shot sound
 * effects and voice lines with fades. The ambient and voice channels each own one AudioSource that
 * PrepareSources adds to this GameObject, while each sound effect gets its own short-lived child
 * GameObject. The public Play methods pick a random clip from their array and avoid repeating the
 * clip last played on that channel, with sound effects and voice tracked separately. Update keeps
 * the ambient loop in step with the inspector fields each frame and counts down a randomized timer
 * that plays an idle voice once the voice source has been silent long enough.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Audio;

namespace ZENTAREN
{
    public sealed class GameAudioController : MonoBehaviour
    {
        /// <summary>
        /// Applied each frame by UpdateAmbient, so changes take effect during play.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float ambientVolume = 0.5f;
        [Header("環境音")]
        [SerializeField] private AudioClip ambientClip;
        [SerializeField] private AudioMixerGroup ambientMixerGroup;
        [SerializeField] private AudioMixerGroup seMixerGroup;

        [Header("SE")]
        [SerializeField, Range(0f, 1f)] private float seVolume = 0.3f;
        /// <summary>
        /// Category multipliers are multiplied with seVolume and any per-clip multiplier, e.g.
        /// seVolume 0.3, category 2 and per-clip 0.5 give 0.3.
        /// </summary>
        [SerializeField, Min(0f)] private float pullStartSequenceSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float pullingSequenceSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float pullFinishSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float aSpriteTopSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float aSpriteLinePassSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float gaugeMaxSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float clickSeVolumeMultiplier = 1f;
        [SerializeField, Min(0f)] private float levelUpSeVolumeMultiplier = 1f;
        [SerializeField] private AudioClip[] pullStartSequenceSe;
        [SerializeField] private AudioClip[] pullingSequenceSe;
        [SerializeField] private AudioClip[] pullFinishSe;
        [SerializeField] private AudioClip[] aSpriteTopSe;
        [SerializeField] private AudioClip[] aSpriteLinePassSe;
        [SerializeField] private AudioClip[] gaugeMaxSe;
        [SerializeField] private AudioClip[] clickSe;
        [SerializeField] private AudioClip[] levelUpSe;
        /// <summary>
        /// Per-clip overrides, matched by clip reference; the first matching entry wins.
        /// </summary>
        [SerializeField] private SeClipVolumeSetting[] seClipVolumeSettings;

        [Header("ボイス")]
        [SerializeField, Range(0f, 1f)] private float voiceVolume = 0.3f;
        /// <summary>
        /// Fades out the currently playing voice before a new one replaces it.
        /// </summary>
        [SerializeField, Min(0f)] private float voiceFadeOutSeconds = 0.05f;
        /// <summary>
        /// Ramp from silence up to voiceVolume when a new voice starts.
        /// </summary>
        [SerializeField, Min(0f)] private float voiceFadeInSeconds = 0.02f;
        /// <summary>
        /// Fades the last part of each voice clip down to silence.
        /// </summary>
        [SerializeField, Min(0f)] private float voiceEndFadeOutSeconds = 0.05f;
        [SerializeField] private AudioMixerGroup voiceMixerGroup;
        [SerializeField] private AudioClip[] idleVoices;
        [SerializeField] private AudioClip[] pullStartVoices;
        [SerializeField] private AudioClip[] pullingVoices;
        [SerializeField] private AudioClip[] pullingWideVoices;
        [SerializeField] private AudioClip[] pullFinishVoices;
        [SerializeField] private AudioClip[] clickVoices;
        [SerializeField] private AudioClip[] hoverAutoProgressVoices;
        [SerializeField] private AudioClip[] aSpriteTopVoices;
        [SerializeField] private AudioClip[] aSpriteLinePassVoices;
        [SerializeField] private AudioClip[] gaugeMaxVoices;
        /// <summary>
        /// Compared against the width ratio after it has been clamped to 0..1.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float widePullVoiceWidthThreshold = 0.65f;

        [Header("待機ボイス")]
        [SerializeField] private bool playIdleVoice = true;
        /// <summary>
        /// ScheduleIdleVoice orders these two itself, so min above max still yields a valid range.
        /// </summary>
        [SerializeField, Min(0f)] private float idleVoiceIntervalMin = 8f;
        [SerializeField, Min(0f)] private float idleVoiceIntervalMax = 18f;

        private AudioSource _ambientSource;
        private AudioSource _voiceSource;
        /// <summary>
        /// The fade coroutine currently driving _voiceSource; PlayVoice stops it before starting
        /// another, so only one runs at a time.
        /// </summary>
        private Coroutine _voiceRoutine;
        /// <summary>
        /// Seconds of voice silence left before the next idle voice plays.
        /// </summary>
        private float _idleVoiceTimer;
        /// <summary>
        /// Last clips played, so SelectClip can avoid an immediate repeat on each channel.
        /// </summary>
        private AudioClip _lastSeClip;
        private AudioClip _lastVoiceClip;

        /// <summary>
        /// Set by the first instance to run Awake; later instances destroy their whole GameObject.
        /// </summary>
        public static GameAudioController Instance { get; private set; }

        public float SeVolume
        {
            get => seVolume;
            // Only affects effects started afterward, because each one-shot source receives its
            // volume once when it is created.
            set => seVolume = Mathf.Clamp01(value);
        }

        public float VoiceVolume
        {
            get => voiceVolume;
            // Pushed to the voice source at once; a fade in progress keeps reading the field, so
            // it ramps toward the new value.
            set
            {
                voiceVolume = Mathf.Clamp01(value);
                if (_voiceSource != null)
                {
                    _voiceSource.volume = voiceVolume;
                }
            }
        }

        private void Awake()
        {
            // Returning here skips source setup for the duplicate that is being destroyed.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            PrepareSources();
            ScheduleIdleVoice();
        }

        private void OnEnable()
        {
            // PrepareSources only creates missing sources, so calling it again after Awake just
            // reapplies the mixer groups.
            PrepareSources();
            UpdateAmbient();
        }

        private void Update()
        {
            UpdateAmbient();
            UpdateIdleVoice();
        }

        /// <summary>
        /// Runs in the editor when inspector values change; the interval max is raised to at least
        /// the min.
        /// </summary>
        private void OnValidate()
        {
            ambientVolume = Mathf.Clamp01(ambientVolume);
            seVolume = Mathf.Clamp01(seVolume);
            pullStartSequenceSeVolumeMultiplier = Mathf.Max(0f, pullStartSequenceSeVolumeMultiplier);
            pullingSequenceSeVolumeMultiplier = Mathf.Max(0f, pullingSequenceSeVolumeMultiplier);
            pullFinishSeVolumeMultiplier = Mathf.Max(0f, pullFinishSeVolumeMultiplier);
            aSpriteTopSeVolumeMultiplier = Mathf.Max(0f, aSpriteTopSeVolumeMultiplier);
            aSpriteLinePassSeVolumeMultiplier = Mathf.Max(0f, aSpriteLinePassSeVolumeMultiplier);
            gaugeMaxSeVolumeMultiplier = Mathf.Max(0f, gaugeMaxSeVolumeMultiplier);
            clickSeVolumeMultiplier = Mathf.Max(0f, clickSeVolumeMultiplier);
            levelUpSeVolumeMultiplier = Mathf.Max(0f, levelUpSeVolumeMultiplier);
            ClampSeClipVolumeSettings();
            voiceVolume = Mathf.Clamp01(voiceVolume);
            voiceFadeOutSeconds = Mathf.Max(0f, voiceFadeOutSeconds);
            voiceFadeInSeconds = Mathf.Max(0f, voiceFadeInSeconds);
            voiceEndFadeOutSeconds = Mathf.Max(0f, voiceEndFadeOutSeconds);
            idleVoiceIntervalMin = Mathf.Max(0f, idleVoiceIntervalMin);
            idleVoiceIntervalMax = Mathf.Max(idleVoiceIntervalMin, idleVoiceIntervalMax);
        }

        /// <summary>
        /// Each sound effect entry point pairs one clip array with its category multiplier; a null
        /// or all-null array plays nothing.
        /// </summary>
        public void PlayPullStartSequenceSe()
        {
            PlaySe(pullStartSequenceSe, pullStartSequenceSeVolumeMultiplier);
        }

        public void PlayPullingSequenceSe()
        {
            PlaySe(pullingSequenceSe, pullingSequenceSeVolumeMultiplier);
        }

        public void PlayPullFinishSe()
        {
            PlaySe(pullFinishSe, pullFinishSeVolumeMultiplier);
        }

        public void PlayASpriteTopSe()
        {
            PlaySe(aSpriteTopSe, aSpriteTopSeVolumeMultiplier);
        }

        public void PlayASpriteLinePassSe()
        {
            PlaySe(aSpriteLinePassSe, aSpriteLinePassSeVolumeMultiplier);
        }

        public void PlayGaugeMaxSe()
        {
            PlaySe(gaugeMaxSe, gaugeMaxSeVolumeMultiplier);
        }

        public void PlayClickSe()
        {
            PlaySe(clickSe, clickSeVolumeMultiplier);
        }

        public void PlayLevelUpSe()
        {
            PlaySe(levelUpSe, levelUpSeVolumeMultiplier);
        }

        public void PlayIdleVoice()
        {
            PlayVoice(idleVoices);
        }

        public void PlayPullStartVoice()
        {
            PlayVoice(pullStartVoices);
        }

        public void PlayPullingVoice(float widthRatio)
        {
            // With threshold 0.65, a ratio of 0.8 picks the wide set, and 1.4 clamps to 1 and does
            // too; if the wide set has no clips, the regular set plays instead.
            if (Mathf.Clamp01(widthRatio) >= widePullVoiceWidthThreshold && HasClips(pullingWideVoices))
            {
                PlayVoice(pullingWideVoices);
                return;
            }

            PlayVoice(pullingVoices);
        }

        public void PlayPullFinishVoice()
        {
            PlayVoice(pullFinishVoices);
        }

        public void PlayClickVoice()
        {
            PlayVoice(clickVoices);
        }

        public void PlayHoverAutoProgressVoice()
        {
            PlayVoice(hoverAutoProgressVoices);
        }

        public void PlayASpriteTopVoice()
        {
            PlayVoice(aSpriteTopVoices);
        }

        public void PlayASpriteLinePassVoice()
        {
            PlayVoice(aSpriteLinePassVoices);
        }

        public void PlayGaugeMaxVoice()
        {
            PlayVoice(gaugeMaxVoices);
        }

        /// <summary>
        /// Sources are created once and reused; mixer groups are reassigned on every call so
        /// inspector changes reach them from OnEnable and PlayVoice.
        /// </summary>
        private void PrepareSources()
        {
            if (_ambientSource == null)
            {
                _ambientSource = gameObject.AddComponent<AudioSource>();
                _ambientSource.loop = true;
                _ambientSource.playOnAwake = false;
            }

            _ambientSource.outputAudioMixerGroup = ambientMixerGroup;

            if (_voiceSource == null)
            {
                _voiceSource = gameObject.AddComponent<AudioSource>();
                _voiceSource.loop = false;
                _voiceSource.playOnAwake = false;
            }

            _voiceSource.outputAudioMixerGroup = voiceMixerGroup;
        }

        private void UpdateAmbient()
        {
            if (_ambientSource == null)
            {
                return;
            }

            _ambientSource.volume = ambientVolume;
            // Clearing ambientClip stops playback and detaches the clip from the source.
            if (ambientClip == null)
            {
                if (_ambientSource.isPlaying)
                {
                    _ambientSource.Stop();
                }

                _ambientSource.clip = null;
                return;
            }

            // Switching to a different clip restarts playback from its beginning.
            if (_ambientSource.clip != ambientClip)
            {
                _ambientSource.clip = ambientClip;
                _ambientSource.Play();
                return;
            }

            // The source loops, so this restarts it only if something stopped it.
            if (!_ambientSource.isPlaying)
            {
                _ambientSource.Play();
            }
        }

        private void UpdateIdleVoice()
        {
            if (!playIdleVoice || !HasClips(idleVoices))
            {
                return;
            }

            // The timer is reset while any voice plays, so the interval is measured from the
            // moment the voice source falls silent.
            if (_voiceSource != null && _voiceSource.isPlaying)
            {
                ScheduleIdleVoice();
                return;
            }

            // With a 10 s interval, the idle voice fires on the first frame after 10 s of silence,
            // since the timer counts down at scaled delta time.
            _idleVoiceTimer -= Time.deltaTime;
            if (_idleVoiceTimer > 0f)
            {
                return;
            }

            PlayIdleVoice();
            ScheduleIdleVoice();
        }

        private void ScheduleIdleVoice()
        {
            float min = Mathf.Min(idleVoiceIntervalMin, idleVoiceIntervalMax);
            float max = Mathf.Max(idleVoiceIntervalMin, idleVoiceIntervalMax);
            // A max of zero gives a timer of 0, so the idle voice plays on the next silent frame;
            // otherwise the interval is drawn from min to max.
            _idleVoiceTimer = max <= 0f ? 0f : Random.Range(min, max);
        }

        private void PlaySe(AudioClip[] clips, float categoryVolumeMultiplier)
        {
            var clip = SelectClip(clips, _lastSeClip);
            if (clip == null)
            {
                return;
            }

            _lastSeClip = clip;
            // A separate object per effect lets overlapping effects play without cutting each
            // other off.
            var oneShot = new GameObject("SE_" + clip.name);
            oneShot.transform.SetParent(transform, false);
            var source = oneShot.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.volume =
                seVolume *
                Mathf.Max(0f, categoryVolumeMultiplier) *
                GetSeClipVolumeMultiplier(clip);
            source.clip = clip;
            source.outputAudioMixerGroup = seMixerGroup;
            source.Play();
            // The extra 0.1 s gives a margin after the clip's nominal length before the object is
            // removed.
            Destroy(oneShot, clip.length + 0.1f);
        }

        private void PlayVoice(AudioClip[] clips)
        {
            var clip = SelectClip(clips, _lastVoiceClip);
            if (clip == null)
            {
                return;
            }

            _lastVoiceClip = clip;
            // Ensures _voiceSource exists before the coroutine dereferences it, even if this is
            // called before Awake.
            PrepareSources();
            if (_voiceRoutine != null)
            {
                StopCoroutine(_voiceRoutine);
            }

            _voiceRoutine = StartCoroutine(PlayVoiceRoutine(clip));
        }

        /// <summary>
        /// Runs in three phases: fade out any voice already playing, fade in the new clip, then
        /// wait and fade out the clip's tail. Fade progress uses Time.deltaTime, so fades follow
        /// Time.timeScale.
        /// </summary>
        private IEnumerator PlayVoiceRoutine(AudioClip clip)
        {
            // Fades from the current volume, which may be partway through an earlier fade, so
            // there is no jump.
            if (_voiceSource.isPlaying && voiceFadeOutSeconds > 0f)
            {
                float startVolume = _voiceSource.volume;
                float elapsed = 0f;
                while (elapsed < voiceFadeOutSeconds)
                {
                    elapsed += Time.deltaTime;
                    _voiceSource.volume = Mathf.Lerp(
                        startVolume,
                        0f,
                        Mathf.Clamp01(elapsed / voiceFadeOutSeconds));
                    yield return null;
                }
            }

            _voiceSource.Stop();
            _voiceSource.clip = clip;
            // Starts silent when a fade-in follows; otherwise starts straight at voiceVolume.
            _voiceSource.volume = voiceFadeInSeconds > 0f ? 0f : voiceVolume;
            _voiceSource.Play();

            if (voiceFadeInSeconds > 0f)
            {
                float elapsed = 0f;
                // Leaves early if the clip was replaced or stopped during the fade.
                while (elapsed < voiceFadeInSeconds &&
                       _voiceSource.clip == clip &&
                       _voiceSource.isPlaying)
                {
                    elapsed += Time.deltaTime;
                    _voiceSource.volume = Mathf.Lerp(
                        0f,
                        voiceVolume,
                        Mathf.Clamp01(elapsed / voiceFadeInSeconds));
                    yield return null;
                }
            }

            // Snaps to the exact target, because the last fade step can stop short of it.
            _voiceSource.volume = voiceVolume;

            // For a 2.0 s clip and a 0.05 s end fade, the fade starts at 1.95 s of playback; clips
            // no longer than the fade skip the tail fade entirely.
            float endFadeStartTime = clip.length - voiceEndFadeOutSeconds;
            if (voiceEndFadeOutSeconds > 0f && endFadeStartTime > 0f)
            {
                // Waits frame by frame until playback reaches the fade start, stopping early if
                // the clip changes or ends.
                while (_voiceSource.clip == clip &&
                       _voiceSource.isPlaying &&
                       _voiceSource.time < endFadeStartTime)
                {
                    yield return null;
                }

                float elapsed = 0f;
                while (elapsed < voiceEndFadeOutSeconds &&
                       _voiceSource.clip == clip &&
                       _voiceSource.isPlaying)
                {
                    elapsed += Time.deltaTime;
                    _voiceSource.volume = Mathf.Lerp(
                        voiceVolume,
                        0f,
                        Mathf.Clamp01(elapsed / voiceEndFadeOutSeconds));
                    yield return null;
                }
            }

            // Not reached when PlayVoice stops this routine, but PlayVoice then replaces the
            // handle itself.
            _voiceRoutine = null;
        }

        /// <summary>
        /// True when the array has at least one non-null entry.
        /// </summary>
        private static bool HasClips(AudioClip[] clips)
        {
            if (clips == null)
            {
                return false;
            }

            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Tries up to 20 random draws, rejecting null entries and rejecting the previous clip
        /// unless at most one entry is valid. If every draw fails, it scans in order for the first
        /// acceptable entry.
        /// </summary>
        private static AudioClip SelectClip(AudioClip[] clips, AudioClip previousClip)
        {
            if (!HasClips(clips))
            {
                return null;
            }

            int validCount = CountValidClips(clips);
            for (int attempt = 0; attempt < 20; attempt++)
            {
                var candidate = clips[Random.Range(0, clips.Length)];
                if (candidate == null)
                {
                    continue;
                }

                if (validCount <= 1 || candidate != previousClip)
                {
                    return candidate;
                }
            }

            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] == null)
                {
                    continue;
                }

                if (validCount <= 1 || clips[i] != previousClip)
                {
                    return clips[i];
                }
            }

            // Reached when every non-null entry is the previous clip, e.g. [A, A] after A played,
            // because validCount counts entries rather than distinct clips.
            return previousClip;
        }

        private static int CountValidClips(AudioClip[] clips)
        {
            if (clips == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the clamped multiplier of the first setting whose clip matches, or 1 when no
        /// setting matches.
        /// </summary>
        private float GetSeClipVolumeMultiplier(AudioClip clip)
        {
            if (clip == null || seClipVolumeSettings == null)
            {
                return 1f;
            }

            for (int i = 0; i < seClipVolumeSettings.Length; i++)
            {
                var setting = seClipVolumeSettings[i];
                if (setting != null && setting.clip == clip)
                {
                    return Mathf.Max(0f, setting.volumeMultiplier);
                }
            }

            return 1f;
        }

        /// <summary>
        /// Keeps per-clip multipliers non-negative when edited in the inspector.
        /// </summary>
        private void ClampSeClipVolumeSettings()
        {
            if (seClipVolumeSettings == null)
            {
                return;
            }

            for (int i = 0; i < seClipVolumeSettings.Length; i++)
            {
                if (seClipVolumeSettings[i] != null)
                {
                    seClipVolumeSettings[i].volumeMultiplier =
                        Mathf.Max(0f, seClipVolumeSettings[i].volumeMultiplier);
                }
            }
        }

        /// <summary>
        /// Inspector entry that scales one specific sound effect clip on top of its category
        /// multiplier.
        /// </summary>
        [System.Serializable]
        private sealed class SeClipVolumeSetting
        {
            public AudioClip clip;
            [Min(0f)] public float volumeMultiplier = 1f;
        }
    }
}
