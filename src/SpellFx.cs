using System;
using System.Collections.Generic;
using Godot;
using MirNext.Protocol;

namespace MirNext
{
    /// <summary>
    /// Maps spell ids to the clips that show them. The table is filled once in the static
    /// constructor and only read afterwards.
    /// </summary>
    public static class SpellFx
    {
        // Default cast pose hold, and the flight time a missile spends per cell.
        public const float CastSeconds = 0.5f;
        public const float TravelPerCell = 0.05f;

        /// <summary>
        /// Keyed by spell id. Add overwrites an existing key, so if an id were listed twice, the
        /// later entry would win.
        /// </summary>
        private static readonly Dictionary<int, SpellVisual> byId;

        /// <summary>
        /// Fallback indexes byId[31], [32], [35], [36], [37], [38], [39], [41], [43], [46] and [63]
        /// directly. Removing any of those entries would make Fallback throw KeyNotFoundException.
        /// </summary>
        static SpellFx()
        {
            byId = new Dictionary<int, SpellVisual>();
            Add(31, C(1,0,10,600), M(1,10,6,4),     C(1,170,10,600));          // FIREBALL
            Add(32, C(1,900,6,600));                                           // FIRE_WALL burst, thrown at the clicked ring
            Add(33, C(1,1560,10,600), null,         C(1,1570,10,1000));        // LIGHTNING_BOLT
            Add(34, C(1,400,10,600), M(1,410,6,4),  C(1,570,10,600));          // LAVA (FIREBALL2)
            // The stream clip spans 4 cells. The impact is null and ground is false.
            Add(35, C(1,920,10,600), null, null, false, C(1,930,6,500), 4);    // INFERNO_FIRE: 2 staff shots a cell apart
            Add(40, C(1,971,5,500,20));                                        // INCENERATION: rising desat pillars, no heat haze
            Add(36, C(2,20,3,300),   null,         C(2,10,5,400));            // ZEN_HEAVENLY: flare 20-22, thunder blooms 10-14
            Add(37, C(1,1590,10,600));                                         // TELEPORT: departs you, arrives at the tile
            Add(38, C(1,1650,10,600), null,        C(1,1660,10,1000), true);  // CHAIN_LIGHTNING: storm over the click, rebound on others
            Add(39, C(1,1620,10,600), null,        C(1,1631,6,720),  true);   // FIRE_BANG: charge at you, blast 1 above the caster
            Add(41, C(2,400,10,600), M(2,410,4,6),  C(2,570,8,600));           // ICEBALL (FIREBALL2 palette)
            Add(42, C(1,1680,10,600));                                         // REPULSION: blue shockwave on the caster, shove animated in
            Add(43, C(1,3880,10,600));                                         // MIRROR_IMAGE: glint when raised, fracture when it breaks
            Add(44, C(1,3920,10,600), null,        C(1,3930,15,1000));        // ICE_THRUST: column under the click
            Add(45, C(2,1040,7,600));                                          // FROST_COVER: cold sweep across the caster
            Add(46, C(1,3840,10,600), null,        C(1,3850,20,1300), true);  // FROST_MASS: dome on the click, 35-36 crack wave follows
            Add(47, C(2,130,6,600),  null,         C(2,140,10,600));          // VOLCANIC_FIST: palm-out, shock stamp on you
            Add(48, C(2,650,10,600));                                          // SWIFT_SHIFT: blur pull, arms held
            Add(49, C(2,910,23,1800));                                         // INDUCE_PARALYSIS: 16-foot freeze/crack/hold, plays once
            Add(50, C(2,1540,8,600));                                          // ICE_WIND: channel whirl, fog cone rides it
            Add(51, C(3,80,9,900));                                            // STORM: summon pose, 20-28 plays the storm, hold
            Add(52, C(2,1590,10,600));                                         // METALARM: dart on you, metal ring
            Add(55, C(3,590,10,600));                                          // THUNDER_STORM: summon pose, 6-9 becomes the aura
            Add(2,  C(1,1820,6,480,10));        // FIRE_BURST: cast = the render0 ground burst
            Add(3,  C(1,2190,6,480,10));        // FIRE_BALL (FireBall3 render4 giant slab)
            Add(4,  C(1,2560,6,480,10));        // FIRE_METEORITE (FireBall3 render8 meteor)
            Add(6,  C(2,220,6,480,20));         // JUDGEMENT_OF_HEAVEN (render7 starburst)
            Add(8,  C(1,3480,10,1000,10));      // SHOOT_LIGHTNING (Mons32 render7 ring residue, whole ring)
            Add(10, C(2,40,6,480,10));          // HEAVEN_AND_EARTH (MagicShotDB render1)
            Add(7,  C(2,990,10,600));           // IMMORTAL_FIRE core
            Add(9,  C(2,710,20,1200));          // GREAT_FOXTHING jolt
            Add(11, C(2,740,15,1500,20));       // GREAT_FOXTHING 30-34 + 55,60 roar
            Add(12, C(2,1520,10,600));          // ICE_PIKE (ICE_ARROW, not FROST_MASS)
            Add(13, C(2,1510,10,600));          // ICE_BLADE_SNOW
            Add(14, C(1,3480,10,1000,10));      // LINGER_AGONY (comet owns the hit)
            Add(15, C(2,1700,9,900,10));        // PIKEWAVE (render0 advancing wave)
            Add(16, C(3,200,8,800));            // AVALANCHE (render0 falling rocks)
            Add(17, C(3,550,17,2400));          // EARTH_WORM_SLASH (two sweeps held)
            Add(25, C(2,710,20,1200));          // SPIRIT_SWORD
            Add(26, C(2,1520,10,600));          // SPIRIT_SWORD_G
            Add(27, C(2,1510,10,600));          // SPIRIT_SWORD_G2
            Add(61, C(1,200,10,600), null,      C(1,370,10,800));   // VENOM_02: no heat shimmer, no disc
            Add(63, C(1,600,10,600), null,      C(1,770,10,1000));  // VENOM_CLOUD: no heat shimmer
            // No cast clip, so PoseSeconds falls back to CastSeconds. The missile still makes
            // StrikeDelay add travel time.
            Add(64, null,            M(1,1160,3,7),  C(1,1360,10,600));  // FIRE_DRAGON: 3-cell 16-row missile
            Add(65, C(1,1500,10,600));         // REFLES_GROUND
            Add(67, C(1,1520,10,600));         // FIRE_STROM: on the caster
            Add(68, null,           M(1,1160,3,7), C(1,1540,10,800), true);  // FIRE_TOTEM: 3-cell 16-row missile
            Add(69, null,           M(1,1160,3,7), C(1,1320,15,1200));       // HELL_FIRE (the billow rises 15 frames)
            Add(71, null,           M(1,1160,3,7), C(1,1340,15,1200));       // HELL_FIRE_O (on the walked tile)
            Add(72, C(2,190,6,600));           // UNDO_POISON
            Add(73, C(1,1380,10,600));         // FIRE_RING (wheel rises from the ground)
            Add(74, C(2,600,10,600));          // ECLIPSE_FIRE (beam channels, flash on click)
            Add(75, C(1,1790,10,600), null,    C(1,1800,10,1000), true);  // ICE_RING
            Add(77, C(2,160,15,1000));         // MASS_THRUST (mist chews, 20-29 burst)
            Add(78, C(2,0,10,600));            // BLESSED_WEAPON (blue flare rises)
            Add(85, C(3,200,8,800));           // METEOR_STORM
            // Cast and impact share the same frames (620, 10). Only the duration and the ground
            // flag differ.
            Add(86, C(3,620,10,600), null,     C(3,620,10,1200), true);  // STRONG_CANON_BALL (623 lands as a slam)
            Add(93, C(2,2140,6,600,10));       // DRAGON_BREATH wu10
            Add(95, C(2,2470,10,600));         // LIGHTNING_RING
            Add(97, C(2,2320,10,600));         // HEAVEN_FIRE_RING
            Add(98, C(2,2340,11,1100));        // MAGIC_ARROW
            Add(99, C(2,2490,10,1100,10));     // MAGIC_ARROW3 open
            Add(100, C(2,2380,10,600));        // STRONG_COLDWAVE (wide cyan cold burst around caster)
            Add(102, C(2,2440,16,1600));       // TUBAL_WAVE (rolling burst from caster)
            Add(103, C(2,2580,10,1000));       // RIGHT_CUT (wind discs begin)
            Add(105, C(2,2620,20,2000,20));    // ARRINGROUGU_20
            Add(106, C(3,680,25,1800));        // LUNA_FLOOD (water field holds)
        }

