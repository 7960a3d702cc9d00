using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Core;
using Clans.Gameplay;
using Clans.Settings;
using UnityEngine;

namespace Clans.UI
{
    // Puts the community's chosen emblem on a banner's cloth and shows it there, in the forest and
    // where it is picked.
    //
    // The emblem is painted into a copy of the cloth's own texture and the cloth is switched to a
    // material holding that copy.
    internal static class BannerArt
    {
        // The mesh and each texture of its material are one field per side of a banner's cloth, so
        // an atlas halves the width of each part that is drawn, not of the whole cloth.
        private const int ClothWidth = 512;
        private const int ClothHeight = 1024;
        private const int NormalWidth = 256;
        private const int NormalHeight = 512;

        // Icons are square, because they are a menu and an inventory rather than the forest.
        private const int IconSize = 128;

        private const float FieldFromEdge = 0.54f;

        // Top of the field, in vanilla UV coordinates. The ties are at about 0.8, the loop beside
        // each pole at about 0.75.
        private const float FieldTopV = 0.70f;

        // Measured from the mesh, not read off the image: an emblem that fills the width lands on
        // the straps and the poles, and a square emblem is a line across a tall cloth. Across the
        // cloth's own width, so the same value holds in the strip and in the icon.
        private const float EmblemWidth = 0.9f;

        // The front symbol occupies the middle 60% of the emblem.
        private const float FrontInset = 0.2f;

        private const float IconBottom = 0.04f;
        private const float IconClothHeight = 0.84f;
        private const float IconPoleHeight = 0.035f;
        private const float IconPoleOverhang = 0.12f;

        // Arts kept past their last banner, so that one being picked over again does not repaint.
        private const int SpareArt = 8;

        // How far the stroke has to match the mirror to be said to match at all.
        private const float FitTolerance = 0.002f;

        private const string BumpMap = "_BumpMap";

        private static readonly Color PoleColour = new Color(0.42f, 0.29f, 0.17f, 1f);

        private static bool prepared;
        private static bool ready;

        private static Mesh source;
        private static Mesh mesh;
        private static float stripEdge;
        private static float stripWidth;

        // In the normalized [0,1]x[0,1] square.
        private static Rect emblemRect;

        // Icons are generated from the same strip: the mesh's outline exactly, shrunk to the 84%
        // of the frame a game icon draws within, and given a pole where the top is.
        private static Vector2[] iconPoints;
        private static Vector2[] iconUvs;
        private static int[] iconTriangles;
        private static Rect iconEmblem;
        private static Rect iconPole;

        private static readonly Dictionary<string, Fabric> fabrics = new Dictionary<string, Fabric>();
        private static readonly Dictionary<string, Texture2D> normals = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Art> arts = new Dictionary<string, Art>();

        private static Material layerMaterial;

        // The catalog the arts were painted from. When it is replaced, what was painted from the old
        // one is not.
        private static EmblemSettings catalog;

        // The banner's cloth: its renderer and the filter holding its mesh.
        internal sealed class Cloth
        {
            internal MeshRenderer Renderer;
            internal MeshFilter Filter;
        }

        internal sealed class Fabric
        {
            internal string Key;
            internal Material Vanilla;
            // Unpainted.
            internal Texture2D Texture;
            internal Texture2D Normal;

            // The banner's own cloth with its picture, for an emblem that failed to paint rather
            // than a white square.
            internal Material Plain;
        }

        internal sealed class Art
        {
            internal string Key;
            internal Texture2D Texture;
            internal Material Material;
            // Banners currently showing this emblem. An art that dropped to zero here and was not
            // reused is the one left for last.
            internal int Users;
            internal float UnusedSince;
        }

