// Stand-in for Unity's images and 2D rendering objects: textures holding RGBA pixels, render textures,
// sprites with pixel rects and bounds, renderers, the camera and canvases. Nothing is drawn: the host
// reads what is shown.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        internal Color32[] Pixels { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32()
        {
            return GetPixels32(0);
        }

        /// <summary>
        /// The miplevel argument is ignored and the full pixel array is always returned; Unity
        /// returns the pixels of the requested mip level.
        /// </summary>
        public Color32[] GetPixels32(int miplevel)
        {
            return (Color32[])Pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;

            if (active == null)
            {
                return;
            }

            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int fromX = (int)source.x + x;
                    int fromY = (int)source.y + y;
                    int toX = destX + x;
                    int toY = destY + y;

                    if (fromX < active.width && fromY < active.height && toX < width && toY < height)
                    {
                        Pixels[toY * width + toX] = active.Pixels[fromY * active.width + fromX];
                    }
                }
            }
        }

        /// <summary>
        /// The body is empty, so neither argument has any effect here; Unity uploads the pixels to
        /// the GPU and can make the texture unreadable.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture { width = width, height = height, Pixels = new Color32[width * height] };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies pixels only when both sizes match and otherwise does nothing; Unity scales the
        /// source to fit the destination.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source != null && dest != null && source.width == dest.width && source.height == dest.height)
            {
                Array.Copy(source.Pixels, dest.Pixels, dest.Pixels.Length);
            }
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Rect textureRect
        {
            get { return rect; }
        }

        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
            var center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);

            return new Sprite { texture = texture, rect = rect, bounds = new Bounds(center, size) };
        }
    }

    public sealed class Material : Object
    {
    }

    public enum SpriteDrawMode
    {
        Simple,
        Sliced,
        Tiled
    }

    public enum SpriteMaskInteraction
    {
        None,
        VisibleInsideMask,
        VisibleOutsideMask
    }

    public enum SpriteSortPoint
    {
        Center,
        Pivot
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material sharedMaterial { get; set; }

        public Material[] sharedMaterials { get; set; } = new Material[0];

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }

        public Color color { get; set; } = Color.white;

        public bool flipX { get; set; }

        public bool flipY { get; set; }

        public SpriteDrawMode drawMode { get; set; }

        public Vector2 size { get; set; }

        public SpriteMaskInteraction maskInteraction { get; set; }

        public SpriteSortPoint spriteSortPoint { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            // Returns any active camera without checking a tag; Unity returns the first enabled
            // camera tagged MainCamera.
            get { return FindAnyObjectByType<Camera>(); }
        }

        public bool orthographic { get; set; } = true;

        public float orthographicSize { get; set; } = 5f;

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unitsPerPixel = Screen.height > 0 ? orthographicSize * 2f / Screen.height : 0f;
            Vector3 center = transform.position;

            return new Vector3(
                center.x + (position.x - Screen.width * 0.5f) * unitsPerPixel,
                center.y + (position.y - Screen.height * 0.5f) * unitsPerPixel,
                center.z + position.z);
        }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        public Camera worldCamera { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class TextAsset : Object
    {
    }
}
