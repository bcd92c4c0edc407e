/*
 * Each frame it measures how wide the opaque part of the displayed sprite is along a fixed
 * horizontal world line and drives one Live2D parameter with that width. Per-row width ratios are
 * computed once per sprite from its texture pixels and kept in a cache. Each update re-resolves
 * the renderer, transform, model, parameter and runtime driver, samples the cached row under the
 * line, and maps the ratio onto the parameter's range. The value is passed to the runtime driver
 * and also written as an override. A small previous-sample state plays line-pass audio when the
 * sprite rises and its opaque area first reaches the line.
 */
using Live2D.Cubism.Core;
using Live2D.Cubism.Framework;
using System.Collections.Generic;
using UnityEngine;

namespace ZENTAREN
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after scripts with lower orders have
    /// moved the sprite in the same frame.
    /// </summary>
    [DefaultExecutionOrder(20000)]
    public sealed class AModeAlphaWidthParameterController : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer targetSpriteRenderer;
        [SerializeField] private Transform targetTransform;
        [SerializeField] private CubismModel live2DModel;
        /// <summary>
        /// ResolveParameter compares this against _resolvedParameterId, so changing it at runtime
        /// drops the cached parameter and looks it up again.
        /// </summary>
        [SerializeField] private string alphaWidthParameterId = "Param7";
        /// <summary>
        /// The upper end of the mapped range is the smaller of this and the model parameter's own
        /// maximum.
        /// </summary>
        [SerializeField] private float parameterMaximumValue = 30f;
        [SerializeField] private bool invertValue;
        [SerializeField] private float alphaWidthWorldLineY = -2.98f;
        /// <summary>
        /// Number of texture rows read around the row under the line; the widest of them is used.
        /// </summary>
        [SerializeField, Min(1)] private int sampleLineThickness = 1;
        /// <summary>
        /// Converted to a 0–255 alpha byte, and a pixel counts as opaque only when its alpha is
        /// strictly greater.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float alphaThreshold = 0.01f;

        /// <summary>
        /// One ratio per texture row, where row 0 matches the bottom of the sprite bounds. Entries
        /// are never removed, so alphaThreshold changes do not affect sprites that are already
        /// cached.
        /// </summary>
        private readonly Dictionary<Sprite, float[]> _alphaWidthRatiosBySprite = new Dictionary<Sprite, float[]>();
        private CubismParameter _alphaWidthParameter;
        private Live2DParameterRuntimeDriver _parameterDriver;
        private string _resolvedParameterId;
        /// <summary>
        /// _previousRatio, _previousY and _hasPreviousSample hold the last frame's sample so
        /// PlayLinePassAudioIfNeeded can detect the crossing.
        /// </summary>
        private float _previousRatio;
        private float _previousY;
        private bool _hasPreviousSample;

        private void Awake()
        {
            ResolveReferences();
            ResolveParameter();
        }

        private void OnEnable()
        {
            ResolveReferences();
            ResolveParameter();
            // Updating at once on enable lets the parameter match the sprite before the first
            // LateUpdate.
            UpdateAlphaWidthParameter();
        }

        private void LateUpdate()
        {
            UpdateAlphaWidthParameter();
        }

        private void ResolveReferences()
        {
            if (targetSpriteRenderer == null)
            {
                targetSpriteRenderer = GetComponent<SpriteRenderer>();
            }

            if (targetTransform == null)
            {
                targetTransform = targetSpriteRenderer != null ? targetSpriteRenderer.transform : transform;
            }

            if (live2DModel == null)
            {
                // With several CubismModel objects in the scene, the one found depends on Unity's
                // search order.
                live2DModel = FindFirstObjectByType<CubismModel>();
            }
        }

        private void ResolveParameter()
        {
            // References are resolved here as well, so ResolveParameter works when called on its
            // own.
            ResolveReferences();

            if (_resolvedParameterId != alphaWidthParameterId)
            {
                _resolvedParameterId = alphaWidthParameterId;
                _alphaWidthParameter = null;
            }

            if (live2DModel == null || live2DModel.Parameters == null)
            {
                return;
            }

            // A failed lookup leaves the field null, so the search is retried on every later
            // frame.
            if (_alphaWidthParameter == null && !string.IsNullOrWhiteSpace(alphaWidthParameterId))
            {
                _alphaWidthParameter = live2DModel.Parameters.FindById(alphaWidthParameterId);
            }

            ResolveParameterDriver();
        }

        private void ResolveParameterDriver()
        {
            if (live2DModel == null)
            {
                return;
            }

            // The driver is fetched again when the model changes, so it always sits on the current
            // model's GameObject.
            if (_parameterDriver == null || _parameterDriver.gameObject != live2DModel.gameObject)
            {
                _parameterDriver = live2DModel.GetComponent<Live2DParameterRuntimeDriver>();
                if (_parameterDriver == null)
                {
                    _parameterDriver = live2DModel.gameObject.AddComponent<Live2DParameterRuntimeDriver>();
                    // After the component is added, the model's CubismUpdateController, if there
                    // is one, is refreshed so it rescans the model's components.
                    live2DModel.GetComponent<Live2D.Cubism.Framework.CubismUpdateController>()?.Refresh();
                }
            }

            _parameterDriver.Bind(live2DModel);
        }

        private void UpdateAlphaWidthParameter()
        {
            // Resolving every frame picks up a model or parameter id that was assigned or changed
            // after enabling.
            ResolveParameter();

            Sprite renderedSprite = targetSpriteRenderer != null ? targetSpriteRenderer.sprite : null;
            if (_alphaWidthParameter == null || renderedSprite == null || targetTransform == null)
            {
                return;
            }

            float ratio = GetAlphaWidthRatioAtWorldLine(renderedSprite);
            // Audio detection uses the raw ratio, before inversion.
            PlayLinePassAudioIfNeeded(ratio);
            if (invertValue)
            {
                ratio = 1f - ratio;
            }

            // Example: with a cap of 30 and a model range of 0..10, the maximum is 10 and a ratio
            // of 0.4 gives 4. Taking the minimum for the lower end keeps it at or below the
            // maximum even when the cap falls under the model minimum.
            float maximumValue = Mathf.Min(parameterMaximumValue, _alphaWidthParameter.MaximumValue);
            float targetValue = Mathf.Lerp(
                Mathf.Min(_alphaWidthParameter.MinimumValue, maximumValue),
                maximumValue,
                ratio);
            // The driver receives the value with a true flag, and the parameter is also overridden
            // directly in this frame.
            _parameterDriver?.SetAlphaWidth(alphaWidthParameterId, targetValue, true);
            _alphaWidthParameter.OverrideValue(targetValue);
        }

        private void PlayLinePassAudioIfNeeded(float ratio)
        {
            float currentY = targetTransform != null ? targetTransform.position.y : 0f;
            // The first sample only records a baseline, so no sound plays on the frame the
            // component is enabled.
            if (!_hasPreviousSample)
            {
                _previousRatio = ratio;
                _previousY = currentY;
                _hasPreviousSample = true;
                return;
            }

            // Sound plays only when the sprite moved up by more than 0.0001 world units and the
            // line ratio went from zero last frame to positive now.
            if (currentY > _previousY + 0.0001f
                && _previousRatio <= 0f
                && ratio > 0f)
            {
                GameAudioController.Instance?.PlayASpriteLinePassSe();
                GameAudioController.Instance?.PlayASpriteLinePassVoice();
            }

            _previousRatio = ratio;
            _previousY = currentY;
        }

        private float GetAlphaWidthRatioAtWorldLine(Sprite sprite)
        {
            Rect textureRect = sprite.textureRect;
            int height = Mathf.RoundToInt(textureRect.height);
            if (height <= 0)
            {
                return 0f;
            }

            // Only y is used. The world line point is moved into the sprite's local space so that
            // transform scale and position are taken into account.
            Vector3 localPoint = targetTransform.InverseTransformPoint(
                new Vector3(0f, alphaWidthWorldLineY, targetTransform.position.z));
            // Example: bounds y from -1 to 1 and local y 0.5 give 0.75. Values outside 0..1 mean
            // the line misses the sprite, and the ratio is 0.
            float normalizedY = (localPoint.y - sprite.bounds.min.y) / (sprite.bounds.max.y - sprite.bounds.min.y);
            if (normalizedY < 0f || normalizedY > 1f)
            {
                return 0f;
            }

            float[] ratios = GetAlphaWidthRatios(sprite);
            // Example: height 100 and normalizedY 0.75 give round(74.25) = 74.
            int centerRowIndex = Mathf.Clamp(Mathf.RoundToInt((height - 1) * normalizedY), 0, height - 1);
            // Example: thickness 3 gives half 1 and rows 73..75. Near the bottom, startRow clamps
            // to 0 and the window shifts up. Near the top, endRow clamps and the window shrinks.
            int halfThickness = Mathf.Max(0, sampleLineThickness - 1) / 2;
            int startRow = Mathf.Max(0, centerRowIndex - halfThickness);
            int endRow = Mathf.Min(height - 1, startRow + sampleLineThickness - 1);

            float ratio = 0f;
            for (int rowIndex = startRow; rowIndex <= endRow; rowIndex++)
            {
                ratio = Mathf.Max(ratio, ratios[rowIndex]);
            }

            return ratio;
        }

        private float[] GetAlphaWidthRatios(Sprite sprite)
        {
            if (_alphaWidthRatiosBySprite.TryGetValue(sprite, out float[] cachedRatios))
            {
                return cachedRatios;
            }

            float[] ratios = CalculateAlphaWidthRatios(sprite);
            // The sprite is the cache key, so each distinct Sprite object is scanned once.
            _alphaWidthRatiosBySprite.Add(sprite, ratios);
            return ratios;
        }

        private float[] CalculateAlphaWidthRatios(Sprite sprite)
        {
            Rect textureRect = sprite.textureRect;
            int width = Mathf.RoundToInt(textureRect.width);
            int height = Mathf.RoundToInt(textureRect.height);
            float[] ratios = new float[Mathf.Max(0, height)];
            if (width <= 0 || height <= 0)
            {
                return ratios;
            }

            // The pixels are expected row by row, width entries per row, matching the rowStart
            // arithmetic below.
            Color32[] pixels = ReadSpritePixels(sprite, width, height);
            if (pixels == null || pixels.Length == 0)
            {
                return ratios;
            }

            // Example: the default 0.01 gives round(2.55) = 3, so alpha must be 4 or more.
            int threshold = Mathf.RoundToInt(alphaThreshold * 255f);
            for (int rowIndex = 0; rowIndex < height; rowIndex++)
            {
                int rowStart = rowIndex * width;
                // These start values make lastOpaque < firstOpaque when a row has no opaque pixel,
                // which gives a ratio of 0.
                int firstOpaque = width;
                int lastOpaque = -1;
                for (int x = 0; x < width; x++)
                {
                    if (pixels[rowStart + x].a > threshold)
                    {
                        firstOpaque = Mathf.Min(firstOpaque, x);
                        lastOpaque = Mathf.Max(lastOpaque, x);
                    }
                }

                // The span runs from the first to the last opaque pixel inclusive, so transparent
                // gaps inside count as width. Example: width 200, opaque from 50 to 149, gives 100
                // / 200 = 0.5.
                ratios[rowIndex] = lastOpaque >= firstOpaque
                    ? Mathf.Clamp01((lastOpaque - firstOpaque + 1f) / width)
                    : 0f;
            }

            return ratios;
        }

        private static Color32[] ReadSpritePixels(Sprite sprite, int width, int height)
        {
            Texture2D texture = sprite.texture;
            Rect textureRect = sprite.textureRect;
            int x = Mathf.RoundToInt(textureRect.x);
            int y = Mathf.RoundToInt(textureRect.y);

            try
            {
                // Reading the CPU copy fails with an exception when the texture is not readable,
                // and any exception falls through to the GPU readback.
                return texture.GetPixels32(0).ExtractRect(texture.width, x, y, width, height);
            }
            catch (System.Exception)
            {
                return ReadSpritePixelsFromRenderTexture(texture, x, y, width, height);
            }
        }

        private static Color32[] ReadSpritePixelsFromRenderTexture(Texture2D texture, int x, int y, int width, int height)
        {
            RenderTexture previous = RenderTexture.active;
            // The temporary render texture covers the whole atlas so the sprite's rect coordinates
            // stay valid after the Blit.
            RenderTexture temporary = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            Texture2D readableTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);

            try
            {
                Graphics.Blit(texture, temporary);
                RenderTexture.active = temporary;
                // ReadPixels copies the sprite's rect from the active render texture into the
                // small texture at its origin.
                readableTexture.ReadPixels(new Rect(x, y, width, height), 0, 0);
                readableTexture.Apply(false, false);
                return readableTexture.GetPixels32();
            }
            finally
            {
                // The previous active render texture is restored and the temporaries are freed
                // even when reading throws. The returned array is a separate copy, so destroying
                // the texture leaves it usable.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                Object.Destroy(readableTexture);
            }
        }
    }
}
