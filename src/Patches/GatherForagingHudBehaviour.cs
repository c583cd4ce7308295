/*
 * Draws a ring-shaped progress indicator at the centre of the screen through Unity's
 * immediate-mode GUI. Awake paints a full white background ring and creates a separate progress
 * texture. Show resets the cached render state and repaints, SetProgress only stores a clamped
 * value, and OnGUI repaints the progress texture only when it has visibly changed before drawing
 * both rings in the same 58-pixel square. The progress texture shows the part of the arc still to
 * do, so it empties clockwise from the top while its colour fades out over the second half. Hide
 * stops drawing, and OnDestroy frees both textures.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BeastRunes.Patches
{
    internal sealed class GatherForagingHudBehaviour : MonoBehaviour
    {
        private bool _visible;
        private float _progress;
        /// <summary>
        /// Starts at -1 so the first visible OnGUI always repaints, since any real progress differs
        /// from it by at least 0.01.
        /// </summary>
        private float _lastRenderedProgress = -1f;
        private Color _lastRenderedColor = Color.clear;

        private const int TextureSize = 160;
        private const float RingSize = 58f;

        /// <summary>
        /// Tints the white background ring at draw time through GUI.color, so the background
        /// texture never needs repainting.
        /// </summary>
        private readonly Color _backgroundColor = new Color(1f, 1f, 1f, 0.16f);
        private readonly Color _startColor = new Color(0.24f, 0.95f, 0.34f, 1f);
        /// <summary>
        /// Same green as the start colour but with alpha 0.08, so the remaining arc fades nearly
        /// out near completion.
        /// </summary>
        private readonly Color _endColor = new Color(0.24f, 0.95f, 0.34f, 0.08f);

        private Texture2D _backgroundRing;
        private Texture2D _progressRing;

        private void Awake()
        {
            // The white full ring is painted once and never changed afterwards.
            _backgroundRing = CreateRingTexture(1f, Color.white);
            _progressRing = CreateEmptyTexture("BeastRunes_GatherProgressRing");
            RebuildProgressRing(0f, _startColor);
        }

        private Texture2D CreateEmptyTexture(string name)
        {
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            return texture;
        }

        private void OnDestroy()
        {
            DestroyTexture(_backgroundRing);
            DestroyTexture(_progressRing);
        }

        private static void DestroyTexture(Texture2D texture)
        {
            if (texture != null)
            {
                Object.Destroy(texture);
            }
        }

        public void Show()
        {
            _progress = 0f;
            // Resetting the cache makes the next OnGUI compare against the sentinel values rather
            // than whatever a previous session left behind.
            _lastRenderedProgress = -1f;
            _lastRenderedColor = Color.clear;
            _visible = true;
            RebuildProgressRing(0f, _startColor);
        }

        public void Hide()
        {
            _visible = false;
            _progress = 0f;
        }

        public void SetProgress(float progress)
        {
            _progress = Mathf.Clamp01(progress);
        }

        private void OnGUI()
        {
            if (!_visible)
            {
                return;
            }

            Color progressColor = GetProgressColor(_progress);
            // Repaints when progress has moved at least 0.01 or the colour changed, and on every
            // frame at 0.999 or above, so a last step such as 0.995 to 1.0 (a change of only
            // 0.005) still draws the emptied ring.
            if ((Mathf.Abs(_progress - _lastRenderedProgress) >= 0.01f || progressColor != _lastRenderedColor) || _progress >= 0.999f)
            {
                RebuildProgressRing(_progress, progressColor);
            }

            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            Rect ringRect = new Rect(center.x - (RingSize * 0.5f), center.y - (RingSize * 0.5f), RingSize, RingSize);

            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;

            GUI.color = _backgroundColor;
            // The last argument enables alpha blending, so the transparent pixels outside the band
            // and the feathered edges blend over the scene.
            GUI.DrawTexture(ringRect, _backgroundRing, ScaleMode.ScaleToFit, true);

            GUI.color = Color.white;
            GUI.DrawTexture(ringRect, _progressRing, ScaleMode.ScaleToFit, true);

            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        private Texture2D CreateRingTexture(float fill, Color color)
        {
            Texture2D tex = CreateEmptyTexture("BeastRunes_GatherRing");
            PaintArc(tex, fill, color);
            return tex;
        }

        private Color GetProgressColor(float progress)
        {
            // Progress up to 0.45 keeps the start colour; above that, 0.725 gives InverseLerp 0.5
            // and SmoothStep 0.5, so alpha sits halfway between 1 and 0.08, about 0.54.
            float clamped = Mathf.Clamp01(progress);
            float fadeStart = 0.45f;
            float t = Mathf.InverseLerp(fadeStart, 1f, clamped);
            t = Mathf.SmoothStep(0f, 1f, t);

            return Color.Lerp(_startColor, _endColor, t);
        }

        private void RebuildProgressRing(float progress, Color color)
        {
            // Guards calls made before Awake has created the texture.
            if (_progressRing == null)
            {
                return;
            }

            // The progress ring is intentionally the part that empties as work
            // progresses.
            PaintRemainingArc(_progressRing, Mathf.Clamp01(progress), color);
            // Caches the unclamped argument so OnGUI's comparison uses the same value it passed
            // in.
            _lastRenderedProgress = progress;
            _lastRenderedColor = color;
        }

        private static void PaintArc(Texture2D texture, float fillAmount, Color color)
        {
            PaintRingInternal(texture, Mathf.Clamp01(fillAmount), color, false);
        }

        private static void PaintRemainingArc(Texture2D texture, float progress, Color color)
        {
            PaintRingInternal(texture, Mathf.Clamp01(progress), color, true);
        }

        /// <summary>
        /// Rewrites every pixel of the texture. A pixel is drawn only if it lies in the radial band
        /// and its clockwise angle from the top meets the fill rule. For a 160-pixel texture the
        /// centre is 79.5, the outer radius 75.2 and the inner radius 58.4. The feather gives a
        /// soft edge about 2.4 pixels wide: at distance 74, outerAlpha is (75.2 - 74) / 2.4 = 0.5.
        /// </summary>
        private static void PaintRingInternal(Texture2D texture, float amount, Color color, bool paintRemaining)
        {
            int size = texture.width;
            float center = (size - 1) * 0.5f;
            float outerRadius = size * 0.47f;
            float innerRadius = size * 0.365f;
            float feather = 2.4f;

            Color32[] pixels = new Color32[size * size];
            float clampedAmount = Mathf.Clamp01(amount);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x - center;
                    float dy = y - center;

                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    float outerAlpha = Mathf.Clamp01((outerRadius - distance) / feather);
                    float innerAlpha = Mathf.Clamp01((distance - innerRadius) / feather);
                    float radialAlpha = Mathf.Min(outerAlpha, innerAlpha);

                    if (radialAlpha <= 0f)
                    {
                        pixels[(y * size) + x] = new Color32(255, 255, 255, 0);
                        continue;
                    }

                    float angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                    // Texture rows run bottom to top, so the top pixel (dx 0, dy > 0) maps to 0°
                    // and the right-hand pixel (dx > 0, dy 0) to 90°, giving angles that grow
                    // clockwise from twelve o'clock.
                    angle = -angle + 90f;
                    while (angle < 0f) angle += 360f;
                    while (angle >= 360f) angle -= 360f;

                    float arcT = angle / 360f;
                    bool visible;
                    if (paintRemaining)
                    {
                        // For the remaining arc at progress 0.25, only angles past 90° are drawn,
                        // so the arc runs from three o'clock clockwise back to the top.
                        visible = arcT > clampedAmount;
                        // These thresholds force a full ring at zero and an empty one at
                        // completion, so float rounding at the 0° and 360° seam cannot leave a
                        // stray sliver.
                        if (clampedAmount <= 0.0001f)
                        {
                            visible = true;
                        }
                        if (clampedAmount >= 0.9999f)
                        {
                            visible = false;
                        }
                    }
                    else
                    {
                        // A full fill draws the whole ring regardless of how the angle rounds at
                        // the seam.
                        visible = clampedAmount >= 0.9999f || arcT <= clampedAmount;
                    }

                    if (!visible)
                    {
                        pixels[(y * size) + x] = new Color32(255, 255, 255, 0);
                        continue;
                    }

                    Color painted = color;
                    painted.a *= radialAlpha;
                    pixels[(y * size) + x] = painted;
                }
            }

            texture.SetPixels32(pixels);
            // Uploads the pixels to the GPU without generating mipmaps and keeps the texture
            // readable for the next repaint.
            texture.Apply(false, false);
        }
    }
}
