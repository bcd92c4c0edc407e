/*
 * Leaves fading copies of a sprite behind it while emission runs. EmitFor sets how long to emit
 * and spawns a copy at once; LateUpdate then spawns a copy every spawnInterval and fades each
 * visible copy's alpha to zero over fadeSeconds, hiding it at the end. Copies are pooled: a hidden
 * one is reused, a new one is made until maxTrailSprites exist, and after that the entry with the
 * largest Age is taken. Each copy takes the source's sprite, material, flips, sorting and pose at
 * the moment it spawns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZENTAREN
{
    public sealed class SpriteMotionTrailEmitter : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer sourceRenderer;
        [SerializeField] private bool effectEnabled = true;
        [SerializeField, Min(1)] private int maxTrailSprites = 4;
        [SerializeField, Min(0.01f)] private float spawnInterval = 0.035f;
        [SerializeField, Min(0.01f)] private float fadeSeconds = 0.18f;
        [SerializeField, Range(0f, 1f)] private float startAlpha = 0.35f;
        [SerializeField] private Color colorTint = Color.white;
        /// <summary>
        /// Added to the source's sorting order; the default -1 draws copies just behind the source.
        /// </summary>
        [SerializeField] private int sortingOrderOffset = -1;

        /// <summary>
        /// Holds structs, so any change to an entry must be written back into the list to persist.
        /// </summary>
        private readonly List<TrailSprite> _trailSprites = new List<TrailSprite>();
        /// <summary>
        /// Seconds of emission left; EmitFor only ever raises it, and UpdateEmission counts it down
        /// to 0.
        /// </summary>
        private float _emitRemainingSeconds;
        private float _spawnTimer;

        private struct TrailSprite
        {
            public SpriteRenderer Renderer;
            public Color StartColor;
            public float Age;
        }

        public bool EffectEnabled
        {
            get => effectEnabled;
            // Turning the effect off also stops emission and hides every copy at once.
            set
            {
                effectEnabled = value;
                if (!effectEnabled)
                    StopAndClear();
            }
        }

        private void Awake()
        {
            ResolveSourceRenderer();
        }

        /// <summary>
        /// Copies are not hidden by disabling this component alone, so they are hidden here.
        /// </summary>
        private void OnDisable()
        {
            StopAndClear();
        }

        private void OnDestroy()
        {
            // Copies are created under the source's parent or at the scene root, so they are
            // destroyed here one by one.
            for (int i = 0; i < _trailSprites.Count; i++)
            {
                if (_trailSprites[i].Renderer != null)
                    Destroy(_trailSprites[i].Renderer.gameObject);
            }
        }

        private void LateUpdate()
        {
            UpdateEmission();
            UpdateTrailSprites();
        }

        public void EmitFor(float seconds)
        {
            if (!effectEnabled || seconds <= 0f)
                return;

            ResolveSourceRenderer();
            if (sourceRenderer == null)
                return;

            // Keeps the longer of the two times: calling EmitFor(0.1) while 0.3 s remain leaves
            // 0.3.
            _emitRemainingSeconds = Mathf.Max(_emitRemainingSeconds, seconds);
            // The timer is reset and a copy spawned at once, so every call leaves a copy
            // immediately and the next LateUpdate spawns another.
            _spawnTimer = 0f;
            SpawnTrailSprite();
        }

        public void StopAndClear()
        {
            _emitRemainingSeconds = 0f;
            _spawnTimer = 0f;
            for (int i = 0; i < _trailSprites.Count; i++)
            {
                if (_trailSprites[i].Renderer != null)
                    _trailSprites[i].Renderer.gameObject.SetActive(false);
            }
        }

        private void UpdateEmission()
        {
            if (!effectEnabled || _emitRemainingSeconds <= 0f)
                return;

            _emitRemainingSeconds = Mathf.Max(0f, _emitRemainingSeconds - Time.deltaTime);
            // At spawnInterval 0.035 and frames of about 0.0167 s, the timer falls to 0 or below
            // every third frame. It is reset to the full interval, so any overshoot is dropped and
            // copies appear about every 0.05 s.
            _spawnTimer -= Time.deltaTime;
            if (_spawnTimer > 0f)
                return;

            _spawnTimer = spawnInterval;
            SpawnTrailSprite();
        }

        private void UpdateTrailSprites()
        {
            for (int i = 0; i < _trailSprites.Count; i++)
            {
                TrailSprite trail = _trailSprites[i];
                if (trail.Renderer == null || !trail.Renderer.gameObject.activeSelf)
                    continue;

                trail.Age += Time.deltaTime;
                // t goes from 0 to 1 over fadeSeconds: with a start alpha of 0.35 and fadeSeconds
                // 0.18, a copy aged 0.09 s has alpha 0.175.
                float t = fadeSeconds <= 0f ? 1f : Mathf.Clamp01(trail.Age / fadeSeconds);
                Color color = trail.StartColor;
                color.a *= 1f - t;
                trail.Renderer.color = color;

                if (t >= 1f)
                    trail.Renderer.gameObject.SetActive(false);

                // Stores the updated Age back, since trail is a copy of the list entry.
                _trailSprites[i] = trail;
            }
        }

        private void SpawnTrailSprite()
        {
            // No copy while the source has no sprite or its renderer is disabled.
            if (sourceRenderer == null || sourceRenderer.sprite == null || !sourceRenderer.enabled)
                return;

            TrailSprite trail = GetAvailableTrailSprite();
            if (trail.Renderer == null)
                return;

            Transform trailTransform = trail.Renderer.transform;
            trailTransform.SetPositionAndRotation(sourceRenderer.transform.position, sourceRenderer.transform.rotation);
            // Local scale is copied when both share a parent; otherwise the source's world scale
            // is set as local scale, which matches when the copy's parent has unit scale.
            trailTransform.localScale = trailTransform.parent == sourceRenderer.transform.parent
                ? sourceRenderer.transform.localScale
                : sourceRenderer.transform.lossyScale;

            trail.Renderer.sprite = sourceRenderer.sprite;
            trail.Renderer.sharedMaterial = sourceRenderer.sharedMaterial;
            trail.Renderer.flipX = sourceRenderer.flipX;
            trail.Renderer.flipY = sourceRenderer.flipY;
            trail.Renderer.sortingLayerID = sourceRenderer.sortingLayerID;
            trail.Renderer.sortingOrder = sourceRenderer.sortingOrder + sortingOrderOffset;

            // The tint multiplies every channel, then alpha is replaced by source alpha times
            // startAlpha, so source alpha 1 gives 0.35 whatever the tint's alpha.
            Color color = sourceRenderer.color * colorTint;
            color.a = Mathf.Clamp01(sourceRenderer.color.a * startAlpha);
            trail.Renderer.color = color;
            trail.StartColor = color;
            trail.Age = 0f;
            trail.Renderer.gameObject.SetActive(true);

            // GetAvailableTrailSprite returns a copy of the struct, so the entry is found by its
            // renderer and overwritten.
            int trailIndex = _trailSprites.FindIndex(item => item.Renderer == trail.Renderer);
            if (trailIndex >= 0)
                _trailSprites[trailIndex] = trail;
        }

        private TrailSprite GetAvailableTrailSprite()
        {
            for (int i = 0; i < _trailSprites.Count; i++)
            {
                if (_trailSprites[i].Renderer != null && !_trailSprites[i].Renderer.gameObject.activeSelf)
                    return _trailSprites[i];
            }

            if (_trailSprites.Count < maxTrailSprites)
            {
                GameObject trailObject = new GameObject(string.Format("{0}_Trail_{1}", name, _trailSprites.Count + 1));
                if (sourceRenderer != null && sourceRenderer.transform.parent != null)
                    trailObject.transform.SetParent(sourceRenderer.transform.parent, false);

                SpriteRenderer renderer = trailObject.AddComponent<SpriteRenderer>();
                // Created inactive so it is not drawn until SpawnTrailSprite fills it.
                trailObject.SetActive(false);

                TrailSprite created = new TrailSprite();
                created.Renderer = renderer;
                _trailSprites.Add(created);
                return created;
            }

            // Reached only when the pool is full and no entry is both present and hidden; the
            // entry with the largest Age is reused.
            int oldestIndex = 0;
            float oldestAge = float.MinValue;
            for (int i = 0; i < _trailSprites.Count; i++)
            {
                if (_trailSprites[i].Age > oldestAge)
                {
                    oldestAge = _trailSprites[i].Age;
                    oldestIndex = i;
                }
            }

            return _trailSprites[oldestIndex];
        }

        private void ResolveSourceRenderer()
        {
            if (sourceRenderer == null)
                sourceRenderer = GetComponent<SpriteRenderer>();
        }
    }
}
