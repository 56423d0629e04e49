/*
 * Builds and caches the colour and normal textures for a named flag, plus a material to show them.
 * Get first tries a PNG in CustomDir, resampled to 600x400. Otherwise it paints the matching entry
 * of All at double size and box-filters it down. Either way Finish applies the cloth pass and
 * fills a height array, which NormalMap turns into the second texture. Results are cached per name
 * and pole/hand variant until ClearCache runs or Unity destroys a texture. MakeMaterial finds a
 * lit shader once, keeps it in a static field, and sets whichever texture, colour and surface
 * properties that shader exposes.
 */
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace WelvaNex;

// Flag textures: real PNGs from CustomDir/<name>.png when present, otherwise a procedural
// flag bitmap at 600x400. Clean flat flag colours plus a subtle bump map.
internal static class FlagArt
{
    /// <summary>
    /// Folder that LoadPng searches for &lt;name&gt;.png. While it is null, Path.Combine throws;
    /// the exception is caught and logged, and every flag falls back to procedural art.
    /// </summary>
    public static string CustomDir;
    /// <summary>
    /// Pair returned by Get: the colour texture and its tangent-space normal map, both 600x400 and
    /// built from the same height field.
    /// </summary>
    public sealed class Art { public Texture2D Albedo; public Texture2D Normal; }
    /// <summary>
    /// Region labels spelled exactly as the second argument of the All entries, in the order their
    /// sections appear in the list.
    /// </summary>
    public static readonly string[] Regions =
        { "Europe", "Americas", "Middle East", "Asia", "Africa & Oceania" };

    /// <summary>
    /// Keyed by flag name plus "|pole" or "|hand", so the two variants of one flag are cached
    /// separately.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, Art> Cache = new();
    /// <summary>
    /// Shader picked by the first MakeMaterial call that finds one and reused by every later
    /// material; while none is found it stays null and the search runs again.
    /// </summary>
    private static Shader _shader;
    /// <summary>
    /// White and black values used as colours throughout All.
    /// </summary>
    private const uint Wt = 0xFFFFFF, Bk = 0x000000;

    /// <summary>
    /// Returns the cached art while both textures are alive; otherwise it rebuilds both and
    /// overwrites the entry. pole selects the variant with the hoist collar.
    /// </summary>
    public static Art Get(string name, bool pole)
    {
        // For example, Get("Japan", true) uses the key "Japan|pole".
        var key = name + (pole ? "|pole" : "|hand");
        if (Cache.TryGetValue(key, out var art)
            // Textures destroyed since caching compare equal to null and get rebuilt.
            && art.Albedo != null && art.Normal != null)
            return art;

        // One float per output pixel. Finish writes every entry, so if a PNG load fails after its
        // Finish pass, the Paint path still overwrites the whole array.
        var height = new float[OW * OH];   // for the normal map
        // A missing, undecodable or throwing PNG yields null and falls through to the painter;
        // both paths run Finish, so height is filled before NormalMap reads it.
        var albedo = LoadPng(name, pole, height) ?? Paint(name, pole, height);
        art = new Art { Albedo = albedo, Normal = NormalMap(height) };
        // Keeps the cached textures from being freed by Resources.UnloadUnusedAssets while nothing
        // but this cache refers to them.
        art.Albedo.hideFlags = HideFlags.DontUnloadUnusedAsset;
        art.Normal.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Cache[key] = art;
        return art;
    }

    /// <summary>
    /// Only drops references and destroys no textures, so callers still holding an Art keep
    /// working; the next Get for any key builds fresh textures.
    /// </summary>
    public static void ClearCache() => Cache.Clear();

    /// <summary>
    /// Output size of every texture made here, a 3:2 ratio; this is why the flag drawings divide
    /// horizontal lengths by 1.5 to get squares.
    /// </summary>
    private const int OW = 600, OH = 400;

    /// <summary>
    /// Draws the named entry of All at double resolution, downsamples it to 600x400 and applies the
    /// cloth pass. A name not in All stays the plain white fill, so it still yields a valid, shaded
    /// white flag.
    /// </summary>
    private static Texture2D Paint(string name, bool pole, float[] height)
    {
        const int W = OW, H = OH;
        var p = new Painter();
        // White ground first. Drawings that skip Fill, such as Japan, Finland and Israel, take
        // their white areas from it.
        p.Fill(Wt);
        FlagDef def = null;
        // Linear search by exact, case-sensitive name; if two entries share a name, the first one
        // wins.
        foreach (var d in All) if (d.Name == name) { def = d; break; }
        def?.Draw(p);

        // The painter works at twice the size; each output pixel averages a 2x2 block.
        var raw = new Color32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                // Painter rows are 2*W wide, so output (x, y) reads source pixels (2x, 2y), (2x+1,
                // 2y), (2x, 2y+1) and (2x+1, 2y+1).
                var a = p.Px[y * 2 * 2 * W + x * 2];
                var b = p.Px[y * 2 * 2 * W + x * 2 + 1];
                var c = p.Px[(y * 2 + 1) * 2 * W + x * 2];
                var d = p.Px[(y * 2 + 1) * 2 * W + x * 2 + 1];
                // Box filter: the four channel values are summed and shifted right by 2, i.e.
                // divided by 4 and truncated. Two white and two black samples give 510>>2 = 127.
                // Source alpha is ignored and the result is opaque.
                raw[y * W + x] = new Color32((byte)((a.r + b.r + c.r + d.r) >> 2),
                    (byte)((a.g + b.g + c.g + d.g) >> 2), (byte)((a.b + b.b + c.b + d.b) >> 2), 255);
            }

