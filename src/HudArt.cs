using System;
using System.Collections.Generic;
using Godot;

namespace MirNext;

/// <summary>
/// Loads and prepares the art that backs the client's chrome and HUD: the orb rings, the plate
/// tile, the level medal and the icons.
/// </summary>
public static class HudArt
{
    /// <summary>
    /// Holed gems are stretched so the empty socket is this share of the ring's outer radius.
    /// </summary>
    private const float HoleShare = 0.78f;

    private static readonly Dictionary<string, Ring> rings = new Dictionary<string, Ring>();
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();

    /// <summary>Ring description of the health orb.</summary>
    public static Ring HealthRing() => LoadRing("res://assets/ui/orb-health.png", 400);

    /// <summary>Ring description of the mana orb.</summary>
    public static Ring ManaRing() => LoadRing("res://assets/ui/orb-mana.png", 400);

    /// <summary>Squared bevelled slab used behind chat and behind the stat text.</summary>
    public static Texture2D PlateTile() => LoadTexture("res://assets/ui/plate-tile.png", 0, bleed: false);

    /// <summary>The character-level medal.</summary>
    public static Texture2D LevelMedal() => LoadTexture("res://assets/ui/level-medal.png", 128, bleed: false);

    /// <summary>One of the icon sprites, boldened and edge-bled.</summary>
    public static Texture2D Icon(string name) =>
        LoadTexture("res://assets/ui/icons/" + name + ".png", 40, bleed: true, bold: true);

    /// <summary>Loads an orb ring, measures its socket and reworks the art around it; cached per path.</summary>
    private static Ring LoadRing(string path, int pixels)
    {
        // A cached texture that has been freed is treated as a miss and the ring is built again; a
        // Ring cached after a failed load has no texture and is also rebuilt.
        if (rings.TryGetValue(path, out var shared) && shared.Texture != null && GodotObject.IsInstanceValid(shared.Texture))
        {
            return shared;
        }

        var ring = new Ring();
        var image = LoadImage(path);
        if (image != null)
        {
            Measure(image, ring);
            // Measure must run first: Stretch reads Inner and Outer, and MeasureLip, Solidify and
            // SoftenLip all read the widened Inner that Stretch leaves behind.
            Stretch(image, ring, HoleShare * ring.Outer);

            MeasureLip(image, ring);
            Solidify(image, ring);

            // SoftenLip runs after Solidify, otherwise Solidify would make the faded lip pixels
            // opaque again when they fall inside its band.
            SoftenLip(image, ring);

            // Finish scales down after all ring edits, so every measurement above is taken on the
            // full-size art.
            ring.Texture = Finish(image, pixels, bleed: true);
        }

        // A ring whose image failed to load is still cached and returned with default geometry and
        // a null texture.
        rings[path] = ring;
        return ring;
    }

    /// <summary>
    /// Loads a plain texture, optionally boldened, scaled down to <paramref name="pixels"/> and
    /// edge-bled; cached per path.
    /// </summary>
    private static Texture2D LoadTexture(string path, int pixels, bool bleed, bool bold = false)
    {
        // Failed loads are not cached, so each call for a missing path tries the disk again and
        // returns null.
        if (textures.TryGetValue(path, out var shared) && GodotObject.IsInstanceValid(shared))
        {
            return shared;
        }

        var image = LoadImage(path);
        if (image == null)
        {
            return null;
        }

        if (bold)
        {
            Bolden(image);
        }

        var texture = Finish(image, pixels, bleed);
        textures[path] = texture;
        return texture;
    }

    /// <summary>
    /// Makes the band between just outside the solid inner edge and just inside the outer edge
    /// opaque: fully opaque pixels stay as they are, nearly clear ones become the dark wall tone,
    /// and the rest are lightened in proportion to how transparent they were.
    /// </summary>
    private static void Solidify(Image image, Ring ring)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        var raw = image.GetData();
        if (raw.Length < w * h * 4)
        {
            return;
        }