        internal static Cloth FindCloth(GameObject banner)
        {
            // Not by the first ordinary mesh, but by the one whose material is the banner's.
            foreach (MeshRenderer candidate in banner.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = candidate.GetComponent<MeshFilter>();
                Material material = candidate.sharedMaterial;
                if (filter == null || filter.sharedMesh == null || material == null
                    || material.name.IndexOf("banner", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                return new Cloth { Renderer = candidate, Filter = filter };
            }
            return null;
        }

        // The banner's fabric, made the first time it is driven. A variant whose cloth did not
        // read is returned as none, so that one that cannot be done is not retried every frame.
        internal static Fabric FabricOf(Cloth cloth, ClansPrefabs.BannerVariant variant)
        {
            if (cloth == null || variant == null)
            {
                return null;
            }
            if (fabrics.TryGetValue(variant.Prefab, out Fabric made))
            {
                return made;
            }
            if (!Prepare(cloth))
            {
                return null;
            }

            // A banner whose cloth is not the mesh that was read is left alone rather than fitted
            // with someone else's proportions.
            if (cloth.Filter.sharedMesh != source)
            {
                Logger.LogWarning(variant.Base + " hangs a different cloth from the other banners; its clan banner looks like a plain banner.");
                // A null is cached as well, so the next lookup returns at once instead of warning
                // every frame.
                fabrics[variant.Prefab] = null;
                return null;
            }
            Fabric fabric = null;
            try
            {
                fabric = Weave(variant, cloth.Renderer.sharedMaterial);
            }
            catch (Exception error)
            {
                // One missing banner does not take the mod with it.
                Logger.LogError($"Could not make the {variant.Colour} clan banner's cloth; it looks like a plain banner: {error}");
            }
            fabrics[variant.Prefab] = fabric;
            return fabric;
        }

        // Reads the mesh and decides the field. Once, because every banner shares it.
        private static bool Prepare(Cloth sample)
        {
            if (prepared)
            {
                return ready;
            }
            // Set before Build runs, so a mesh that threw or was rejected is not read again. ready
            // keeps the answer for every later banner.
            prepared = true;
            try
            {
                ready = Build(sample.Filter.sharedMesh);
            }
            catch (Exception error)
            {
                Logger.LogError($"Could not prepare the clan banners' cloth; clan banners look like plain banners: {error}");
                ready = false;
            }
            return ready;
        }

        // Puts an emblem on the cloth as it hangs, or the plain cloth back.
        internal static void Show(Cloth cloth, Fabric fabric, Art art)
        {
            if (cloth == null || fabric == null)
            {
                return;
            }
            // The mesh with its UVs straightened across the cloth has to go with either material.
            // Their textures are laid out by position across the cloth, not by the vanilla UVs.
            cloth.Filter.sharedMesh = mesh;
            cloth.Renderer.sharedMaterial = art != null ? art.Material : fabric.Plain;
        }

        // What an art is painted from. An emblem painted the same is the same image.
        internal static string Key(EmblemData emblem)
        {
            // Sanitized first, so emblems that clean up to the same parts and colours share one
            // key and one painting.
            EmblemData clean = ClansSettings.Emblems.Sanitize(emblem);
            return clean.BackId + "|" + clean.BackColor + "|" + clean.FrontId + "|" + clean.FrontColor;
        }

        // An art that is shared across banners is counted, because a banner can be returned and a
        // new one met at any time. Its painting is scoped to the catalog.
        internal static Art Acquire(Fabric fabric, EmblemData emblem)
        {
            if (fabric == null || emblem == null)
            {
                return null;
            }
            // Run before the lookup, so an art from a replaced catalog is never handed out again.
            CatalogChanged();
            string key = fabric.Key + "|" + Key(emblem);
            if (!arts.TryGetValue(key, out Art art))
            {
                art = Paint(key, fabric, ClansSettings.Emblems.Sanitize(emblem));
                if (art == null)
                {
                    return null;
                }
                arts[key] = art;
            }
            art.Users++;
            return art;
        }

        internal static void Release(Art art)
        {
            if (art == null)
            {
                return;
            }
            art.Users--;
            if (art.Users > 0)
            {
                return;
            }
            // One being rearranged rather than discarded is requested again within frames; the
            // paintings from an old catalog are already gone.
            art.UnusedSince = Time.realtimeSinceStartup;
            // An art that is no longer the one in the dictionary was dropped when the catalog
            // changed, while still in use. Nothing else will destroy it, so it goes now.
            if (!arts.TryGetValue(art.Key, out Art kept) || kept != art)
            {
                Destroy(art);
                return;
            }
            // Releasing is what fills the spares, so it is also where they are trimmed.
            Trim();
        }

        // True when the arts were painted from an old catalog and have been thrown away.
        internal static bool CatalogChanged()
        {
            if (ReferenceEquals(catalog, ClansSettings.Emblems))
            {
                return false;
            }
            catalog = ClansSettings.Emblems;
            // Arts still shown are only taken out of the dictionary, not destroyed. Their last
            // Release destroys them.
            foreach (Art unused in arts.Values)
            {
                if (unused.Users <= 0)
                {
                    Destroy(unused);
                }
            }
            arts.Clear();
            return true;
        }

        // The least recently used beyond a few spares are destroyed, so unused arts do not pile up.
        private static void Trim()
        {
            List<Art> unused = arts.Values.Where(a => a.Users <= 0).OrderBy(a => a.UnusedSince).ToList();
            // Oldest first: with 10 unused arts and 8 spares, the two released longest ago go.
            for (int i = 0; i < unused.Count - SpareArt; i++)
            {
                arts.Remove(unused[i].Key);
                Destroy(unused[i]);
            }
        }

        private static void Destroy(Art art)
        {
            UnityEngine.Object.Destroy(art.Material);
            UnityEngine.Object.Destroy(art.Texture);
        }

        private static bool Build(Mesh vanilla)
        {
            if (!vanilla.isReadable)
            {
                return Unexpected("its mesh cannot be read");
            }
            Vector3[] vertex = vanilla.vertices;
            Vector3[] normal = vanilla.normals;
            Vector2[] uv = vanilla.uv;
            int count = vertex.Length;
            if (count == 0 || uv.Length != count)
            {
                return Unexpected("its mesh has no texture coordinates");
            }

            // The normals' mean is the way the cloth faces; level and across it is the cloth's
            // width.
            Vector3 facing = Vector3.zero;
            foreach (Vector3 n in normal)
            {
                facing += n;
            }
            // Normals that cancel out leave no facing, so a sideways facing is assumed rather than
            // normalizing a zero vector.
            if (facing.sqrMagnitude < 0.0001f)
            {
                facing = Vector3.right;
            }
            Vector3 across = Vector3.Cross(Vector3.up, -facing.normalized);
            // across is level by construction. It is short when the facing is near vertical: under
            // 0.5 long, that is, within 30 degrees of straight up or down.
            if (across.sqrMagnitude < 0.25f)
            {
                return Unexpected("it does not hang upright");
            }
            across.Normalize();

            // Where the vertices lie along it, and how the texture runs.
            float first = float.MaxValue;
            float last = float.MinValue;
            float top = float.MinValue;
            float hem = float.MaxValue;
            foreach (Vector3 v in vertex)
            {
                float along = Vector3.Dot(v, across);
                first = Mathf.Min(first, along);
                last = Mathf.Max(last, along);
                top = Mathf.Max(top, v.y);
                hem = Mathf.Min(hem, v.y);
            }
            float span = last - first;
            if (span < 0.01f || top - hem < 0.01f)
            {
                return Unexpected("it has no size");
            }

            float[] tent = new float[count];
            float[] u = new float[count];
            float[] height = new float[count];
            float[] v1 = new float[count];
            Vector2[] redone = new Vector2[count];
            float[] alongs = new float[count];
            float pointTop = float.MaxValue;
            for (int index = 0; index < count; index++)
            {
                float along = (Vector3.Dot(vertex[index], across) - first) / span;
                alongs[index] = along;
                // A tent across the cloth: 0 at either side, 1 in the middle. A vertex a quarter
                // of the way across gives 0.5, and so does one three quarters across. A texture
                // mirrored about the middle has u that is linear in this value, which the fit
                // checks.
                tent[index] = 1f - Mathf.Abs(2f * along - 1f);
                if (tent[index] < 0.02f)
                {
                    pointTop = Mathf.Min(pointTop, vertex[index].y);
                }
                u[index] = uv[index].x;
                height[index] = vertex[index].y;
                v1[index] = uv[index].y;
                // The mesh's own mapping, straightened across the cloth.
                redone[index] = new Vector2(along, uv[index].y);
            }

            // The first fit gives u = strip + width * tent, so strip is the u at the cloth's sides
            // and strip + width the u at its middle. The second gives v = baseV + lift * y, the
            // texture's v at any height.
            Fit(tent, u, out float strip, out float width, out float miss);
            Fit(height, v1, out float baseV, out float lift, out float off);
            // Either fit off by more than the tolerance anywhere means the layout assumed by the
            // field and the redone UVs does not hold, so nothing is built.
            if (miss > FitTolerance || width < 0.01f)
            {
                return Unexpected($"its texture is not mirrored across the middle (off by {miss:0.####})");
            }
            if (off > FitTolerance || lift <= 0f)
            {
                return Unexpected($"its texture does not run straight up the cloth (off by {off:0.####})");
            }

            source = vanilla;
            mesh = UnityEngine.Object.Instantiate(vanilla);
            mesh.name = "Clans_BannerCloth";
            mesh.uv = redone;
            mesh.RecalculateTangents();
            stripEdge = strip;
            stripWidth = width;

            float emblemWide = EmblemWidth * span;
            // top holds the largest y and pointTop the smallest y at the cloth's sides. The
            // emblem centres on their midpoint, and pointTop is capped at top so a mesh with no
            // side vertices still centres on top.
            float clothMiddle = (top + Mathf.Min(pointTop, top)) / 2f;
            // lift turns a height in mesh units into v, so multiplying the emblem's mesh width by
            // it gives the v span of a square in the world. For a span of 2 and a lift of 0.25,
            // emblemWide is 1.8 and emblemHigh 0.45.
            float emblemHigh = emblemWide * lift;
            // Across, the rect is in the redone u, which runs 0 to 1 over the cloth, so
            // EmblemWidth is used as it is: 0.05 to 0.95. Vertically it is centred on the v of
            // clothMiddle.
            emblemRect = new Rect(0.5f - EmblemWidth / 2f, baseV + lift * clothMiddle - emblemHigh / 2f, EmblemWidth, emblemHigh);

            // And again, for the inventory: the mesh's outline scaled into the icon.
            float scale = IconClothHeight / (top - hem);
            iconPoints = new Vector2[count];
            for (int index = 0; index < count; index++)
            {
                iconPoints[index] = new Vector2(
                    0.5f + (alongs[index] - 0.5f) * span * scale,
                    IconBottom + (height[index] - hem) * scale);
            }
            iconUvs = redone;
            iconTriangles = vanilla.triangles;
            float emblemSide = emblemWide * scale;
            // The same emblem size as on the cloth, scaled with the outline. It is square in the
            // icon, centred across and at the height of clothMiddle.
            iconEmblem = new Rect(0.5f - emblemSide / 2f, IconBottom + (clothMiddle - hem) * scale - emblemSide / 2f, emblemSide, emblemSide);

            // A flat bar across the top, out past the cloth's sides.
            float poleWide = span * scale * (1f + 2f * IconPoleOverhang);
            // Centred on the cloth's top at 0.88. It is as wide as the cloth plus 12% of that
            // width on each side.
            iconPole = new Rect(0.5f - poleWide / 2f, IconBottom + IconClothHeight - IconPoleHeight / 2f, poleWide, IconPoleHeight);
            return true;
        }

        private static bool Unexpected(string why)
        {
            Logger.LogWarning($"The clan banners' cloth is not laid out as expected ({why}); clan banners look like plain banners.");
            return false;
        }

        // Least squares for y = a + b x.
        private static void Fit(float[] x, float[] y, out float a, out float b, out float miss)
        {
            double sx = 0, sy = 0, sxx = 0, sxy = 0;
            int count = x.Length;
            for (int i = 0; i < count; i++)
            {
                sx += x[i]; sy += y[i]; sxx += x[i] * x[i]; sxy += x[i] * y[i];
            }
            double det = count * sxx - sx * sx;
            // A zero determinant means every x is equal. The slope is then 0 and a is the mean of
            // y, so the width or lift checks reject the fit.
            b = Math.Abs(det) < 1e-12 ? 0f : (float)((count * sxy - sx * sy) / det);
            a = (float)((sy - b * sx) / count);
            miss = 0f;
            for (int i = 0; i < count; i++)
            {
                // The worst single residual, not an average, so one vertex out of line is enough
                // to fail.
                miss = Mathf.Max(miss, Mathf.Abs(a + b * x[i] - y[i]));
            }
        }

        // The banner's cloth with the field mirrored across it, on textures of its own.
        private static Fabric Weave(ClansPrefabs.BannerVariant variant, Material vanilla)
        {
            if (vanilla.mainTexture == null)
            {
                Logger.LogWarning(variant.Base + "'s cloth has no texture; its clan banner looks like a plain banner.");
                return null;
            }
            // u runs from 54% of the way between the cloth's side and its middle up to the middle,
            // and v from the variant's own bottom up to FieldTopV.
            Rect field = Rect.MinMaxRect(
                stripEdge + FieldFromEdge * stripWidth, variant.FabricBottomV,
                stripEdge + stripWidth, FieldTopV);
            Fabric fabric = new Fabric { Key = variant.Prefab, Vanilla = vanilla };
            fabric.Texture = Relay(vanilla.mainTexture, ClothWidth, ClothHeight, false, field);
            // The unpainted texture is only blitted from afterwards, so it need not stay readable.
            fabric.Texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);

            // Shared between banners with the same normal map and the same field bottom.
            Texture bump = vanilla.HasProperty(BumpMap) ? vanilla.GetTexture(BumpMap) : null;
            if (bump != null)
            {
                // The bump's instance and the field bottom to three places fully decide the
                // relayed normal map. Variants that agree on both share one.
                string shared = bump.GetInstanceID() + "|" + variant.FabricBottomV.ToString("0.###");
                if (!normals.TryGetValue(shared, out Texture2D relayed))
                {
                    relayed = Relay(bump, NormalWidth, NormalHeight, true, field);
                    // The mirrored half's normals lean the wrong way across, so they are turned
                    // back.
                    TurnFarHalf(relayed);
                    relayed.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                    normals[shared] = relayed;
                }
                fabric.Normal = relayed;
            }

            // Plain is made after Normal is set, so Clone gives it the relayed normal map too.
            fabric.Plain = Clone(fabric, fabric.Texture, "Clans_BannerCloth " + variant.Colour);
            return fabric;
        }

        // The field into the near half of a new texture and the field mirrored into the far half,
        // blitted on the GPU and read back.
        private static Texture2D Relay(Texture texture, int width, int height, bool linear, Rect field)
        {
            // The temporary target is half the copy's width: each blit fills it with one half,
            // which ReadPixels then places at x 0 or at width / 2. ReadPixels reads from
            // RenderTexture.active, so it is set after each blit.
            RenderTexture relay = RenderTexture.GetTemporary(width / 2, height, 0, RenderTextureFormat.ARGB32, linear ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
            Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, true, linear) { name = "Clans_BannerCloth", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            RenderTexture saved = RenderTexture.active;
            try
            {
                Graphics.Blit(texture, relay, new Vector2(field.width, field.height), new Vector2(field.xMin, field.yMin));
                RenderTexture.active = relay;
                copy.ReadPixels(new Rect(0, 0, width / 2, height), 0, 0, recalculateMipMaps: false);

                // Mirrored on the GPU before it is read back.
                Graphics.Blit(texture, relay, new Vector2(-field.width, field.height), new Vector2(field.xMax, field.yMin));
                RenderTexture.active = relay;
                copy.ReadPixels(new Rect(0, 0, width / 2, height), width / 2, 0, recalculateMipMaps: false);
            }
            finally
            {
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(relay);
            }
            return copy;
        }

        // Turns the red channel of the far half, weighted by its alpha, and makes that half opaque.
        private static void TurnFarHalf(Texture2D normal)
        {
            Color32[] pixel = normal.GetPixels32();
            int wide = normal.width;
            for (int y = 0; y < normal.height; y++)
            {
                for (int x = wide / 2; x < wide; x++)
                {
                    int index = y * wide + x;
                    Color32 was = pixel[index];
                    // Red carries the normal's sideways lean, and 255 - r flips it. With full
                    // alpha, r = 200 becomes 55. The alpha weighting means a pixel with alpha 0
                    // comes out as 255.
                    was.r = (byte)(255 - was.r * was.a / 255);
                    was.a = 255;
                    pixel[index] = was;
                }
            }
            normal.SetPixels32(pixel);
        }

        // A copy of the vanilla material that renders one of the field's own textures, so that a
        // replacement texture is the only thing that differs between banners and emblems.
        private static Material Clone(Fabric fabric, Texture2D texture, string name)
        {
            Material made = new Material(fabric.Vanilla) { name = name, mainTexture = texture };
            if (fabric.Normal != null)
            {
                made.SetTexture(BumpMap, fabric.Normal);
            }
            return made;
        }

        private static Art Paint(string key, Fabric fabric, EmblemData emblem)
        {
            Material layer = LayerMaterial();
            if (layer == null)
            {
                return null;
            }
            // Painted on the copy the instance will render, so the material never holds a texture
            // that someone else's banner then re-draws over.
            RenderTexture made = RenderTexture.GetTemporary(ClothWidth, ClothHeight, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D art = new Texture2D(ClothWidth, ClothHeight, TextureFormat.RGB24, true, false) { name = "Clans_BannerCloth " + key, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
            RenderTexture saved = RenderTexture.active;
            try
            {
                // The unpainted cloth first, so the emblem is drawn over the banner's own picture.
                Graphics.Blit(fabric.Texture, made);
                RenderTexture.active = made;
                DrawEmblem(layer, emblem, emblemRect);

                // The mip levels are made from what was painted, so a banner seen from further
                // away agrees with the one drawn here.
                art.ReadPixels(new Rect(0, 0, ClothWidth, ClothHeight), 0, 0, recalculateMipMaps: false);
            }
            finally
            {
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(made);
            }
            // Compress needs the pixels still readable, so this Apply keeps them. The next Apply
            // drops them once the texture is compressed.
            art.Apply(updateMipmaps: true, makeNoLongerReadable: false);

            // Compressed, and no longer kept readable, to save memory.
            art.Compress(highQuality: false);
            art.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // Each art gets a material of its own, cloned from the vanilla one with the relayed
            // normal, so only the texture differs from Plain.
            return new Art { Key = key, Texture = art, Material = Clone(fabric, art, art.name) };
        }

        // The inventory's icon: a pole, the cloth's outline with its picture, and the emblem on it.
        internal static Sprite Icon(Fabric fabric, EmblemData emblem)
        {
            Material layer = LayerMaterial();
            if (layer == null || fabric == null || emblem == null)
            {
                return null;
            }
            RenderTexture made = RenderTexture.GetTemporary(IconSize, IconSize, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Texture2D picture = new Texture2D(IconSize, IconSize, TextureFormat.RGBA32, false, false) { name = "Clans_BannerIcon" };
            RenderTexture saved = RenderTexture.active;
            try
            {
                RenderTexture.active = made;
                // Cleared to transparent, so whatever lies outside the pole, the cloth and the
                // emblem stays see-through in the sprite.
                GL.Clear(false, true, Color.clear);
                GL.PushMatrix();
                GL.LoadOrtho();
                try
                {
                    // Drawn first, so the cloth overlaps the pole where they meet.
                    DrawQuad(layer, Texture2D.whiteTexture, PoleColour, iconPole);
                    // The cloth is drawn with the unpainted texture and the redone UVs, in the
                    // same order as the mesh's triangles. The emblem goes on top afterwards, as on
                    // the cloth.
                    layer.mainTexture = fabric.Texture;
                    layer.color = Color.white;
                    layer.SetPass(0);
                    GL.Begin(GL.TRIANGLES);
                    GL.Color(Color.white);
                    foreach (int t in iconTriangles)
                    {
                        GL.TexCoord2(iconUvs[t].x, iconUvs[t].y);
                        GL.Vertex3(iconPoints[t].x, iconPoints[t].y, 0f);
                    }
                    GL.End();
                }
                finally
                {
                    GL.PopMatrix();
                }
                DrawEmblem(layer, ClansSettings.Emblems.Sanitize(emblem), iconEmblem);
                picture.ReadPixels(new Rect(0, 0, IconSize, IconSize), 0, 0, recalculateMipMaps: false);
            }
            finally
            {
                RenderTexture.active = saved;
                RenderTexture.ReleaseTemporary(made);
            }

            // Half-transparent pixels come out darkened by their alpha over the clear background;
            // the colour goes back through the alpha it was drawn with.
            Unpremultiply(picture);
            picture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return Sprite.Create(picture, new Rect(0f, 0f, IconSize, IconSize), new Vector2(0.5f, 0.5f), 100f);
        }

        internal static void DestroyIcon(Sprite icon)
        {
            if (icon == null)
            {
                return;
            }
            // A sprite from Icon owns its texture, so both are destroyed together.
            UnityEngine.Object.Destroy(icon.texture);
            UnityEngine.Object.Destroy(icon);
        }

        // One layer material for the mod, shared between the cloth and the icon, created on the
        // first paint.
        private static Material LayerMaterial()
        {
            if (layerMaterial == null)
            {
                Material canvas = UnityEngine.Canvas.GetDefaultCanvasMaterial();
                if (canvas != null)
                {
                    // Copied from the canvas default, so changing its texture and colour per draw
                    // never touches the shared UI material.
                    layerMaterial = new Material(canvas) { name = "Clans_BannerLayer" };
                }
            }
            return layerMaterial;
        }

        // A quad of flat colour, with the texture's own alpha shaping it, through GL rather than
        // one draw call apiece.
        private static void DrawQuad(Material layer, Texture texture, Color colour, Rect rect)
        {
            layer.mainTexture = texture;
            // The colour is multiplied into the texture. With the white texture this gives a flat
            // pole colour.
            layer.color = colour;
            layer.SetPass(0);
            GL.Begin(GL.QUADS);
            GL.Color(Color.white);
            GL.TexCoord2(0f, 0f); GL.Vertex3(rect.xMin, rect.yMin, 0f);
            GL.TexCoord2(0f, 1f); GL.Vertex3(rect.xMin, rect.yMax, 0f);
            GL.TexCoord2(1f, 1f); GL.Vertex3(rect.xMax, rect.yMax, 0f);
            GL.TexCoord2(1f, 0f); GL.Vertex3(rect.xMax, rect.yMin, 0f);
            GL.End();
        }

        // Both layers, centred, each at the largest size that keeps its own proportions, through
        // GL rather than one draw call apiece.
        private static void DrawEmblem(Material layer, EmblemData emblem, Rect box)
        {
            EmblemSettings catalog = ClansSettings.Emblems;
            GL.PushMatrix();
            GL.LoadOrtho();
            try
            {
                DrawLayer(layer, catalog.FindBackground(emblem.BackId), emblem.BackColor, box);

                // The front symbol within the middle of the emblem.
                Rect inner = new Rect(box.x + box.width * FrontInset, box.y + box.height * FrontInset, box.width * 0.6f, box.height * 0.6f);
                DrawLayer(layer, catalog.FindSymbol(emblem.FrontId), emblem.FrontColor, inner);
            }
            finally
            {
                GL.PopMatrix();
            }
        }

        private static void DrawLayer(Material layer, EmblemPart part, string colour, Rect box)
        {
            Sprite sprite = ClansAssets.EmblemSprite(part);
            if (sprite == null || sprite.texture == null)
            {
                return;
            }
            Rect rect = sprite.rect;
            if (rect.width <= 0f || rect.height <= 0f)
            {
                return;
            }

            // Fit, not fill: the sprites are not square.
            float aspect = rect.width / rect.height;
            Rect scaled = box;
            // For a 200 by 100 sprite in a square box, the aspect is 2 and the height is halved.
            // Centring afterwards puts the band in the middle of the box.
            if (aspect >= 1f)
            {
                scaled.height = box.height / aspect;
            }
            else
            {
                scaled.width = box.width * aspect;
            }
            scaled.center = box.center;

            // The sprite's own triangulation and UVs, so a symbol is drawn at its own shape.
            layer.mainTexture = sprite.texture;
            // Only tinted parts take the emblem's colour, and only when it parses. Anything else
            // draws in the sprite's own colours.
            layer.color = part.Tint && EmblemColors.TryParse(colour, out Color c) ? c : Color.white;
            layer.SetPass(0);
            Vector2[] outline = sprite.vertices;
            Vector2[] uvs = sprite.uv;
            ushort[] cut = sprite.triangles;
            float pixelsPerUnit = sprite.pixelsPerUnit;
            Vector2 pivot = sprite.pivot;
            GL.Begin(GL.TRIANGLES);
            GL.Color(Color.white);
            foreach (ushort index in cut)
            {
                // Sprite vertices are in world units about the pivot. Times pixels per unit, plus
                // the pivot, gives pixels from the rect's corner. With a pivot of (32, 32) and 100
                // pixels per unit, a vertex at (-0.32, -0.32) maps to the box's corner.
                Vector2 point = outline[index] * pixelsPerUnit + pivot;
                GL.TexCoord2(uvs[index].x, uvs[index].y);
                GL.Vertex3(scaled.x + point.x / rect.width * scaled.width, scaled.y + point.y / rect.height * scaled.height, 0f);
            }
            GL.End();
        }

        // Divides each half-transparent pixel's colour by its alpha, in linear space when the
        // project renders in linear space.
        private static void Unpremultiply(Texture2D texture)
        {
            bool linear = QualitySettings.activeColorSpace == ColorSpace.Linear;
            Color32[] pixel = texture.GetPixels32();
            for (int index = 0; index < pixel.Length; index++)
            {
                Color32 was = pixel[index];
                // Fully clear and fully opaque pixels are left as they are. Dividing by 1 changes
                // nothing, and alpha 0 has no colour to recover.
                if (was.a == 0 || was.a == 255)
                {
                    continue;
                }
                float alpha = was.a / 255f;
                was.r = Unpremultiply(was.r, alpha, linear);
                was.g = Unpremultiply(was.g, alpha, linear);
                was.b = Unpremultiply(was.b, alpha, linear);
                pixel[index] = was;
            }
            texture.SetPixels32(pixel);
        }

        private static byte Unpremultiply(byte value, float alpha, bool linear)
        {
            float v = value / 255f;
            v = linear
                ? Mathf.LinearToGammaSpace(Mathf.Min(1f, Mathf.GammaToLinearSpace(v) / alpha))
                : Mathf.Min(1f, v / alpha);
            return (byte)Mathf.RoundToInt(v * 255f);
        }
    }
}
