/*
 * Plays sprite-sequence effects and audio cues that follow the pull state of a
 * DragPullGameController. Each Update polls the controller's readiness, pull offset and width
 * ratio. It plays the ready pattern when readiness turns on, and while a pull is active it replays
 * a weighted-random pulling pattern, either when a timer runs out or at once when the width ratio
 * drops sharply. Controller events start the finish pattern and an immediate pulling pattern.
 * Effects run on a pool of SpriteSequencePlayer clones of the configured player, so several
 * sequences can overlap.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// 引っ張り状態に応じてSpriteSequencePlayerへ動きを渡すだけのコントローラーです。
    /// </summary>
    public sealed class PullSequenceEffectController : MonoBehaviour
    {
        /// <summary>
        /// When unassigned, ResolveReferences fills this from the same GameObject.
        /// </summary>
        [SerializeField] private DragPullGameController controller;
        /// <summary>
        /// Template player: it is kept at index 0 of the pool, and clones copy its parent, local
        /// transform and renderer settings.
        /// </summary>
        [SerializeField] private SpriteSequencePlayer player;

        /// <summary>
        /// When true, the ready pattern also plays if the controller is already ready at enable or
        /// becomes ready for the first time; when false that first ready state is silent.
        /// </summary>
        [SerializeField] private bool playReadyOnInitialImage = false;

        /// <summary>
        /// In play mode the pool is pre-filled to the smaller of these two sizes (5 and 3 give 3).
        /// Extra players are created on demand up to maxSimultaneousPlayers; after that, busy
        /// players are reused in turn.
        /// </summary>
        [SerializeField, Min(1)] private int initialPlayerPoolSize = 3;
        [SerializeField, Min(1)] private int maxSimultaneousPlayers = 3;

        [SerializeField] private SequencePattern readyPattern = new SequencePattern();
        [SerializeField] private SequencePattern[] pullingPatterns;

        /// <summary>
        /// Weight of patterns that list allowedPullSprites, against 1 for unrestricted ones. With
        /// one restricted and two unrestricted eligible patterns at weight 3, the restricted one is
        /// picked 3 times in 5.
        /// </summary>
        [SerializeField, Min(1)] private float targetedPullingPatternWeight = 3f;

        /// <summary>
        /// The replay delay is drawn between these two values, in either order. It is then
        /// multiplied by a factor that lerps from 1 to wideWidthIntervalMultiplier by the clamped
        /// width ratio. At ratio 0.5 with the defaults the factor is 2, which gives 0.8 to 1.8
        /// seconds.
        /// </summary>
        [SerializeField, Min(0f)] private float pullingReplayIntervalMin = 0.4f;
        [SerializeField, Min(0f)] private float pullingReplayIntervalMax = 0.9f;
        [SerializeField, Min(1f)] private float wideWidthIntervalMultiplier = 3f;

        /// <summary>
        /// A forced replay needs the previous frame's width ratio to be at least
        /// forcedDropFromWidthRatio and the drop to be at least forcedWidthDropRatio. For example,
        /// 0.40 to 0.25 is a drop of 0.15, which fires with the defaults and then blocks further
        /// forced replays for forcedReplayCooldown seconds.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float forcedDropFromWidthRatio = 0.25f;
        [SerializeField, Range(0f, 1f)] private float forcedWidthDropRatio = 0.12f;
        [SerializeField, Min(0f)] private float forcedReplayCooldown = 0.1f;
        /// <summary>
        /// While the controller shows any of these sprites, width drops never force a replay; timed
        /// replays still run.
        /// </summary>
        [SerializeField] private Sprite[] disableForcedDropSprites;

        [SerializeField] private SequencePattern finishPattern = new SequencePattern();

        [System.Serializable]
        public sealed class SequencePattern
        {
            public string name;
            public Sprite[] frames;
            /// <summary>
            /// An empty list allows the pattern for every pull sprite at weight 1. A non-empty list
            /// allows it only while the controller's current pull sprite is listed, and it then
            /// weighs targetedPullingPatternWeight.
            /// </summary>
            public Sprite[] allowedPullSprites;
            [Min(0.01f)] public float framesPerSecond = 24f;

            public bool HasFrames => frames != null && frames.Length > 0;
        }

        /// <summary>
        /// Readiness from the previous Update, used to detect the edge where readiness turns on.
        /// </summary>
        private bool _wasReady;
        /// <summary>
        /// Once true, every later ready edge plays the ready pattern regardless of
        /// playReadyOnInitialImage.
        /// </summary>
        private bool _hasSeenFirstReady;
        /// <summary>
        /// The controller whose events are currently hooked, so a replaced controller is detached
        /// before the new one is attached.
        /// </summary>
        private DragPullGameController _subscribedController;
        private float _previousPullOffsetY;
        private float _previousWidthRatio;
        /// <summary>
        /// Seconds left until the next timed replay; it only counts down on frames where the pull
        /// is active.
        /// </summary>
        private float _nextPullingReplayTime;
        private float _forcedReplayCooldownTimer;
        private readonly List<SpriteSequencePlayer> _players = new List<SpriteSequencePlayer>();
        /// <summary>
        /// Scratch list, cleared and refilled on each random selection.
        /// </summary>
        private readonly List<SequencePattern> _eligiblePullingPatterns = new List<SequencePattern>();
        /// <summary>
        /// Round-robin counter, used only when every pooled player is busy and the pool is at its
        /// maximum.
        /// </summary>
        private int _reusePlayerIndex;

        private void Awake()
        {
            ResolveReferences();
            PreparePlayerPool();

            if (controller != null)
                _previousPullOffsetY = controller.CurrentPullOffsetY;
        }

        private void OnEnable()
        {
            ResolveReferences();
            PreparePlayerPool();

            // Takes a baseline of the controller state, so the first Update sees neither a false
            // ready edge nor a false pull motion. A controller that is already ready here counts
            // as the first ready state.
            if (controller != null)
            {
                SubscribeController();
                _wasReady = controller.CanAutoProgress();
                _previousPullOffsetY = controller.CurrentPullOffsetY;
                _previousWidthRatio = controller.GetCurrentPullWidthRatio();
                _hasSeenFirstReady = _wasReady;

                if (_wasReady && playReadyOnInitialImage)
                {
                    PlayPattern(readyPattern);
                    PlayReadyAudio();
                }
            }
        }

        private void OnDisable()
        {
            UnsubscribeController();
        }

        private void Update()
        {
            // References and subscription are checked every frame, so a controller assigned or
            // replaced at runtime is picked up.
            ResolveReferences();
            SubscribeController();

            if (controller == null)
                return;

            bool isReady = controller.CanAutoProgress();
            float currentPullOffsetY = controller.CurrentPullOffsetY;
            // The ratio counts as 0 while not ready, so a stale value can't trigger a forced
            // replay later.
            float currentWidthRatio = isReady ? controller.GetCurrentPullWidthRatio() : 0f;
            // A drop in pull offset Y beyond a small tolerance since the last frame counts as
            // pulling, even when IsPlayerPulling is false.
            bool hardPullMotionDetected = isReady && currentPullOffsetY < _previousPullOffsetY - 0.0001f;

            bool pullingPatternShouldStayActive = isReady && (controller.IsPlayerPulling || hardPullMotionDetected);

            _forcedReplayCooldownTimer = Mathf.Max(0f, _forcedReplayCooldownTimer - Time.deltaTime);

            if (isReady && !_wasReady)
            {
                // The first ready state after enable is silent unless playReadyOnInitialImage is
                // set.
                if (_hasSeenFirstReady || playReadyOnInitialImage)
                {
                    PlayPattern(readyPattern);
                    PlayReadyAudio();
                }

                _hasSeenFirstReady = true;
                // Starts a fresh random delay, so the first timed replay waits a full interval
                // after the ready pattern.
                ScheduleNextPullingReplay();
                // On the ready edge the previous ratio equals the current one, so this frame can't
                // count as a width drop.
                _previousWidthRatio = currentWidthRatio;
                _forcedReplayCooldownTimer = 0f;
            }

            if (pullingPatternShouldStayActive)
            {
                UpdatePullingReplay(currentWidthRatio);
            }

            // Snapshots are stored last, so the next frame compares against this frame's values.
            _wasReady = isReady;
            _previousPullOffsetY = currentPullOffsetY;
            _previousWidthRatio = currentWidthRatio;
        }

        /// <summary>
        /// Handler for PullCompleted; the finish pattern takes a pool player like any other
        /// pattern.
        /// </summary>
        private void HandlePullCompleted()
        {
            PlayPattern(finishPattern);

            // SE・ボイスの再生要求だけを行います。
            GameAudioController.Instance?.PlayPullFinishSe();
            GameAudioController.Instance?.PlayPullFinishVoice();
        }

        /// <summary>
        /// Handler for ClickProgressStarted. It plays a pulling pattern at once and restarts the
        /// replay timer so that a timed replay doesn't follow right after. Audio plays only when a
        /// pattern was selected.
        /// </summary>
        private void HandleClickProgressStarted()
        {
            SequencePattern pattern = SelectRandomPullingPattern();

            if (pattern != null)
            {
                PlayPattern(pattern);
                PlayPullingAudio();
                ScheduleNextPullingReplay();
            }
        }


        /// <summary>
        /// A forced replay restarts the timer and returns. If no pattern is eligible, it falls
        /// through to the timer path instead. When the timer expires, it is rescheduled even if
        /// nothing was played, so an empty pattern list doesn't retry every frame.
        /// </summary>
        private void UpdatePullingReplay(float widthRatio)
        {
            if (ShouldForcePullingReplay(widthRatio))
            {
                SequencePattern forcedPattern = SelectRandomPullingPattern();

                if (forcedPattern != null)
                {
                    PlayPattern(forcedPattern);
                    PlayPullingAudio();
                    ScheduleNextPullingReplay();
                    _forcedReplayCooldownTimer = forcedReplayCooldown;
                    return;
                }
            }

            _nextPullingReplayTime -= Time.deltaTime;

            if (_nextPullingReplayTime > 0f)
                return;

            SequencePattern pattern = SelectRandomPullingPattern();

            if (pattern != null)
            {
                PlayPattern(pattern);
                PlayPullingAudio();
            }

            ScheduleNextPullingReplay();
        }

        /// <summary>
        /// The checks run in order: sprite exclusion, then cooldown, then the previous ratio
        /// threshold, then the drop size.
        /// </summary>
        private bool ShouldForcePullingReplay(float widthRatio)
        {
            if (IsForcedDropDisabledForCurrentSprite())
                return false;

            if (_forcedReplayCooldownTimer > 0f)
                return false;

            if (_previousWidthRatio < forcedDropFromWidthRatio)
                return false;

            return _previousWidthRatio - widthRatio >= forcedWidthDropRatio;
        }


        private bool IsForcedDropDisabledForCurrentSprite()
        {
            if (controller == null || disableForcedDropSprites == null || disableForcedDropSprites.Length == 0)
                return false;

            Sprite currentSprite = controller.CurrentPullSprite;

            if (currentSprite == null)
                return false;

            for (int i = 0; i < disableForcedDropSprites.Length; i++)
            {
                if (disableForcedDropSprites[i] == currentSprite)
                    return true;
            }

            return false;
        }

        private void PlayReadyAudio()
        {
            GameAudioController.Instance?.PlayPullStartSequenceSe();
            GameAudioController.Instance?.PlayPullStartVoice();
        }

        private void PlayPullingAudio()
        {
            // The voice call receives the width ratio at the moment of playback.
            float widthRatio = controller != null ? controller.GetCurrentPullWidthRatio() : 0f;

            GameAudioController.Instance?.PlayPullingSequenceSe();
            GameAudioController.Instance?.PlayPullingVoice(widthRatio);
        }

        private void PlayPattern(SequencePattern pattern)
        {
            // A null or frameless pattern, or the lack of any obtainable player, makes this a
            // no-op.
            if (pattern == null || !pattern.HasFrames)
                return;

            SpriteSequencePlayer availablePlayer = GetAvailablePlayer();

            if (availablePlayer == null)
                return;

            availablePlayer.PlayFromStart(pattern.frames, pattern.framesPerSecond);
        }

        /// <summary>
        /// Out-of-range indices are ignored. Playback here has no audio and leaves the replay timer
        /// alone.
        /// </summary>
        public void PlayPullingPatternByIndex(int patternIndex)
        {
            if (pullingPatterns == null || patternIndex < 0 || patternIndex >= pullingPatterns.Length)
                return;

            PlayPattern(pullingPatterns[patternIndex]);
        }

        public void PlaySequencePattern(SequencePattern pattern)
        {
            PlayPattern(pattern);
        }

        /// <summary>
        /// In play mode the pattern runs at a fixed 24 fps on a one-shot clone outside the pool.
        /// The clone is destroyed after the sequence length plus 0.25 seconds, so 12 frames give
        /// 0.75 seconds. Outside play mode it falls back to PlayPattern at the pattern's own rate.
        /// </summary>
        public void PlaySequencePatternToEnd24Fps(SequencePattern pattern)
        {
            if (pattern == null || !pattern.HasFrames)
                return;

            if (!Application.isPlaying)
            {
                PlayPattern(pattern);
                return;
            }

            SpriteSequencePlayer instance = CreatePlayerInstance(false);

            if (instance == null)
                return;

            instance.PlayFromStart(pattern.frames, 24f);
            Destroy(instance.gameObject, pattern.frames.Length / 24f + 0.25f);
        }

        /// <summary>
        /// Rebuilds the eligible list, then picks from it by weight; returns null when nothing is
        /// eligible.
        /// </summary>
        private SequencePattern SelectRandomPullingPattern()
        {
            if (pullingPatterns == null || pullingPatterns.Length == 0)
                return null;

            _eligiblePullingPatterns.Clear();

            for (int i = 0; i < pullingPatterns.Length; i++)
            {
                SequencePattern candidate = pullingPatterns[i];

                if (candidate != null && candidate.HasFrames && IsPatternAllowedForCurrentSprite(candidate))
                    _eligiblePullingPatterns.Add(candidate);
            }

            return SelectWeightedPullingPattern();
        }

        private bool IsPatternAllowedForCurrentSprite(SequencePattern pattern)
        {
            if (pattern.allowedPullSprites == null || pattern.allowedPullSprites.Length == 0)
                return true;

            Sprite currentSprite = controller != null ? controller.CurrentPullSprite : null;

            // A restricted pattern is never eligible while the controller has no current sprite.
            if (currentSprite == null)
                return false;

            for (int i = 0; i < pattern.allowedPullSprites.Length; i++)
            {
                if (pattern.allowedPullSprites[i] == currentSprite)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Roulette pick: each weight is subtracted from a roll in [0, total] until the roll
        /// reaches zero or below. With weights 1, 3, 1 (total 5) and a roll of 2.5, the roll
        /// becomes 1.5 and then -1.5, so the second pattern wins. The last return covers float
        /// leftovers.
        /// </summary>
        private SequencePattern SelectWeightedPullingPattern()
        {
            if (_eligiblePullingPatterns.Count == 0)
                return null;

            float totalWeight = 0f;

            for (int i = 0; i < _eligiblePullingPatterns.Count; i++)
                totalWeight += GetPullingPatternWeight(_eligiblePullingPatterns[i]);

            float roll = Random.Range(0f, totalWeight);

            for (int i = 0; i < _eligiblePullingPatterns.Count; i++)
            {
                roll -= GetPullingPatternWeight(_eligiblePullingPatterns[i]);

                if (roll <= 0f)
                    return _eligiblePullingPatterns[i];
            }

            return _eligiblePullingPatterns[_eligiblePullingPatterns.Count - 1];
        }

        private float GetPullingPatternWeight(SequencePattern pattern)
        {
            if (pattern.allowedPullSprites == null || pattern.allowedPullSprites.Length == 0)
                return 1f;

            return targetedPullingPatternWeight;
        }

        private void ScheduleNextPullingReplay(float initialDelay = -1f)
        {
            // A non-negative delay is used as is; the default -1 draws a random width-scaled
            // delay.
            if (initialDelay >= 0f)
            {
                _nextPullingReplayTime = initialDelay;
                return;
            }

            float minimum = Mathf.Min(pullingReplayIntervalMin, pullingReplayIntervalMax);
            float maximum = Mathf.Max(pullingReplayIntervalMin, pullingReplayIntervalMax);
            float currentWidthRatio = controller != null ? Mathf.Clamp01(controller.GetCurrentPullWidthRatio()) : 0f;
            float widthIntervalMultiplier = Mathf.Lerp(1f, wideWidthIntervalMultiplier, currentWidthRatio);
            _nextPullingReplayTime = Random.Range(minimum, maximum) * widthIntervalMultiplier;
        }

        /// <summary>
        /// Fills only the missing references: the controller from this GameObject, and the player
        /// from the children, including inactive ones.
        /// </summary>
        private void ResolveReferences()
        {
            if (controller == null)
                controller = GetComponent<DragPullGameController>();

            if (player == null)
                player = GetComponentInChildren<SpriteSequencePlayer>(true);
        }

        /// <summary>
        /// Puts the template player first once. Clones are only created in play mode, so edit mode
        /// never spawns GameObjects.
        /// </summary>
        private void PreparePlayerPool()
        {
            if (player == null)
                return;

            if (!_players.Contains(player))
                _players.Insert(0, player);

            if (!Application.isPlaying)
                return;

            int desiredPlayerCount = Mathf.Min(initialPlayerPoolSize, maxSimultaneousPlayers);

            while (_players.Count < desiredPlayerCount)
                CreatePlayerInstance(true);
        }

        /// <summary>
        /// Order of preference: the first idle player in pool order, then the template in edit
        /// mode, then a new clone while under the maximum, and finally pooled players in turn even
        /// though they are busy.
        /// </summary>
        private SpriteSequencePlayer GetAvailablePlayer()
        {
            ResolveReferences();
            PreparePlayerPool();

            for (int i = 0; i < _players.Count; i++)
            {
                SpriteSequencePlayer candidate = _players[i];

                if (candidate != null && !candidate.IsPlaying)
                    return candidate;
            }

            if (!Application.isPlaying)
                return player;

            if (_players.Count < maxSimultaneousPlayers)
                return CreatePlayerInstance(true);

            // The modulo keeps the index in range; with 3 players the reuse order is 0, 1, 2, 0.
            SpriteSequencePlayer reused = _players[_reusePlayerIndex % _players.Count];
            _reusePlayerIndex++;
            return reused;
        }

        /// <summary>
        /// Creates a sibling of the template with the same local transform and copies its
        /// renderer's sorting, material, color and draw settings. Only pooled instances are added
        /// to _players. Pooled names use the current pool count; one-shot names use the frame
        /// number.
        /// </summary>
        private SpriteSequencePlayer CreatePlayerInstance(bool addToPool)
        {
            if (player == null)
                return null;

            // Falls back to a SpriteRenderer on the template's own GameObject.
            SpriteRenderer source = player.TargetRenderer != null ? player.TargetRenderer : player.GetComponent<SpriteRenderer>();
            string postfix = addToPool ? $"Instance{_players.Count:00}" : $"OneShot{Time.frameCount}";

            GameObject instanceObject = new GameObject($"{player.name}_{postfix}");
            instanceObject.transform.SetParent(player.transform.parent, false);
            instanceObject.transform.localPosition = player.transform.localPosition;
            instanceObject.transform.localRotation = player.transform.localRotation;
            instanceObject.transform.localScale = player.transform.localScale;

            SpriteRenderer instanceRenderer = instanceObject.AddComponent<SpriteRenderer>();

            if (source != null)
            {
                instanceRenderer.sharedMaterials = source.sharedMaterials;
                instanceRenderer.sortingLayerID = source.sortingLayerID;
                instanceRenderer.sortingOrder = source.sortingOrder;
                instanceRenderer.color = source.color;
                instanceRenderer.flipX = source.flipX;
                instanceRenderer.flipY = source.flipY;
                instanceRenderer.drawMode = source.drawMode;
                instanceRenderer.size = source.size;
                instanceRenderer.maskInteraction = source.maskInteraction;
                instanceRenderer.spriteSortPoint = source.spriteSortPoint;
            }

            SpriteSequencePlayer instancePlayer = instanceObject.AddComponent<SpriteSequencePlayer>();
            instancePlayer.Configure(instanceRenderer, true, false);
            instancePlayer.Stop();

            if (addToPool)
                _players.Add(instancePlayer);

            return instancePlayer;
        }

        /// <summary>
        /// Does nothing when already attached to the current controller. Otherwise it detaches from
        /// the old one first, so handlers are never added twice.
        /// </summary>
        private void SubscribeController()
        {
            if (controller == _subscribedController)
                return;

            UnsubscribeController();
            _subscribedController = controller;

            if (_subscribedController != null)
            {
                _subscribedController.PullCompleted += HandlePullCompleted;
                _subscribedController.ClickProgressStarted += HandleClickProgressStarted;
            }
        }

        private void UnsubscribeController()
        {
            if (_subscribedController == null)
                return;

            _subscribedController.PullCompleted -= HandlePullCompleted;
            _subscribedController.ClickProgressStarted -= HandleClickProgressStarted;
            _subscribedController = null;
        }
    }
}
