/*
 * Maps grade and ailment strings to colours and builds two white, alpha-only glow textures, a
 * round disc and a tapering beam, for tinting. Grade colours go above 1 for an over-bright glow:
 * Ui clamps them for labels, and Tint blends them toward white. Each texture is made on first
 * request and kept in a static field, and is rebuilt if Godot has freed it.
 */
using Godot;

namespace MirNext
{
    /// <summary>
    /// Grade colours and small glow textures for items and effects.
    /// </summary>
    public static class GradeLook
    {
        /// <summary>
        /// Cached textures; each one is rebuilt when it is null or no longer a valid instance.
        /// </summary>
        static Texture2D disc;
        static Texture2D beam;

        /// <summary>Whether a grade glows.</summary>
        public static bool Glows(string grade) => grade switch
        {
            "magic" or "rare" or "legendary" or "mythic" or "set" => true,
            _ => false,
        };
        /// <summary>
        /// "elite" has a colour here but Glows is false for it, so Tint gives plain white for
        /// elite.
        /// </summary>
        public static Color ColorOf(string grade) => grade switch
        {
            "magic" => new Color(0.35f, 0.62f, 1.45f),
            "rare" => new Color(1.25f, 0.95f, 0.22f),
            "elite" => new Color(1.45f, 0.42f, 0.18f),
            "legendary" => new Color(1.45f, 0.48f, 0.10f),
            "mythic" => new Color(1.15f, 0.38f, 1.25f),
            "set" => new Color(0.28f, 1.15f, 0.42f),
            _ => Colors.White,
        };
        public static Color Ui(string grade)
        {
            // A null, empty or "common" grade gets a fixed cream colour instead of ColorOf's
            // white.
            if (string.IsNullOrEmpty(grade) || grade == "common") return new Color(0.93f, 0.9f, 0.8f);
            var c = ColorOf(grade); // the grade's own colour, clamped to a label's range
            // For example, magic (0.35, 0.62, 1.45) becomes (0.35, 0.62, 1).
            return new Color(Mathf.Min(c.R, 1), Mathf.Min(c.G, 1), Mathf.Min(c.B, 1), 1);
        }

        /// <summary>A pet's light colour steps with its level: white at none, a deep blue from level 8 on.</summary>
        public static Color PetColor(int level)
        {
            if (level <= 0) return Colors.White;
            // Level 4 gives t = 0.5, which yields (0.45, 0.615, 0.86). Levels from 8 up all give
            // (0.15, 0.35, 0.72). Level 1 already leaves white behind, at (0.675, 0.81, 0.965).
            float t = Mathf.Clamp(level, 0, 8) / 8f;
            return new Color(Mathf.Lerp(0.75f, 0.15f, t), Mathf.Lerp(0.88f, 0.35f, t), Mathf.Lerp(1.0f, 0.72f, t));
        }

        /// <summary>A grade colour's glow tint — white moved 0.42 of the way to the grade's colour.</summary>
        public static Color Tint(string grade) => Glows(grade)
            ? new Color(Mathf.Lerp(1f, ColorOf(grade).R, 0.42f),
                Mathf.Lerp(1f, ColorOf(grade).G, 0.42f),
                Mathf.Lerp(1f, ColorOf(grade).B, 0.42f))
            : Colors.White;

        /// <summary>Ailment hue for effect frames.</summary>
        public static Color AilmentColor(string name) => name switch
        {
            "burn" => new Color(1.35f, 0.32f, 0.05f),
            "freeze" or "frozen" => new Color(0.22f, 0.38f, 1.20f),
            "slow" => new Color(0.62f, 0.86f, 1.35f),
            "poison" or "green_poison" => new Color(0.28f, 1.05f, 0.22f),
            "red_poison" => new Color(1.15f, 0.24f, 0.16f),
            "shock" => new Color(1.25f, 1.12f, 0.28f),
            "bleed" => new Color(0.62f, 0.03f, 0.05f),  // crimson
            _ => Colors.White,
        };

        /// <summary>A vertical shaft: a band narrowing to a point, not a tube.</summary>
        public static Texture2D Beam()
        {
            if (beam != null && GodotObject.IsInstanceValid(beam)) return beam;
            var img = Image.CreateEmpty(32, 120, false, Image.Format.Rgba8);
            float core = 15.5f;
            for (int y = 0; y < 120; y++)
            {
                float t = y / 119f;
                // At the top (t = 0) the band is 0.22 of the half-width and 0.42 bright. At the
                // bottom row it is full width and full brightness.
                float width = Mathf.Lerp(0.22f, 1.0f, t), bright = Mathf.Lerp(0.42f, 1.0f, t);
                for (int x = 0; x < 32; x++)
                {
                    // A centre of 15.5 lies between pixels 15 and 16, so the band is symmetric and
                    // u reaches 1 at both edges.
                    float u = Mathf.Abs(x - core) / core;
                    if (u >= width) { img.SetPixel(x, y, new Color(1, 1, 1, 0)); continue; }
                    float a = Mathf.Pow(1.0f - u / width, 1.7f);
                    img.SetPixel(x, y, new Color(1, 1, 1, bright * a));
                }
            }
            beam = ImageTexture.CreateFromImage(img);
            return beam;
        }
        public static Texture2D Disc()
        {
            if (disc != null && GodotObject.IsInstanceValid(disc)) return disc;
            var img = Image.CreateEmpty(32, 32, false, Image.Format.Rgba8);
            float r = 15.5f;
            var c = new Vector2(r, r);
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float d = c.DistanceTo(new Vector2(x, y)) / r;
                    // The four centre pixels sit at d ≈ 0.046, which gives alpha ≈ 0.93. The
                    // corners, where d > 1, stay fully transparent.
                    float a = d >= 1f ? 0f : Mathf.Pow(1f - d, 1.6f);
                    img.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            disc = ImageTexture.CreateFromImage(img);
            return disc;
        }
    }
}