        float cx = w * 0.5f;
        float cy = h * 0.5f;
        // The band is pulled in by 0.012 at both ends, so the antialiased outer edge and the
        // hole's edge keep their partial alpha.
        float radius = (ring.Outer - 0.012f) * cx;
        float inner = (ring.SolidInner + 0.012f) * cx;

        for (int row = 0; row < h; row++)
        {
            float dy = row + 0.5f - cy;
            for (int col = 0; col < w; col++)
            {
                float dx = col + 0.5f - cx;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);

                if (dist < inner || dist > radius)
                {
                    continue;
                }

                int i = (row * w + col) * 4;

                // Fully opaque pixels are left exactly as they are.
                if (raw[i + 3] == 0xFF)
                {
                    continue;
                }

                // Nearly clear pixels become the wall tone; the rest are lightened by their
                // blend factor so antialiased pixels keep their proportions.
                if (raw[i + 3] < 24)
                {
                    raw[i] = 28;
                    raw[i + 1] = 22;
                    raw[i + 2] = 18;
                }
                else
                {
                    // The factor is halfway between 1 and 255 / alpha: alpha 128 lightens by about
                    // 1.5, alpha 24 by about 5.8, and the clamp keeps channels at 255.
                    float lighten = Mathf.Lerp(1.0f, 255.0f / raw[i + 3], 0.5f);
                    raw[i]     = (byte)Mathf.Min(255.0f, raw[i]     * lighten);
                    raw[i + 1] = (byte)Mathf.Min(255.0f, raw[i + 1] * lighten);
                    raw[i + 2] = (byte)Mathf.Min(255.0f, raw[i + 2] * lighten);
                }
                raw[i + 3] = 255;
            }
        }

        image.SetData(w, h, false, Image.Format.Rgba8, raw);
    }

    /// <summary>Decode a PNG (falling back to an already imported resource) as editable RGBA8.</summary>
    private static Image LoadImage(string path)
    {
        var image = new Image();
        var disk = ProjectSettings.GlobalizePath(path);
        // The file on disk is read first so edits work on the source PNG; an imported resource is
        // used only when that fails.
        if (!FileAccess.FileExists(disk) || image.Load(disk) != Error.Ok)
        {
            image = null;
            if (ResourceLoader.Exists(path) && GD.Load(path) is Texture2D texture)
            {
                // Duplicate, or the edits below would write into the imported texture's own
                // (usually compressed) data.
                image = texture.GetImage()?.Duplicate(false) as Image;
            }

            if (image == null)
            {
                image = new Image();
                if (image.Load(path) != Error.Ok)
                {
                    return null;
                }
            }
        }

        // Only uncompressed RGBA8 can be read and written byte by byte by the passes here, four
        // bytes per pixel.
        if (image.IsCompressed())
        {
            image.Decompress();
        }

        if (image.GetFormat() != Image.Format.Rgba8)
        {
            image.Convert(Image.Format.Rgba8);
        }

        return image;
    }

    private static Texture2D Finish(Image image, int pixels, bool bleed)
    {
        // Only downscaling happens, keeping the aspect ratio; a zero size leaves the image as it
        // is. For example, 1024 by 512 with 400 becomes 400 by 200.
        if (pixels > 0 && (image.GetWidth() > pixels || image.GetHeight() > pixels))
        {
            var scale = (float)pixels / Math.Max(image.GetWidth(), image.GetHeight());
            image.Resize(Math.Max(1, Mathf.RoundToInt(image.GetWidth() * scale)),
                Math.Max(1, Mathf.RoundToInt(image.GetHeight() * scale)), Image.Interpolation.Lanczos);
        }

        if (bleed)
        {
            Bleed(image);
        }

        // Mipmaps are built after bleeding, so the smaller levels also average in the bled colours
        // rather than black.
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// Measures the ring's hole and outer edge along radial lines from the centre, then clears
    /// the hole.
    /// </summary>
    /// <remarks>
    /// <paramref name="centred"/> marks the second pass: on the first, an off-centre hole is
    /// shifted to the canvas centre with Recenter and measured again.
    /// </remarks>
    private static void Measure(Image image, Ring ring, bool centred = false)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        if (w < 8 || h < 8)
        {
            return;
        }

        float cx = w * 0.5f;
        float cy = h * 0.5f;

        // Share of the lower-quartile hole radius below which a line counts as blocked.
        const float wall = 0.92f;

        // A fixed number of radial lines; on each, the first and last metallic pixel.
        const int sectors = 24;
        var near = new float[sectors];
        var far = new float[sectors];
        var found = new List<float>();
        for (int j = 0; j < sectors; j++)
        {
            // The 0.07 radian offset keeps every line off the exact axes and diagonals; Measure,
            // MeasureLip and the offset pass all use it so their lines match.
            float theta = 2 * Mathf.Pi * j / sectors + 0.07f;
            float dx = Mathf.Cos(theta);
            float dy = Mathf.Sin(theta);
            float inner = -1;
            float outer = -1;
            for (float step = 0; step < cx; step++)
            {
                // Rounding each step to a pixel can visit the same pixel twice on steep angles;
                // only the first and last metal hit along the line are kept.
                int x = Mathf.RoundToInt(cx + dx * step);
                int y = Mathf.RoundToInt(cy + dy * step);
                if ((uint)x >= w || (uint)y >= h)
                {
                    break;
                }

                if (Metal(image.GetPixel(x, y)))
                {
                    if (inner < 0)
                    {
                        inner = step;
                    }

                    outer = step;
                }
            }

            near[j] = inner;
            far[j] = outer;
            if (inner >= 0)
            {
                found.Add(inner);
            }
        }

        // Fewer than 12 lines with any metal means the art is not a ring this code can read; the
        // defaults on Ring are kept.
        if (found.Count < sectors / 2)
        {
            return;
        }

        found.Sort();
        // The lower quartile rather than the minimum sets the limit, so a few lines that hit a gem
        // or decoration early do not drag the hole radius down. With 24 found radii, index 6 is
        // read.
        float limit = found[found.Count / 4] * wall;

        // Opposite lines that both reach the hole tell how far it sits off the canvas centre.
        if (!centred)
        {
            var offset = Vector2.Zero;
            int pairs = 0;
            for (int j = 0; j < sectors / 2; j++)
            {
                float front = near[j];
                float back = near[j + sectors / 2];
                if (front < limit || back < limit)
                {
                    continue;
                }

                float theta = 2 * Mathf.Pi * j / sectors + 0.07f;
                // Half the difference of opposite radii is the centre's offset along that line.
                // For example, 110 in front and 90 behind shifts the centre 10 pixels toward the
                // front.
                offset += new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * ((front - back) * 0.5f);
                pairs++;
            }

            if (pairs > 0)
            {
                offset /= pairs;
                var shift = new Vector2I(Mathf.RoundToInt(offset.X), Mathf.RoundToInt(offset.Y));
                if (shift != Vector2I.Zero)
                {
                    Recenter(image, shift);
                    // The second pass runs with centred set, so one shift at most is made and the
                    // recursion always stops.
                    Measure(image, ring, true);
                    return;
                }
            }
        }

        int open = 0;
        float hole = 0;      // summed hole radius over the open lines
        float solid = 0;     // farthest hole point over the open lines
        float rim = float.MaxValue; // nearest outer-surface point over all lines with metal

        for (int j = 0; j < sectors; j++)
        {
            if (near[j] < 0)
            {
                continue;
            }

            // The rim takes the nearest outer point over every line with metal, including blocked
            // ones, so the outer radius never reaches past the thinnest part of the ring.
            rim = Mathf.Min(rim, far[j]);
            if (near[j] < limit)
            {
                continue;
            }

            hole += near[j];
            open++;
            solid = Mathf.Max(solid, near[j]);
        }

        if (open == 0 || rim == float.MaxValue)
        {
            return;
        }

        // Radii are stored as shares of the half-width cx, also for vertical distances; for a
        // 512-pixel image an average hole of 192 pixels gives 192 / 256 = 0.75.
        float fraction = hole / open / cx;
        float outerRadius = rim / cx;

        // A wider Inner than Outer is a mis-measurement: keep the defaults instead.
        if (fraction <= 0.1f || outerRadius <= fraction)
        {
            return;
        }

        ring.Inner = fraction;
        ring.Outer = outerRadius;
        ring.SolidInner = solid / cx;
        // The hole is cleared at the average radius, so on lines where the metal starts farther
        // out the remaining pixels stay until Stretch maps them.
        ClearHole(image, fraction * cx);
    }

    /// <summary>
    /// Shifts the art by a whole-pixel offset so its hole sits at the canvas centre. A
    /// whole-pixel shift is a copy with no resampling; vacated pixels are cleared, not wrapped.
    /// </summary>
    private static void Recenter(Image image, Vector2I shift)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        var raw = image.GetData();
        if (raw.Length < w * h * 4)
        {
            return;
        }

        // The new buffer starts as zeros, so pixels whose source falls outside the canvas come out
        // fully transparent.
        var shifted = new byte[raw.Length];
        for (int y = 0; y < h; y++)
        {
            // Reading at y plus the shift moves the art by minus the shift, which brings the
            // measured hole centre back to the canvas centre.
            int srcY = y + shift.Y;
            if ((uint)srcY >= h)
            {
                continue;
            }

            for (int x = 0; x < w; x++)
            {
                int srcX = x + shift.X;
                if ((uint)srcX >= w)
                {
                    continue;
                }

                Buffer.BlockCopy(raw, (srcY * w + srcX) * 4, shifted, (y * w + x) * 4, 4);
            }
        }

        image.SetData(w, h, false, Image.Format.Rgba8, shifted);
    }

    /// <summary>
    /// Widens the hole from its measured radius out to the target radius: the metal band
    /// between the hole and the outer edge is remapped radially (bilinear, antialiasing kept),
    /// the new hole is cleared and everything outside the ring is copied unchanged.
    /// </summary>
    private static void Stretch(Image image, Ring ring, float target)
    {
        // Nothing is done when the hole already sits within 0.004 of the target, when the target
        // is 0.1 or less, or when it would leave a band narrower than 0.05 below Outer.
        if (Mathf.Abs(target - ring.Inner) < 0.004f || target <= 0.1f || target >= ring.Outer - 0.05f)
        {
            return;
        }

        int w = image.GetWidth();
        int h = image.GetHeight();
        var raw = image.GetData();
        if (raw.Length < w * h * 4)
        {
            return;
        }

        float cx = w * 0.5f;
        float cy = h * 0.5f;
        float scale = cx;
        float inner = ring.Inner * scale;
        float outer = ring.Outer * scale;
        float goal = target * scale;

        // A radius between the new hole and the outer edge reads the source at the radius
        // linearly mapped back into the original band.
        float gain = (outer - inner) / (outer - goal);
        var dest = new byte[raw.Length];

        for (int y = 0; y < h; y++)
        {
            float dy = y + 0.5f - cy;
            for (int x = 0; x < w; x++)
            {
                float dx = x + 0.5f - cx;
                float radius = Mathf.Sqrt(dx * dx + dy * dy);
                int i = (y * w + x) * 4;

                // The 1.5-pixel margin lets pixels just inside the new hole edge be sampled, which
                // keeps the hole's antialiased edge.
                if (radius < goal - 1.5f)
                {
                    continue;       // new hole, cleared
                }

                if (radius > outer)
                {
                    Buffer.BlockCopy(raw, i, dest, i, 4);   // outside the widget: untouched
                    continue;
                }

                // Source is a scale factor, not a radius: multiplying dx and dy by it moves the
                // point along the same line to the mapped radius.
                float source = radius > 0.001f ? (inner + (radius - goal) * gain) / radius : 0;
                Sample(raw, w, h, cx + dx * source - 0.5f, cy + dy * source - 0.5f, dest, i);
            }
        }

        image.SetData(w, h, false, Image.Format.Rgba8, dest);

        // The solid inner edge moves with the same mapping.
        float lip = (ring.Outer - target) / (ring.Outer - ring.Inner);
        // Example: Inner 0.6, SolidInner 0.62, Outer 0.84, target 0.655 gives a factor of 0.185 /
        // 0.24 and a SolidInner of about 0.670.
        ring.SolidInner = target + (ring.SolidInner - ring.Inner) * lip;

        ring.Inner = target;
    }

    /// <summary>Premultiplied bilinear sample of the source art, so fringes carry no black edge.</summary>
    private static void Sample(byte[] raw, int w, int h, float fx, float fy, byte[] dest, int at)
    {
        int left = Mathf.FloorToInt(fx);
        int top = Mathf.FloorToInt(fy);
        float tx = fx - left;
        float ty = fy - top;

        float red = 0;
        float green = 0;
        float blue = 0;
        float alpha = 0;

        for (int y = 0; y < 2; y++)
        {
            int sy = top + y;
            if ((uint)sy >= h)
            {
                continue;
            }

            float wy = y == 0 ? 1 - ty : ty;
            for (int x = 0; x < 2; x++)
            {
                int sx = left + x;
                if ((uint)sx >= w)
                {
                    continue;
                }

                float weight = wy * (x == 0 ? 1 - tx : tx);
                int s = (sy * w + sx) * 4;
                float a = raw[s + 3] * weight;
                red += raw[s] * a;
                green += raw[s + 1] * a;
                blue += raw[s + 2] * a;
                alpha += a;
            }
        }

        if (alpha <= 0.001f)
        {
            // A point whose four neighbours are all transparent is left at zero, the cleared
            // value.
            return;             // stays cleared: this spot no longer lies inside the source art
        }

        dest[at] = (byte)Mathf.Clamp(red / alpha, 0, 255);
        dest[at + 1] = (byte)Mathf.Clamp(green / alpha, 0, 255);
        dest[at + 2] = (byte)Mathf.Clamp(blue / alpha, 0, 255);
        dest[at + 3] = (byte)Mathf.Clamp(alpha, 0, 255);
    }

    /// <summary>
    /// Measures the width of the lip above the hole: walking out from the hole's edge in steps
    /// of 0.01, the mean luminance of the opaque pixels on the radial lines is read, and the
    /// last dark step within the inner 45% of the band sets the lip.
    /// </summary>
    private static void MeasureLip(Image image, Ring ring)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        if (w < 8 || h < 8)
        {
            return;
        }

        const int sectors = 24;
        float cx = w * 0.5f;
        float cy = h * 0.5f;

        // Mean luminance of the opaque pixels at each radius; -1 where none is opaque.
        var readings = new List<float>();
        for (float frac = ring.Inner + 0.01f; frac < ring.Outer - 0.01f; frac += 0.01f)
        {
            float sum = 0;
            int lit = 0;
            for (int j = 0; j < sectors; j++)
            {
                float theta = 2 * Mathf.Pi * j / sectors + 0.07f;
                var pos = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta));
                int px = Mathf.RoundToInt(cx + pos.X * frac * cx);
                int py = Mathf.RoundToInt(cy + pos.Y * frac * cx);
                if ((uint)px >= w || (uint)py >= h)
                {
                    continue;
                }

                var c = image.GetPixel(px, py);
                if (c.A < 0.98f)
                {
                    continue;
                }

                sum += c.Luminance;
                lit++;
            }

            readings.Add(lit > 0 ? sum / lit : -1);
        }

        if (readings.Count < 4)
        {
            return;
        }

        var valid = readings.FindAll(value => value >= 0);
        if (valid.Count == 0)
        {
            return;
        }

        valid.Sort();

        // Anything below 0.8 of the median reading counts as dark.
        float dim = valid[valid.Count / 2] * 0.8f;
        // Only the inner 45% of the readings may set the lip, so dark detail farther out on the
        // ring is never counted as lip.
        int run = Mathf.Max(1, readings.Count * 45 / 100);
        float cap = 0;
        for (int i = 0; i < run; i++)
        {
            if (readings[i] >= 0 && readings[i] < dim)
            {
                // Readings start at Inner + 0.01, so reading i lies at Inner + (i + 1) * 0.01; one
                // more step gives i + 2.
                cap = (i + 2) * 0.01f;      // one step past the dark reading
            }
        }

        // The clamp keeps the lip between 0.02 and 0.1 of the half-width, and when no dark reading
        // is found the lip is 0.02.
        ring.Lip = Mathf.Clamp(cap, 0.02f, 0.1f);
    }

    /// <summary>
    /// Fades the lip just outside the hole: within Lip of the hole's edge the alpha is scaled
    /// from 0.22 at the edge up to full along a smooth step.
    /// </summary>
    private static void SoftenLip(Image image, Ring ring)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        var raw = image.GetData();
        if (raw.Length < w * h * 4)
        {
            return;
        }

        float cx = w * 0.5f;
        float cy = h * 0.5f;
        float radius = ring.Inner * cx;
        float lip = ring.Lip * cx;

        for (int y = 0; y < h; y++)
        {
            float dy = y + 0.5f - cy;
            for (int x = 0; x < w; x++)
            {
                float dx = x + 0.5f - cx;
                float r = Mathf.Sqrt(dx * dx + dy * dy) - radius;
                if (r < 0 || r >= lip)
                {
                    continue;
                }

                int i = (y * w + x) * 4;

                // At the hole edge alpha is kept at 22%; the smooth step reaches full alpha at Lip
                // with no visible seam.
                float scale = Mathf.Lerp(0.22f, 1f, Mathf.SmoothStep(0, 1, r / lip));
                raw[i + 3] = (byte)Mathf.Round(raw[i + 3] * scale);
            }
        }

        image.SetData(w, h, false, Image.Format.Rgba8, raw);
    }

    /// <summary>The hole goes fully transparent, so whatever is drawn behind the art shows through.</summary>
    private static void ClearHole(Image image, float radius)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        var raw = image.GetData();
        if (raw.Length < w * h * 4 || radius <= 0)
        {
            return;
        }

        float cx = w * 0.5f;
        float cy = h * 0.5f;
        float rr = radius * radius;
        for (int y = 0; y < h; y++)
        {
            float dy = y + 0.5f - cy;
            for (int x = 0; x < w; x++)
            {
                float dx = x + 0.5f - cx;
                if (dx * dx + dy * dy >= rr)
                {
                    continue;
                }

                int i = (y * w + x) * 4;
                raw[i] = raw[i + 1] = raw[i + 2] = raw[i + 3] = 0;
            }
        }

        image.SetData(w, h, false, Image.Format.Rgba8, raw);
    }

    /// <summary>
    /// Replaces each nearly transparent pixel's colour with the average of its opaque neighbours
    /// (alpha untouched). Sampling across a plate's edge otherwise reads the black left behind
    /// by the resampler and draws a dark halo around the whole element.
    /// </summary>
    private static void Bleed(Image image)
    {
        int w = image.GetWidth();
        int h = image.GetHeight();
        var raw = image.GetData();
        int count = w * h;
        if (count < 1 || raw.Length < count * 4)
        {
            return;
        }

        var work = new byte[count * 4];
        Buffer.BlockCopy(raw, 0, work, 0, work.Length);
        for (int row = 0; row < h; row++)
        {
            int at = row * w;
            for (int col = 0; col < w; col++)
            {
                int index = (at + col) * 4;
                // Only pixels with alpha 10 or less are changed; stronger antialiased pixels keep
                // their own colour.
                if (raw[index + 3] > 10)
                {
                    continue;
                }

                int red = 0, green = 0, blue = 0, n = 0;
                for (int ny = -1; ny <= 1; ny++)
                {
                    int yy = row + ny;
                    if ((uint)yy >= h)
                    {
                        continue;
                    }

                    for (int nx = -1; nx <= 1; nx++)
                    {
                        int xx = col + nx;
                        if ((nx == 0 && ny == 0) || (uint)xx >= w)
                        {
                            continue;
                        }

                        int o = (yy * w + xx) * 4;
                        if (raw[o + 3] <= 0x33)     // neighbour still anti-aliased: skip it, too
                        {
                            continue;
                        }

                        red += raw[o]; green += raw[o + 1]; blue += raw[o + 2]; n++;
                    }
                }

                if (n == 0)
                {
                    // No opaque neighbour at all: the colour becomes black, alpha stays as it was.
                    work[index] = work[index + 1] = work[index + 2] = 0;
                }
                else
                {
                    work[index] = (byte)(red / n);
                    work[index + 1] = (byte)(green / n);
                    work[index + 2] = (byte)(blue / n);
                    // This zeroes the alpha of a bled pixel even when it held a small nonzero
                    // value.
                    work[index + 3] = 0;
                }
            }
        }

        image.SetData(w, h, false, Image.Format.Rgba8, work);
    }

    /// <summary>
    /// Makes thin glyphs read at small sizes: resizes to 40px, fills the transparent fringe with
    /// neighbouring colour, adds a dark outline, then brightens and saturates the glyph body.
    /// </summary>
    private static void Bolden(Image image)
    {
        int ow = image.GetWidth();
        int oh = image.GetHeight();
        if (ow < 4 || oh < 4)
        {
            return;
        }

        int target = 40;
        if (ow != target || oh != target)
        {
            // Icons are forced to 40 by 40 whatever their aspect ratio, so later passes can assume
            // that size.
            image.Resize(target, target, Image.Interpolation.Lanczos);
        }

        int w = image.GetWidth();
        int h = image.GetHeight();
        var src = image.GetData();
        if (src.Length < w * h * 4)
        {
            return;
        }

        // The transparent field next to the glyph takes its neighbours' colour first, so the
        // outline pass never reads the colour sitting behind a transparent pixel.
        var fill = new byte[src.Length];
        Buffer.BlockCopy(src, 0, fill, 0, fill.Length);
        // Dilate reads only from src and writes into fill, so each pixel grows from the original
        // glyph and never from a pixel filled in the same pass.
        Dilate(src, fill, w, h, 1, outline: false);

        var work = new byte[fill.Length];
        Buffer.BlockCopy(fill, 0, work, 0, work.Length);

        // Dark outline, radius 2 around the filled glyph.
        Dilate(fill, work, w, h, 2, outline: true);

        // Every visible pixel of the filled glyph is brightened (more where it is dark) and
        // saturated by 20%.
        var pixel = new Color(1, 1, 1, 1);
        for (int index = 0; index < work.Length; index += 4)
        {
            // Pixels whose alpha in fill is below 20 are left as the outline pass wrote them; this
            // is what keeps the dark outline unchanged.
            if (fill[index + 3] < 20)
            {
                continue;
            }

            pixel.R = fill[index + 0] / 255.0f;
            pixel.G = fill[index + 1] / 255.0f;
            pixel.B = fill[index + 2] / 255.0f;

            float lum = pixel.R * 0.2126f + pixel.G * 0.7152f + pixel.B * 0.0722f;
            // Dark colours, luminance 0.15 or less, gain up to 1.4; bright ones, 0.75 or more,
            // gain only 1.05.
            float gain = Mathf.Lerp(1.4f, 1.05f, Mathf.SmoothStep(0.15f, 0.75f, lum));
            pixel.R = Mathf.Min(1, pixel.R * gain);
            pixel.G = Mathf.Min(1, pixel.G * gain);
            pixel.B = Mathf.Min(1, pixel.B * gain);

            float saturation = 1.2f;
            float newLum = pixel.R * 0.2126f + pixel.G * 0.7152f + pixel.B * 0.0722f;
            pixel.R = Mathf.Clamp(newLum + saturation * (pixel.R - newLum), 0, 1);
            pixel.G = Mathf.Clamp(newLum + saturation * (pixel.G - newLum), 0, 1);
            pixel.B = Mathf.Clamp(newLum + saturation * (pixel.B - newLum), 0, 1);
            work[index + 0] = (byte)(pixel.R * 255.0f);
            work[index + 1] = (byte)(pixel.G * 255.0f);
            work[index + 2] = (byte)(pixel.B * 255.0f);
            work[index + 3] = fill[index + 3];
        }

        image.SetData(w, h, false, Image.Format.Rgba8, work);
    }

    /// <summary>One circular dilation step of the opaque set over the transparent set.</summary>
    private static void Dilate(byte[] src, byte[] dest, int w, int h, int radius, bool outline)
    {
        for (int row = 0; row < h; row++)
        {
            for (int col = 0; col < w; col++)
            {
                int at = (row * w + col) * 4;
                // Only pixels with alpha 20 or less are filled; those above 20 and up to 40
                // neither receive nor give colour.
                if (src[at + 3] > 20)
                {
                    continue;
                }

                int red = 0, green = 0, blue = 0, n = 0;
                int left = Math.Max(0, col - radius), right = Math.Min(w - 1, col + radius);
                int up = Math.Max(0, row - radius), down = Math.Min(h - 1, row + radius);
                int radiusSquared = radius * radius;
                for (int y = up; y <= down; y++)
                {
                    int dy = y - row;
                    for (int x = left; x <= right; x++)
                    {
                        int dx = x - col;
                        if (dx * dx + dy * dy > radiusSquared)
                        {
                            continue; // circular footprint
                        }

                        int i = (y * w + x) * 4;
                        if (src[i + 3] <= 40)
                        {
                            continue; // transparent or anti-aliased: propagates nothing
                        }

                        red += src[i + 0];
                        green += src[i + 1];
                        blue += src[i + 2];
                        n++;
                    }
                }

                if (n == 0)
                {
                    continue;
                }

                if (outline)
                {
                    // Near-black outline pixel.
                    dest[at + 0] = 0x12;
                    dest[at + 1] = 0x0c;
                    dest[at + 2] = 0x08;
                    dest[at + 3] = 230;
                }
                else
                {
                    dest[at + 0] = (byte)(red / n);
                    dest[at + 1] = (byte)(green / n);
                    dest[at + 2] = (byte)(blue / n);
                    dest[at + 3] = 255;
                }
            }
        }
    }

    /// <summary>An opaque pixel that is neither strongly red nor strongly blue counts as ring metal.</summary>
    private static bool Metal(Color c)
    {
        if (c.A < 0.5f)
        {
            return false;
        }

        float peak = Mathf.Max(c.R, Mathf.Max(c.G, c.B));
        float span = peak - Mathf.Min(c.R, Mathf.Min(c.G, c.B));
        // Lit marks reddish pixels and deep marks bluish ones; the thresholds set how much tint is
        // allowed before a pixel stops counting as metal.
        bool lit = c.R > c.G + 0.12f && c.R > c.B + 0.12f && span > 0.16f;
        bool deep = c.B > c.R + 0.08f && c.B > c.G && span > 0.10f;
        return !lit && !deep;
    }

    /// <summary>Measured geometry of an orb's ring art, as shares of the image's half-width.</summary>
    public sealed class Ring
    {
        public Texture2D Texture;
        public float Inner = 0.6f;
        public float Outer = 0.84f;
        public float SolidInner = 0.62f;
        public float Lip = 0.03f;
    }
}