        public static bool TryGet(int id, out SpellVisual art) => byId.TryGetValue(id, out art);

        // World art for a landed cast: by spell id first (exact), then a kernel
        // fallback for ids without residue clips (art not on the licence list,
        // new content). null = pose only (melee/ranged swings, projectile pass).
        public static SpellVisual Resolve(CastResult result)
        {
            if (result == null) return null;
            // A plain projectile with no spell id shows no world art. This check runs before the
            // table lookup, so id 0 never reaches Fallback's light bolt.
            if (result.SpellId == 0 && (result.Kernel ?? "") == "projectile") return null;
            if (byId.TryGetValue(result.SpellId, out var art)) return art;
            // Null kernel, element and vfx become empty strings, so Fallback never sees null. With
            // all three empty it ends on the last return, byId[32].
            return Fallback(result.Kernel ?? "", result.Element ?? "", result.Vfx ?? "");
        }

        // The cast clip's own length, never shorter than half a second.
        public static float PoseSeconds(int spellId)
        {
            // Clips of 500 ms or less give 0.5 s. For example, a 1800 ms clip gives 1.8 s and a
            // 300 ms clip gives 0.5 s. Unknown ids and spells with no cast clip use CastSeconds.
            if (TryGet(spellId, out var visual) && visual.Cast != null && visual.Cast.LengthMs > 0)
                return Math.Max(0.5f, visual.Cast.LengthMs / 1000f);
            return CastSeconds;
        }