        // Shading runs after downsampling, so the one-pixel weave and hem patterns are not
        // averaged away.
        Finish(raw, W, H, pole, height);
        return ToTexture(raw, W, H);
    }

    /// <summary>
    /// Wraps the pixels in an RGBA32 texture with a full mip chain; Apply(true) uploads them and
    /// regenerates the mips from the top level.
    /// </summary>
    private static Texture2D ToTexture(Color32[] px, int w, int h)
    {
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, true);
        tex.SetPixels32(px);
        // Clamp stops filtering near a border from blending in texels from the opposite edge.
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 8;
        tex.Apply(true);
        return tex;
    }

    // Cloth shading pass: checker weave, hem, bead row and hoist collar — it also
    // produces the height field the normal map needs.

    private static void Finish(Color32[] px, int W, int H, bool pole, float[] height)
    {
        // Works in place on px (row-major, W per row) and writes height at the same index; both
        // arrays must hold W*H entries. Each pixel gets a shade factor and a height from weave,
        // jitter, hem and beads. On the pole variant the collar then replaces the first 22
        // columns. Finally the colour is desaturated and scaled by shade.
        const int hem = 7, beadRow = 4;     // darkened hem on every edge, beads on the row 4 pixels in
        // Hand flags get no collar; on pole flags, columns 0..21 are overwritten whatever artwork
        // lies under them.
        int hoist = pole ? 22 : 0;           // collar where the flag folds onto the hoist cord
        // Ring centres as fractions of H-1. With H = 400 they fall on rows 39.9, 199.5 and 359.1,
        // all at column 11, the middle of the collar.
        var rings = new[] { 0.1f, 0.5f, 0.9f }; // ring emblems down the hoist
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int i = y * W + x;
                // Height starts flat; the tone jitter below only touches shading.
                float shade = 1f, h = 0f;
                // Halving x and y gives a checkerboard of 2x2 cells: (0,0) and (1,1) are raised,
                // (2,0) is not. Raised cells are 3% lighter and 0.35 higher.
                bool raised = ((x >> 1) + (y >> 1)) % 2 == 0;
                shade *= raised ? 1.03f : 0.965f;
                h += raised ? 0.35f : 0f;

                // Per-pixel hash jitter of the tone.
                uint hh = (uint)(x * 73856093 ^ y * 19349663);
                // Integer mix of the coordinates that wraps on overflow under C#'s default
                // unchecked arithmetic. Its low byte scales shade between 0.985 and 1.015, so the
                // grain is fixed per pixel and repeats on every rebuild.
                hh ^= hh >> 13; hh *= 1540483477u; hh ^= hh >> 15;
                shade *= 0.985f + (hh & 255) / 255f * 0.03f;

                // Distance to the nearest border, so the hem frames all four edges: 0 on the
                // outermost row, 7 or more in the interior.
                int fromNearest = System.Math.Min(System.Math.Min(x, W - 1 - x),
                                                  System.Math.Min(y, H - 1 - y));
                // Rows 0..6 from any edge are 10% darker and 0.6 higher. Row 4 is inside the hem,
                // so beads get both adjustments: shade 0.9*0.72 = 0.648 and height 0.6-0.4 = 0.2.
                // (x+y)/3 alternates every three pixels, giving three-pixel beads with three-pixel
                // gaps.
                if (fromNearest < hem) { shade *= 0.9f; h += 0.6f; }
                // Dark beads along a row just inside the hem.
                if (fromNearest == beadRow && ((x + y) / 3) % 2 == 0) { shade *= 0.72f; h -= 0.4f; }

                // c starts as the artwork colour; the collar below may replace it, and shading
                // applies to whichever colour results.
                var c = px[i];
                if (hoist > 0 && x < hoist)
                {
                    // Hoist collar: cream ground with gold rings around dark centres.
                    c = new Color32(0xE8, 0xE2, 0xD2, 255);
                    // Columns 20 and 21, the last two before the artwork, form a seam 25% darker.
                    shade *= x >= hoist - 2 ? 0.75f : 1f; // half-seam along the fold
                    h += 0.8f;
                    // Every ring is tested, and a hit assigns shade and h outright, discarding the
                    // weave, jitter and hem values. Radii 4 to 7.5 are gold and under 4 is the
                    // dark core. On the gold, rows with y below the ring centre (dy < 0) get 0.15
                    // extra shade.
                    foreach (var hy in rings)
                    {
                        // dx is measured from x = 11 and dy from the ring's row. Pixel (11, 45) on
                        // the first ring has d = 5.1, so it lands in the gold band.
                        float dx = x - hoist * 0.5f, dy = y - hy * (H - 1);
                        float d = Mathf.Sqrt(dx * dx + dy * dy);
                        if (d < 7.5f && d >= 4f)      { c = new Color32(0xC4, 0xA0, 0x54, 255); shade = 0.9f + (dy < 0 ? 0.15f : 0f); h = 1.6f; }
                        else if (d < 4f)             { c = new Color32(0x28, 0x26, 0x22, 255); shade = 1f; h = -0.5f; }
                    }
                }

                // Cloth: pull the saturation toward grey and darken slightly.
                float lum = 0.299f * c.r + 0.587f * c.g + 0.114f * c.b;
                // Moves 12% toward the standard luma, then takes off 10%. Pure red 255,0,0 has
                // luma 76.2 and becomes 210, 8, 8 before shading. The largest possible value is
                // 229.5, so the byte casts cannot wrap.
                float rr = (c.r + (lum - c.r) * 0.12f) * 0.9f;
                float gg = (c.g + (lum - c.g) * 0.12f) * 0.9f;
                float bb = (c.b + (lum - c.b) * 0.12f) * 0.9f;

                // Shade can exceed 1 (weave 1.03 times jitter up to 1.015, or the 1.05 ring
                // highlight); Mul clamps that to 255 instead of wrapping.
                px[i] = new Color32(Mul((byte)rr, shade), Mul((byte)gg, shade),
                                    Mul((byte)bb, shade), 255);
                // Heights range from -0.5 at ring cores to 1.75 in the collar's hem. NormalMap
                // uses only differences between neighbours, so only the steps matter.
                height[i] = h;
            }
    }

    /// <summary>
    /// Scales a channel and clamps it to 0..255, and the cast then truncates: 100 * 1.03 stays 103,
    /// but 99 * 0.965 = 95.5 becomes 95.
    /// </summary>
    private static byte Mul(byte v, float s) => (byte)Mathf.Clamp(v * s, 0, 255);

    // Height field → tangent-space normals, with the normal's X repeated in alpha.
    private static Texture2D NormalMap(float[] height)
    {
        // Reads height as OW x OH, matching what Get allocates and Finish fills. Each pixel takes
        // central differences of its left/right and lower/upper neighbours. Indices are clamped at
        // the borders, so edge pixels use one-sided differences. The differences are scaled by
        // 1.6, (-dx, -dy, 1) is normalised, and each component is packed from -1..1 into 0..255.
        int W = OW, H = OH;
        var px = new Color32[W * H];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                float l = height[y * W + System.Math.Max(0, x - 1)];
                float r = height[y * W + System.Math.Min(W - 1, x + 1)];
                float d = height[System.Math.Max(0, y - 1) * W + x];
                float u = height[System.Math.Min(H - 1, y + 1) * W + x];
                // On flat ground this packs (0,0,1) as bytes 127, 127, 255. At a hem step where r
                // - l = 0.6, nx = -0.96 and the length is 1.386, so nx becomes -0.693 and packs to
                // 39.
                float nx = -(r - l) * 1.6f, ny = -(u - d) * 1.6f, nz = 1f;
                float len = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                nx /= len; ny /= len; nz /= len;
                byte xN = (byte)((nx * 0.5f + 0.5f) * 255), yN = (byte)((ny * 0.5f + 0.5f) * 255);
                byte zN = (byte)((nz * 0.5f + 0.5f) * 255);
                // DXT5nm layout: normal X also rides in .a.
                px[y * W + x] = new Color32(xN, yN, zN, xN);
            }
        // The fifth argument marks the data as linear, so the packed vectors are not
        // sRGB-converted when sampled.
        var tex = new Texture2D(W, H, TextureFormat.RGBA32, true, true);
        tex.SetPixels32(px);
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 8;
        tex.Apply(true);
        return tex;
    }

    // Real flag art off disk — procedural drawing is the fallback. Any size in, resampled
    // to 600x400, then the same shading/bead pass as the built-ins.
    private static Texture2D LoadPng(string name, bool pole, float[] height)
    {
        // Returns null when the file is missing, decoding fails, or anything throws (logged as a
        // warning); the caller then paints instead. The image is stretched to 600x400 whatever its
        // size or aspect ratio.
        Texture2D src = null;
        try
        {
            var path = System.IO.Path.Combine(CustomDir, name + ".png");
            if (!System.IO.File.Exists(path)) return null;
            // A 2x2 placeholder that LoadImage resizes to the image's own dimensions; its false
            // argument keeps the pixels readable for GetPixelBilinear.
            src = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(src, System.IO.File.ReadAllBytes(path), false))
                return null;

            const int W = OW, H = OH;
            var px = new Color32[W * H];
            // Samples at pixel centres with bilinear filtering: column 0 reads u = 0.00083 and
            // column 599 reads u = 0.99917, so the source is covered edge to edge.
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    px[y * W + x] = src.GetPixelBilinear((x + 0.5f) / W, (y + 0.5f) / H);
            Finish(px, W, H, pole, height);
            return ToTexture(px, W, H);
        }
        catch (System.Exception e)
        {
            // Also reached when CustomDir is null; the message is logged only while the mod
            // instance exists.
            FlagMod.Instance?.LoggerInstance.Warning($"Couldn't load {name}.png: {e.Message}");
            return null;
        }
        finally
        {
            // The temporary source is no longer needed once resampled, or once loading failed.
            if (src != null) UnityEngine.Object.Destroy(src);
        }
    }

    /// <summary>
    /// Builds a new material on every call, using the cached shader. Properties are set only when
    /// the shader declares them, under both URP names (_BaseMap, _BaseColor, _Smoothness) and
    /// built-in names (_MainTex, _Color, _Glossiness). A null tex or normal is left unassigned.
    /// </summary>
    public static Material MakeMaterial(Color color, Texture2D tex, Texture2D normal,
        float metallic, float smoothness)
    {
        if (_shader == null)
        {
            // Tries the names in ShaderNames order and stops at the first one Shader.Find
            // resolves.
            foreach (var n in ShaderNames)
            {
                _shader = Shader.Find(n);
                if (_shader != null) break;
            }
            if (_shader == null)
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Fallback: borrow the shader of a loaded material whose shader name contains
                    // "Lit", but neither "Unlit" nor "Particle", and which has _BaseMap. The first
                    // match in FindObjectsOfTypeAll order wins.
                    if (m == null || m.shader == null) continue;
                    var sn = m.shader.name;
                    if (sn.Contains("Lit") && !sn.Contains("Unlit") && !sn.Contains("Particle")
                        && m.HasProperty("_BaseMap")) { _shader = m.shader; break; }
                }
            // Logged once per search, so a failed search logs again on each later call.
            FlagMod.Instance?.LoggerInstance.Msg("Flag material: " + (_shader != null ? _shader.name : "none found"));
        }

        // Kept loaded like the cached textures; instancing lets renderers that share the material
        // draw in instanced batches.
        var mat = new Material(_shader) { hideFlags = HideFlags.DontUnloadUnusedAsset };
        mat.enableInstancing = true;

        // 2000 is Unity's Geometry queue.
        mat.renderQueue = 2000; // opaque
        if (tex != null)
        {
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
        }
        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
        if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
        if (normal != null && mat.HasProperty("_BumpMap"))
        {
            mat.SetTexture("_BumpMap", normal);
            if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 0.8f);
            // The keyword selects the shader variant that samples _BumpMap.
            mat.EnableKeyword("_NORMALMAP");
        }
        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);
        return mat;
    }

    /// <summary>
    /// Preferred shaders, most specific first; for any shader not in the build, Shader.Find returns
    /// null and the next name is tried.
    /// </summary>
    private static readonly string[] ShaderNames =
    {
        "Universal Render Pipeline/Lit (PBR Workflow)",
        "Universal Render Pipeline/Lit",
        "Universal Render Pipeline/Simple Lit",
    };

    // ------------------------------------------------------------------
    // Flag art — coordinates are normalized (0..1), and everything is ratio
    // geometry so proportions hold at any texture size.
    // ------------------------------------------------------------------

    public static readonly System.Collections.Generic.List<FlagDef> All = new()
    {
        // ----------------------------------------------------------------- Europe
        new("Ukraine", "Europe", p => p.HStripes(new uint[] { 0x0057B7, 0xFFD700 })),
        new("United Kingdom", "Europe", p => p.UnionJack(0, 0, 1, 1)),
        new("France", "Europe", p => p.VStripes(new uint[] { 0x0055A4, Wt, 0xEF4135 })),
        new("Germany", "Europe", p => p.HStripes(new uint[] { 0x000000, 0xDD0000, 0xFFCE00 })),
        new("Italy", "Europe", p => p.VStripes(new uint[] { 0x009246, Wt, 0xCE2B37 })),
        new("Spain", "Europe", p => p.HBands(new[] { 1, 2, 1 }, new uint[] { 0xAA151B, 0xF1BF00, 0xAA151B })),
        new("Poland", "Europe", p => p.HStripes(new uint[] { Wt, 0xDC143C })),
        new("Netherlands", "Europe", p => p.HStripes(new uint[] { 0xAE1C28, Wt, 0x21468B })),
        new("Belgium", "Europe", p => p.VStripes(new uint[] { 0x000000, 0xFDDA24, 0xEF3340 })),
        new("Ireland", "Europe", p => p.VStripes(new uint[] { 0x169B62, Wt, 0xFF883E })),
        new("Sweden", "Europe", p => { p.Fill(0x006AA7); p.Nordic(0.375f, 0.20f, 0xFECC00); }),
        new("Norway", "Europe", p => { p.Fill(0xBA0C2F);
            // A white cross, then a blue one with the same first argument and half the second,
            // leaving white edging; Iceland repeats this in its own colours.
            p.Nordic(0.364f, 0.25f, Wt); p.Nordic(0.364f, 0.125f, 0x00205B); }),
        new("Finland", "Europe", p => p.Nordic(0.361f, 0.273f, 0x002F6C)),
        new("Denmark", "Europe", p => { p.Fill(0xC8102E); p.Nordic(0.378f, 0.143f, Wt); }),
        new("Iceland", "Europe", p => { p.Fill(0x02529C); p.Nordic(0.36f, 0.222f, Wt);
            p.Nordic(0.36f, 0.111f, 0xDC1E35); }),
        new("Switzerland", "Europe", p => { p.Fill(0xDA291C);
            // Vertical arm 0.1333 wide by 0.6 tall, horizontal arm 0.4 wide by 0.2 tall. At
            // 600x400 both are 80 pixels thick, since 0.1333*600 = 0.2*400.
            p.Rect(0.43333334f, 0.20f, 0.56666666f, 0.80f, Wt); p.Rect(0.30f, 0.40f, 0.70f, 0.60f, Wt); }),
        new("Austria", "Europe", p => p.HStripes(new uint[] { 0xC8102E, Wt, 0xC8102E })),
        new("Greece", "Europe", p =>
        {
            // Nine equal stripes of 1/9. The canton spans five of them (sq = 5/9) and is sq/1.5 =
            // 0.370 wide, which makes it square on the 3:2 texture.
            p.HStripes(new uint[] { 0x0D5EAF, Wt, 0x0D5EAF, Wt, 0x0D5EAF, Wt, 0x0D5EAF, Wt, 0x0D5EAF });
            float sq = 5f / 9f;
            float stripe = 1f / 9f;
            p.Rect(0f, 0f, sq / 1.5f, sq, 0x0D5EAF);
            p.Rect(0f, 2 * stripe, sq / 1.5f, 3 * stripe, Wt);
            // The horizontal bar covers stripe 2 (v 0.222..0.333). The vertical bar divides the
            // same bounds by 1.5 (u 0.148..0.222), which gives the same 44-pixel thickness.
            p.Rect(2 * stripe / 1.5f, 0f, 3 * stripe / 1.5f, sq, Wt);
        }),
        new("Portugal", "Europe", p =>
        {
            // Green takes 0.4 and red the remaining 0.6; the ring is centred on the 0.4 boundary,
            // and each later call paints over what is under it.
            p.Rect(0f, 0f, 0.4f, 1f, 0x006600);
            p.Rect(0.4f, 0f, 1f, 1f, 0xFF0000);
            p.Ring(0.4f, 0.5f, 0.15f, 0.20f, 0xFFE000);
            float shield = 0.6f; // inside the armillary's bite so it stays on red
            p.Bar(shield, 0.5f, 0.20f, 0.16f, 90f, 0xFF0000);
            p.Bar(shield, 0.5f, 0.13f, 0.10f, 90f, Wt);
        }),
        new("Russia", "Europe", p => p.HStripes(new uint[] { Wt, 0x0039A6, 0xD52B1E })),
        new("Czechia", "Europe", p => { p.HStripes(new uint[] { Wt, 0xD7141A }); p.Tri(0.5f, 0x11457E); }),
        new("Estonia", "Europe", p => p.HStripes(new uint[] { 0x0072CE, 0x000000, Wt })),
        new("Latvia", "Europe", p => p.HBands(new[] { 2, 1, 2 }, new uint[] { 0x9E3039, Wt, 0x9E3039 })),
        new("Lithuania", "Europe", p => p.HStripes(new uint[] { 0xFDB913, 0x006A44, 0xC1272D })),
        new("Romania", "Europe", p => p.VStripes(new uint[] { 0x002B7F, 0xFCD116, 0xCE1126 })),
        new("Hungary", "Europe", p => p.HStripes(new uint[] { 0xCE2939, Wt, 0x477050 })),
        new("Bulgaria", "Europe", p => p.HStripes(new uint[] { Wt, 0x00966E, 0xD62612 })),

        // Georgia — red cross with four crosslets.
        new("Georgia", "Europe", p =>
        {
            // The cross is centred at 0.5. Crosslets sit at u = 13/60 ≈ 0.217 and 0.783, v = 0.2
            // and 0.8, one in each quarter.
            p.Nordic(0.5f, 0.20f, 0xFF0000);
            float t = 13f / 60f;
            foreach (float bx in new[] { t, 1f - t })
                foreach (float by in new[] { 0.20f, 0.80f })
                {
                    // Each crosslet is two rectangles: a vertical one 0.04 wide by 0.2 tall and a
                    // horizontal one 2/15 ≈ 0.133 wide by 0.06 tall.
                    p.Rect(bx - 0.02f, by - 0.10f, bx + 0.02f, by + 0.10f, 0xFF0000);
                    p.Rect(bx - 1f / 15f, by - 0.03f, bx + 1f / 15f, by + 0.03f, 0xFF0000);
                }
        }),

        // -------------------------------------------------------------- Americas
        new("United States", "Americas", p =>
        {
            // Thirteen stripes of 1/13, even indices red, so both the first and the last stripe
            // are red.
            for (int i = 0; i < 13; i++)
                p.Rect(0, i / 13f, 1, (i + 1) / 13f, i % 2 == 0 ? 0xB22234u : Wt);
            // Canton 0.4 wide and 7/13 tall, covering seven stripes.
            float cw = 0.4f, ch = 7f / 13f;
            p.Rect(0, 0, cw, ch, 0x3C3B6E);
            for (int r = 0; r < 9; r++)
            {
                // Nine rows alternating 6 and 5 stars, 5*6 + 4*5 = 50 in all.
                int n = r % 2 == 0 ? 6 : 5;
                for (int c = 0; c < n; c++)
                {
                    // Columns fall on twelfths of the canton width: even rows use odd twelfths (u
                    // 0.033..0.367) and odd rows even twelfths (0.067..0.333), so the rows
                    // interleave. Rows sit at tenths of the canton height, v 0.054..0.485.
                    float x = (r % 2 == 0 ? 2 * c + 1 : 2 * c + 2) * cw / 12f;
                    p.Star(x, (r + 1) * ch / 10f, 0.031f, Wt);
                }
            }
        }),
        new("Canada", "Americas", p =>
        {
            // Weights 1,2,1 make each red band a quarter of the width and the centre band a half.
            p.VBands(new[] { 1, 2, 1 }, new uint[] { 0xD80621, Wt, 0xD80621 });
            // Maple leaf outline, scaled by s and centred on the white band.
            const float s = 0.62f, cx = 0.75f;
            float[] mp =
            {
                -0.03f, -0.48f,   0.03f, -0.48f,   0.03f, -0.22f,   0.38f, -0.28f,
                 0.30f, -0.16f,   0.48f,  0.05f,   0.36f,  0.08f,   0.40f,  0.20f,
                 0.22f,  0.12f,   0.24f,  0.30f,   0.10f,  0.24f,   0.00f,  0.48f,
                -0.10f,  0.24f,  -0.24f,  0.30f,  -0.22f,  0.12f,  -0.40f,  0.20f,
                -0.36f,  0.08f,  -0.48f,  0.05f,  -0.30f, -0.16f,  -0.38f, -0.28f,
                -0.03f, -0.22f,
            };
            // Each (x, y) pair becomes (cx + x*s, 0.5 - y*s), flipping y; the first pair (-0.03,
            // -0.48) maps to (0.731, 0.798). The 42 numbers give Poly 21 points.
            var outline = new Vector2[mp.Length / 2];
            for (int k = 0; k < outline.Length; k++)
                outline[k] = new Vector2(cx + mp[k * 2] * s, 0.5f - mp[k * 2 + 1] * s);
            p.Poly(outline, 0xD80621);
        }),
        new("Mexico", "Americas", p =>
        {
            p.VStripes(new uint[] { 0x006847, Wt, 0xCE1126 });
            p.Ring(0.5f, 0.52f, 0.11f, 0.13f, 0x006847);
            p.Circle(0.5f, 0.5f, 0.10f, 0x8C5A2B);
        }),

        new("Brazil", "Americas", p =>
        {
            p.Fill(0x009C3B);
            // Rhombus with vertices at u 0.085 and 0.915 on v = 0.5 and at v 0.12 and 0.88 on u =
            // 0.5.
            p.PolyF(0xFFDF00, 0.085f, 0.5f, 0.5f, 0.12f, 0.915f, 0.5f, 0.5f, 0.88f);
            p.Circle(0.5f, 0.5f, 0.245f, 0x002776);
            // White banner: an arc band clipped to the blue disc.
            float cu = 0.75f, ou = cu - 0.2f, ov = 1.05f;
            p.Shape((u, v) =>
            {
                float d = (u - cu) * (u - cu) + (v - 0.5f) * (v - 0.5f);
                float so = (u - ou) * (u - ou) + (v - ov) * (v - ov);
                // 0.0600250 is 0.245 squared, so the band stays within radius 0.245 of (cu, 0.5);
                // the arc is the ring between radii 0.56 and 0.61 around (0.55, 1.05).
                return d <= 0.0600250f && so >= 0.56f * 0.56f && so <= 0.61f * 0.61f;
            }, Wt, cu - 0.25f, 0.25f, cu + 0.25f, 0.75f);
        }),

        new("Argentina", "Americas", p =>
        {
            p.HStripes(new uint[] { 0x74ACDF, Wt, 0x74ACDF });
            // A 16-point star under a disc of radius 0.07 gives a rayed sun.
            p.Star(0.5f, 0.5f, 0.14f, 0xF6B40E, 0f, 16, 0.6f);
            p.Circle(0.5f, 0.5f, 0.07f, 0xF6B40E);
        }),
        new("Colombia", "Americas", p => p.HBands(new[] { 2, 1, 1 }, new uint[] { 0xFCD116, 0x003893, 0xCE1126 })),

        new("Chile", "Americas", p =>
        {
            // Only the lower half and the blue canton are painted; the white upper half comes from
            // Paint's base fill.
            p.Rect(0, 0.5f, 1, 1, 0xD52B1E);
            p.Rect(0, 0f, 1f / 3f, 0.5f, 0x0039A6);
            p.Star(1f / 6f, 0.25f, 0.10f, Wt);
        }),
        new("Cuba", "Americas", p => { p.HStripes(new uint[] { 0x002A8F, Wt, 0x002A8F, Wt, 0x002A8F });
            // The star sits at a third of Tri's 0.577, about 0.192; Puerto Rico and the
            // Philippines reuse these numbers.
            p.Tri(0.577f, 0xCF142B);
            p.Star(0.577f / 3f, 0.5f, 0.13f, Wt); }),
        new("Puerto Rico", "Americas", p => { p.HStripes(new uint[] { 0xED0000, Wt, 0xED0000, Wt, 0xED0000 });
            p.Tri(0.577f, 0x0050F0);
            p.Star(0.577f / 3f, 0.5f, 0.13f, Wt); }),

        new("Jamaica", "Americas", p =>
        {
            p.Fill(0x009B3A);
            // Black triangles on the hoist and fly meet at the centre; the two yellow diagonals of
            // width 0.16 are drawn over their edges afterwards.
            p.PolyF(Bk, 0f, 0f, 0.5f, 0.5f, 0f, 1f);
            p.PolyF(Bk, 1f, 0f, 0.5f, 0.5f, 1f, 1f);
            float d = 0.16f;
            p.Line(0f, 0f, 1f, 1f, d, 0xFED100);
            p.Line(0f, 1f, 1f, 0f, d, 0xFED100);
        }),

        // --------------------------------------------------------- Middle East
        // Iraq — the Takbir in green kufic on the white band.
        new("Iraq", "Middle East", p =>
        {
            // Three equal stripes put the white band at v 0.333..0.667, and the script box
            // 0.375..0.625 sits inside it.
            p.HStripes(new uint[] { 0xCE1126, Wt, Bk });
            const float bx0 = 0.30f, bx1 = 0.70f, by0 = 0.375f, by1 = 0.625f;
            // bg maps box-local 0..1 coordinates to u 0.30..0.70, v 0.375..0.625; bg(0.93, 0.02,
            // 0.98, 0.84) paints u 0.672..0.692, v 0.380..0.585.
            void bg(float x0, float y0, float x1, float y1)
            { p.Rect(bx0 + x0 * (bx1 - bx0), by0 + y0 * (by1 - by0), bx0 + x1 * (bx1 - bx0),
                by0 + y1 * (by1 - by0), 0x007A3D); }
            // white band (0.375..0.625 -> mapped by x0=0.30,x1=0.70): three near-verticals
            bg(0.93f, 0.02f, 0.98f, 0.84f);   // alif  A
            bg(0.82f, 0.02f, 0.87f, 0.84f);   // lam   A/L
            bg(0.71f, 0.02f, 0.76f, 0.84f);   // lam   A/L
            // lower bowl (kaf) and link into the second lam
            bg(0.53f, 0.72f, 0.87f, 0.84f);
            bg(0.53f, 0.40f, 0.58f, 0.84f);
            bg(0.63f, 0.40f, 0.68f, 0.84f);
            bg(0.53f, 0.40f, 0.68f, 0.50f);
            bg(0.44f, 0.02f, 0.49f, 0.84f);   // second lam A/L
            // ba'   B
            bg(0.33f, 0.10f, 0.38f, 0.84f);
            bg(0.24f, 0.10f, 0.38f, 0.20f);

            bg(0.10f, 0.72f, 0.38f, 0.84f);
            bg(0.20f, 0.50f, 0.25f, 0.84f);
            bg(0.20f, 0.92f, 0.25f, 1f);
            // qaf  Q
            p.PolyF(0x007A3D, bx0 + 0.10f * (bx1 - bx0), by0 + 0.72f * (by1 - by0),
                   bx0 + 0.15f * (bx1 - bx0), by0 + 0.72f * (by1 - by0),
                   bx0 + 0.07f * (bx1 - bx0), by0 + 1.02f * (by1 - by0),
                   bx0 + 0.02f * (bx1 - bx0), by0 + 1.02f * (by1 - by0));
        }),
        new("Iran", "Middle East", p =>
        {
            p.HStripes(new uint[] { 0x239F40, Wt, 0xDA0000 });
            // Crescent x offsets of +0.035 and -0.035 mirror each other about u = 0.5.
            p.Crescent(0.5f, 0.5f, 0.11f, 0.035f, 0f, 0.10f, 0xDA0000);
            p.Crescent(0.5f, 0.5f, 0.11f, -0.035f, 0f, 0.10f, 0xDA0000);
            p.Bar(0.75f, 0.49f, 0.20f, 0.018f, 90f, 0xDA0000);
        }),
        new("Syria", "Middle East", p =>
        {
            p.HStripes(new uint[] { 0x007A3D, Wt, Bk });
            // Three stars at u 0.3, 0.5 and 0.7 on the middle band.
            foreach (float x in new[] { 0.3f, 0.5f, 0.7f }) p.Star(x, 0.5f, 0.11f, 0xCE1126);
        }),
        new("Palestine", "Middle East", p =>
        {
            p.HStripes(new uint[] { Bk, Wt, 0x007A3D });
            p.Tri(1f / 3, 0xCE1126);
        }),
        new("Israel", "Middle East", p =>
        {
            // Stripes at v 0.10..0.25 and 0.75..0.90, with white elsewhere from the base fill. Two
            // outlines rotated 0 and 180 degrees overlap into a six-pointed star.
            p.Rect(0, 0.10f, 1, 0.25f, 0x0038B8);
            p.Rect(0, 0.75f, 1, 0.9f, 0x0038B8);
            float r = 0.17f;
            p.TriOutline(0.5f, 0.5f, r, 0f, 0.028f, 0x0038B8);
            p.TriOutline(0.5f, 0.5f, r, 180f, 0.028f, 0x0038B8);
        }),
        // Seven-pointed star in the red hoist triangle.
        new("Jordan", "Middle East", p =>
        {
            p.HStripes(new uint[] { Bk, Wt, 0x007A3D });
            p.Tri(0.5f, 0xCE1126);
            p.Star(0.17f, 0.5f, 0.07f, Wt, 0, 7, 0.5f);
        }),
        new("Lebanon", "Middle East", p =>
        {
            p.HBands(new[] { 1, 2, 1 }, new uint[] { 0xED1C24, Wt, 0xED1C24 });
            // Cedar: four stacked tiers on a trunk.
            for (int t = 0; t < 4; t++)
            {
                // Tier tops step by 0.08 from v 0.29 to 0.53 and each tier is 0.12 tall, so they
                // overlap; half-widths, divided by 1.5 for the 3:2 texture, run 0.04, 0.06, 0.08,
                // 0.10.
                float ty0 = 0.29f + t * 0.08f, ty1 = ty0 + 0.12f;
                float hw = (0.06f + t * 0.03f) / 1.5f;
                p.PolyF(0x00A651, 0.5f, ty0, 0.5f + hw, ty1, 0.5f - hw, ty1);
            }
            p.Rect(0.49f, 0.65f, 0.51f, 0.72f, 0x00A651);
        }),
        new("Kuwait", "Middle East", p =>
        {
            p.HStripes(new uint[] { 0x007A3D, Wt, 0xCE1126 });
            // Trapezoid 0.25 wide, tapering from the full hoist to the middle stripe's edges at v
            // 1/3 and 2/3.
            p.PolyF(Bk, 0f, 0f, 0.25f, 1f / 3, 0.25f, 2f / 3, 0f, 1f);
        }),
        new("UAE", "Middle East", p =>
        {
            // Green and black start at u 0.25, leaving the hoist to the red bar; the middle third
            // stays white from the base fill.
            p.Rect(0.25f, 0, 1f, 1f / 3, 0x00732F);
            p.Rect(0.25f, 2f / 3, 1f, 1f, Bk);
            p.Rect(0, 0, 0.25f, 1f, 0xFF0000);
        }),

        // Qatar and Bahrain — serrated white hoist.
        new("Qatar", "Middle East", p =>
        {
            p.Serrated(0x8D1B3D, Wt, 9, 0.27f, 0.35f);
        }),
        new("Bahrain", "Middle East", p =>
        {
            p.Serrated(0xCE1126, Wt, 5, 0.25f, 0.34f);
        }),

        // Turkey — crescent and star.
        new("Turkey", "Middle East", p =>
        {
            p.Fill(0xE30A17);
            // The crescent offset is a quarter of its 0.25 radius, 0.0625; Algeria uses the same
            // numbers.
            p.Crescent(1f / 3, 0.5f, 0.25f, 0.25f * 0.25f, 0, 0.2f, Wt);
            p.Star(0.55333334f, 0.5f, 0.125f, Wt, 90f);
        }),
        new("Egypt", "Middle East", p =>
        {
            p.HStripes(new uint[] { 0xCE1126, Wt, Bk });
            p.Ellipse(0.5f, 0.5f, 0.06f, 0.055f * 2, 0xC09300);
        }),
        new("Yemen", "Middle East", p => p.HStripes(new uint[] { 0xCE1126, Wt, Bk })),
        new("Kurdistan", "Middle East", p =>
        {
            p.HStripes(new uint[] { 0xED2024, Wt, 0x278E43 });
            p.Star(0.5f, 0.5f, 0.15f, 0xFEBD11, 0f, 21, 0.65f);
            p.Circle(0.5f, 0.5f, 0.09f, 0xFEBD11);
        }),

        // --------------------------------------------------------------- Asia
        new("Japan", "Asia", p => p.Circle(0.5f, 0.5f, 0.3f, 0xBC002D)),
        new("China", "Asia", p =>
        {
            p.Fill(0xEE1C25);
            p.Star(1f / 6, 0.25f, 0.15f, 0xFFDE00);
            // Small stars are given on a 30 by 20 grid and divided down, so (10, 2) lands at
            // (0.333, 0.1). Each is turned toward the large star at (1/6, 0.25), which is (5, 5)
            // on that grid.
            foreach (var (x, y) in new[] { (10f, 2f), (12f, 4f), (12f, 7f), (10f, 9f) })
                p.StarToward(x / 30f, y / 20f, 0.05f, 0xFFDE00, 1f / 6, 0.25f);
        }),
        new("South Korea", "Asia", p =>
        {
            // Taeguk: red and blue halves split by two half-radius discs, tilted along the diagonal.
            float r = 0.25f, cu = 0.75f, ang = Mathf.Atan2(0.5f, 0.75f);
            // ang is the slope of the 0.75 by 0.5 diagonal, about 33.7 degrees. Rotating (dx, dy)
            // by it gives X along that diagonal and Y across it.
            float ca = Mathf.Cos(ang), sa = Mathf.Sin(ang);
            p.Shape((u, v) =>
            {
                float dx = u - cu, dy = v - 0.5f;
                if (dx * dx + dy * dy > r * r) return false;
                float X = dx * ca + dy * sa, Y = -dx * sa + dy * ca;
                // Red is the Y < 0 half, plus the small disc at X = -r/2 and minus the one at X =
                // +r/2. The blue test is its exact complement inside radius r, so the two fill the
                // disc without gap or overlap; the small discs only touch.
                if ((X + r / 2) * (X + r / 2) + Y * Y <= r * r / 4) return true;
                if ((X - r / 2) * (X - r / 2) + Y * Y <= r * r / 4) return false;
                return Y < 0;
            }, 0xCD2E3A, cu - r, 0.5f - r, cu + r, 0.5f + r);
            p.Shape((u, v) =>
            {
                float dx = u - cu, dy = v - 0.5f;
                if (dx * dx + dy * dy > r * r) return false;
                float X = dx * ca + dy * sa, Y = -dx * sa + dy * ca;
                if ((X + r / 2) * (X + r / 2) + Y * Y <= r * r / 4) return false;
                if ((X - r / 2) * (X - r / 2) + Y * Y <= r * r / 4) return true;
                return Y >= 0;
            }, 0x0047A0, cu - r, 0.5f - r, cu + r, 0.5f + r);
            // Trigrams: three bars each, solid or split in the middle.
            float off = 0.458f, len = 0.25f;
            // Bars are 1/24 thick and 0.0625 apart along each direction, with the middle bar at
            // distance 0.458 from the disc centre.
            float th = 1f / 24f, gap = 1f / 48f, step = 0.0625f;
            void line(float dirU, float dirV, bool[] solid)
            {
                float cx = cu + dirU * off, cy = 0.5f + dirV * off;
                // Adding 90 degrees to the direction angle lays each bar across its direction.
                float deg = Mathf.Atan2(dirV, dirU) * Mathf.Rad2Deg + 90f;
                float nx = -dirV, ny = dirU;
                for (int n = 0; n < 3; n++)
                {
                    float o = (n - 1) * step;
                    float bx = cx + dirU * o, by = cy + dirV * o;
                    if (solid[n]) p.Bar(bx, by, len, th, deg, Bk);
                    else
                    {
                        // A split bar becomes two segments of (0.25 - 1/48)/2 ≈ 0.115 centred
                        // ±0.068 along the normal, leaving exactly 1/48 between them.
                        float seg = (len - gap) / 2, step2 = gap / 2 + seg / 2;
                        p.Bar(bx + nx * step2, by + ny * step2, seg, th, deg, Bk);
                        p.Bar(bx - nx * step2, by - ny * step2, seg, th, deg, Bk);
                    }
                }
            }
            // The four calls put all-solid, all-broken, middle-solid and middle-broken trigrams on
            // the four diagonal directions.
            float du = 0.8324084f, dv = 0.554939f;
            line(-du, -dv, new[] { true, true, true });
            line(du, dv, new[] { false, false, false });
            line(du, -dv, new[] { false, true, false });
            line(-du, dv, new[] { true, false, true });
        }),
        new("India", "Asia", p =>
        {
            p.HStripes(new uint[] { 0xFF9933, Wt, 0x138808 });
            float cu = 0.75f;
            p.Ring(0.5f, 0.5f, 0.12f, 0.14f, 0x000080);
            // 24 spokes at 15-degree steps (PI/12), each 0.125 long, radiating from (cu, 0.5).
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI / 12f;
                p.LineU(cu, 0.5f, cu + Mathf.Cos(a) * 0.125f, 0.5f + Mathf.Sin(a) * 0.125f,
                    0.009f, 0x000080);
            }
            p.Circle(0.5f, 0.5f, 0.025f, 0x000080);
        }),
        new("Pakistan", "Asia", p =>
        {
            // Green starts at u 0.25, so the white hoist quarter comes from the base fill.
            p.Rect(0.25f, 0, 1, 1, 0x01411C);
            p.Crescent(0.625f, 0.5f, 0.30f, 0.07f, -0.07f, 0.27f, Wt);
            p.Star(0.7316667f, 0.37f, 0.10f, Wt, -45f);
        }),
        new("Bangladesh", "Asia", p => { p.Fill(0x006A4E); p.Circle(0.45f, 0.5f, 0.2f, 0xF42A41); }),
        new("Vietnam", "Asia", p => { p.Fill(0xDA251D); p.Star(0.5f, 0.5f, 0.3f, 0xFFFF00); }),
        new("Philippines", "Asia", p =>
        {
            p.HStripes(new uint[] { 0x0038A8, 0xCE1126 });
            p.Tri(0.577f, Wt);
            // Eight-point sun at the same 0.192 as Cuba's star, with small stars at (0.045, 0.1)
            // and (0.045, 0.9).
            p.Star(0.577f / 3f, 0.5f, 0.12f, 0xFCD116, 0, 8, 0.45f);
            p.Circle(0.577f / 3f, 0.5f, 0.06f, 0xFCD116);
            p.Star(0.045f, 0.1f, 0.04f, 0xFCD116);
            p.Star(0.045f, 0.9f, 0.04f, 0xFCD116);
            p.Star(0.5f, 0.5f, 0.04f, 0xFCD116, 90f);
        }),
        new("Indonesia", "Asia", p => p.HStripes(new uint[] { 0xFF0000, Wt })),
        new("Thailand", "Asia", p =>
        {
            // Weights 1,1,2,1,1 total 6, so the central band is 2/6 = 1/3 of the height and each
            // other band 1/6.
            p.HBands(new[] { 1, 1, 2, 1, 1 },
                new uint[] { 0xA51931, 0xF4F5F8, 0x2D2A4A, 0xF4F5F8, 0xA51931 });
        }),

        // ------------------------------------------------------- Africa / Oceania
        new("Nigeria", "Africa & Oceania", p => p.VStripes(new uint[] { 0x008751, Wt, 0x008751 })),
        new("South Africa", "Africa & Oceania", p =>
        {
            p.Rect(0, 0, 1, 0.5f, 0xE03C31);
            p.Rect(0, 0.5f, 1, 1, 0x001489);
            // White arms go down first at width 0.333 and green at 0.2 over them, leaving white
            // borders; the gold triangle and the smaller black one then layer the same way.
            p.Line(0, 0, 0.36f, 0.5f, 0.333f, Wt);
            p.Line(0, 1, 0.36f, 0.5f, 0.333f, Wt);
            p.Rect(0.36f, 0.333f, 1, 0.667f, Wt);
            p.Line(0, 0, 0.36f, 0.5f, 0.2f, 0x007749);
            p.Line(0, 1, 0.36f, 0.5f, 0.2f, 0x007749);
            p.Rect(0.36f, 0.4f, 1, 0.6f, 0x007749);
            p.PolyF(0xFFB81C, 0, 0.17f, 0.235f, 0.5f, 0, 0.83f);
            p.PolyF(Bk, 0, 0.25f, 0.18f, 0.5f, 0, 0.75f);
        }),
        // Kenya — shield with crossed spears.
        new("Kenya", "Africa & Oceania", p =>
        {
            // Weights 6,1,6,1,6 total 20, so each white band is 0.05 of the height and each colour
            // band 0.3.
            p.HBands(new[] { 6, 1, 6, 1, 6 },
                new uint[] { Bk, Wt, 0xBB0000, Wt, 0x006600 });
            p.Line(0.43f, 0.15f, 0.57f, 0.85f, 0.015f, Wt);
            p.Line(0.57f, 0.15f, 0.43f, 0.85f, 0.015f, Wt);
            p.Ellipse(0.5f, 0.5f, 0.11f, 0.16f * 2, Wt);
            p.Ellipse(0.5f, 0.5f, 0.09f, 0.15f * 2, 0xBB0000);
            float sx2 = 0.75f;
            p.Shape((u, v) =>
            {
                // Normalised ellipse test with half-axes 0.09 and 0.30, keeping only the parts
                // where |v - 0.5| > 0.16, i.e. the top and bottom caps.
                float x = (u - sx2) / 0.09f, y = (v - 0.5f) / (0.15f * 2);
                return x * x + y * y <= 1f && Mathf.Abs(v - 0.5f) > 0.08f * 2;
            }, Bk, sx2 - 0.1f, 0.2f, sx2 + 0.1f, 0.8f);
        }),
        // Ghana — black star on the gold band.
        new("Ghana", "Africa & Oceania", p => { p.HStripes(new uint[] { 0xCE1126, 0xFCD116, 0x006B3F });
            p.Star(0.5f, 0.5f, 0.16f, 0x000000); }),
        new("Ethiopia", "Africa & Oceania", p =>
        {
            p.HStripes(new uint[] { 0x078930, 0xFCDD09, 0xDA121A });
            p.Circle(0.5f, 0.5f, 0.20f, 0x0F47AF);
            p.Pentagram(0.5f, 0.5f, 0.16f, 0.022f, 0xFCDD09);
        }),

        // Morocco — green pentagram on red.
        new("Morocco", "Africa & Oceania", p =>
        {
            p.Fill(0xC1272D);
            p.Pentagram(0.5f, 0.5f, 0.22f, 0.035f, 0x006233);
        }),
        new("Algeria", "Africa & Oceania", p =>
        {
            p.VStripes(new uint[] { 0x006633, Wt });
            p.Crescent(0.5f, 0.5f, 0.25f, 0.25f * 0.25f, 0, 0.2f, 0xD21034);
            p.Star(0.58666664f, 0.5f, 0.12f, 0xD21034, 90f);
        }),
        new("Tunisia", "Africa & Oceania", p =>
        {
            // White disc first, then the red crescent and star inside it, so their red matches the
            // field.
            p.Fill(0xE70013);
            p.Circle(0.5f, 0.5f, 0.25f, Wt);
            p.Crescent(0.5f, 0.5f, 0.19f, 0.05f, 0, 0.15f, 0xE70013);
            p.Star(0.54f, 0.5f, 0.1f, 0xE70013, 90f);
        }),
        new("Libya", "Africa & Oceania", p =>
        {
            p.HBands(new[] { 1, 2, 1 }, new uint[] { 0xE70013, Bk, 0x239E46 });
            p.Crescent(0.47f, 0.5f, 0.15f, 0.04f, 0, 0.12f, Wt);
            p.Star(0.55f, 0.5f, 0.07f, Wt, 90f);
        }),
        new("Somalia", "Africa & Oceania", p => { p.Fill(0x4189DD); p.Star(0.5f, 0.5f, 0.20f, Wt); }),
        new("Sudan", "Africa & Oceania", p =>
        {
            p.HStripes(new uint[] { 0xD21034, Wt, Bk });
            p.Tri(1f / 3, 0x007229);
        }),

        new("Australia", "Africa & Oceania", p =>
        {
            p.Fill(0x012169);
            p.UnionJack(0, 0, 0.5f, 0.5f);
            // The Union Jack is confined to the 0..0.5 by 0..0.5 quarter. These stars have seven
            // points and ratio 0.44; the last call uses Star's default point count.
            p.Star(0.25f, 0.76f, 0.14f, Wt, 0, 7, 0.44f);
            p.Star(0.75f, 0.17f, 0.065f, Wt, 0, 7, 0.44f);
            p.Star(0.625f, 0.45f, 0.065f, Wt, 0, 7, 0.44f);
            p.Star(0.865f, 0.39f, 0.065f, Wt, 0, 7, 0.44f);
            p.Star(0.75f, 0.82f, 0.065f, Wt, 0, 7, 0.44f);
            p.Star(0.80f, 0.56f, 0.035f, Wt, 0);
        }),
        new("New Zealand", "Africa & Oceania", p =>
        {
            p.Fill(0x012169);
            p.UnionJack(0, 0, 0.5f, 0.5f);
            // Each star is drawn white at radius r + 0.015, then red at r on top, leaving a white
            // edge.
            foreach (var (x, y, r) in new[] {
                (0.75f, 0.2f, 0.07f), (0.635f, 0.45f, 0.075f), (0.86f, 0.40f, 0.065f), (0.75f, 0.8f, 0.08f) })
            { p.Star(x, y, r + 0.015f, Wt); p.Star(x, y, r, 0xC8102E); }
        }),
    };
}