        // When the hit lands: after the pose, plus the flight time for a missile.
        public static float StrikeDelay(CastResult result)
        {
            // Everything below dereferences result, including through Travel.
            if (result == null) return CastSeconds;
            var art = Resolve(result);
            // A projectile kernel counts as a missile even when the art has no missile clip or
            // resolves to null.
            bool missile = art?.Missile != null || (result.Kernel ?? "") == "projectile";
            bool melee = (result.Kernel ?? "").StartsWith("melee");
            // The missile test comes first, so a missile wins over a melee kernel. The delay uses
            // CastSeconds, not PoseSeconds. Example: 8 cells gives 0.5 + 0.4 = 0.9 s.
            if (missile) return CastSeconds + Travel(result);
            // Melee skips the 0.5 s pose and lands at 0.4 s.
            if (melee) return 0.4f;
            return CastSeconds;
        }

        public static float Travel(CastResult result)
        {
            int dx = Math.Abs(result.TargetX - result.OriginX);
            int dy = Math.Abs(result.TargetY - result.OriginY);
            // Chebyshev distance, so a diagonal step costs one cell. It is at least 1, so zero
            // distance still takes 0.05 s. Example: dx 3, dy 7 gives 7 cells, 0.35 s.
            int cells = Math.Max(1, Math.Max(dx, dy));
            return Math.Max(TravelPerCell, cells * TravelPerCell);
        }

        // No art → nothing visual, except for the kernels whose whole identity is
        // art the client must show (a projectile with no modelled colour is still
        // a light bolt). Melee kernels get none.
        private static SpellVisual Fallback(string kernel, string element, string vfx)
        {
            // The order of these checks matters. Melee and arrow return null before any vfx match,
            // and kernel and vfx tests share one branch, so the first match wins.
            if (kernel.StartsWith("melee")) return null;
            if (vfx == "arrow") return null;
            if (kernel == "projectile" || vfx == "projectile") return element == "ice" ? byId[41] : byId[31];
            if (kernel == "stream" || vfx == "stream") return byId[35];
            if (kernel == "target_aoe" || vfx == "ground_burst")
                return element == "ice" ? byId[46] : element == "lightning" ? byId[36] : byId[38];
            if (kernel == "self_nova" || vfx == "nova") return byId[32];
            if (kernel == "teleport") return byId[37];
            if (vfx == "ground_persist") return byId[39];
            if (vfx == "aura" || kernel.StartsWith("buff") || kernel == "stance") return byId[43];
            // Poison is checked only after every kernel and vfx rule has failed.
            if (element == "poison") return byId[63];
            return byId[32];
        }

        /// <summary>
        /// dirStep defaults to 0. LengthMs is the clip's total length in milliseconds, not a per-frame
        /// time.
        /// </summary>
        private static MagicClip C(int lib, int start, int count, int ms, int dirStep = 0) =>
            new MagicClip { Lib = lib, Start = start, Count = count, LengthMs = ms, DirStep = dirStep };

        /// <summary>
        /// LengthMs grows with the frame count. For example, 6 frames gives 180 ms.
        /// </summary>
        private static MagicClip M(int lib, int start, int count, int skip) =>
            new MagicClip { Lib = lib, Start = start, Count = count, Skip = skip, Sixteen = true, LengthMs = 30 * count };   // 30 ms per missile frame

        /// <summary>
        /// The ground parameter is stored inverted, so the default false means ImpactOnTarget is
        /// true.
        /// </summary>
        private static void Add(int id, MagicClip cast = null, MagicClip missile = null, MagicClip impact = null,
            bool ground = false, MagicClip stream = null, int streamCells = 0) =>
            byId[id] = new SpellVisual
            {
                Cast = cast, Missile = missile, Impact = impact, Stream = stream,
                StreamCells = streamCells, ImpactOnTarget = !ground,
            };
    }
}
