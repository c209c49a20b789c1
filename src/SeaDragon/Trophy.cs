/*
 * Adds a trophy item cloned from a base trophy through Jotunn. `Register` adds Russian and English
 * texts and subscribes to the vanilla-prefabs event. When the event fires, the handler
 * unsubscribes itself and clones the prefab. It then sets the name, description and trophy type,
 * gives the clone tinted copies of its materials and icons, and hands the item to `ItemManager`.
 * Any failure is logged, and the item is then not added.
 */
using System;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace SeaDragon
{
    internal static class Trophy
    {
        internal const string Prefab = "TrophySeaDragon";
        private const string BasePrefab = "TrophyDragonQueen";
        internal const string NameToken = "$item_trophy_elralix_seadragon";
        internal const string DescriptionToken = "$item_trophy_elralix_seadragon_description";

        /// <summary>
        /// `MaterialTint` multiplies a material's `_Color` channels; `IconCold` is the colour icons
        /// are pulled toward, with weight `IconStrength`.
        /// </summary>
        private static readonly Color MaterialTint = new Color(0.72f, 0.88f, 1.10f, 1f);
        private static readonly Color IconCold = new Color(0.80f, 0.92f, 1.00f, 1f);
        private const float IconStrength = 0.65f;

        internal static void Register()
        {
            // `Substring(1)` drops the leading "$" to form the translation key, while the item's
            // name fields keep the "$" form.
            LocalizationManager.Instance.GetLocalization().AddTranslation("Russian", NameToken.Substring(1), "Голова ледяной вдовы");
            LocalizationManager.Instance.GetLocalization().AddTranslation("Russian", DescriptionToken.Substring(1),
                "Покрытая инеем голова Ледяной вдовы, пришедшей мстить в открытом море. Месть отражена.");
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", NameToken.Substring(1), "Ice Widow's head");
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", DescriptionToken.Substring(1),
                "The rime-covered head of the Ice Widow who came for revenge on the open sea. The revenge was repelled.");
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribing first keeps the handler to one run, even if the code below throws.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            try
            {
                CustomItem ci = new CustomItem(Prefab, BasePrefab);
                if (ci.ItemDrop == null)
                {
                    Plugin.Log.LogError($"Морской дракон: не удалось создать {Prefab} из {BasePrefab}.");
                    return;
                }
                ItemDrop.ItemData.SharedData shared = ci.ItemDrop.m_itemData.m_shared;
                shared.m_name = NameToken;
                shared.m_description = DescriptionToken;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;

                // Tinting is applied to the clone before it is added, and the returned values feed
                // only the log line.
                int tinted = TintMaterials(ci.ItemPrefab);
                string icon = TintIcon(shared);

                if (ItemManager.Instance.AddItem(ci))
                    Plugin.Log.LogInfo($"Морской дракон: трофей {Prefab} (основа {BasePrefab}) зарегистрирован: тип {shared.m_itemType}, " +
                        $"своих материалов {tinted}, иконка {icon}.");
                else
                    Plugin.Log.LogError($"Морской дракон: Jotunn не принял трофей {Prefab}.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Морской дракон: трофей {Prefab}: {ex}");
            }
        }

        /// <summary>
        /// Makes one copy per distinct original material, including those on inactive children, and
        /// shares it between renderers through `map`. The originals are left unchanged. Returns the
        /// number of copies made.
        /// </summary>
        private static int TintMaterials(GameObject prefab)
        {
            System.Collections.Generic.Dictionary<Material, Material> map = new System.Collections.Generic.Dictionary<Material, Material>();
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] shared = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material original = shared[i];
                    if (original == null) continue;
                    Material copy;
                    if (!map.TryGetValue(original, out copy))
                    {
                        copy = new Material(original) { name = original.name + "_ElralixSeaDragon" };
                        if (copy.HasProperty("_Color"))
                        {
                            Color c = copy.GetColor("_Color");
                            // Red and green are scaled down and blue up, with blue capped at 1.5:
                            // a `_Color` of (0.5, 0.5, 0.5) becomes (0.36, 0.44, 0.55), with alpha
                            // kept.
                            copy.SetColor("_Color", new Color(c.r * MaterialTint.r, c.g * MaterialTint.g,
                                Mathf.Min(1.5f, c.b * MaterialTint.b), c.a));
                        }
                        map[original] = copy;
                    }
                    shared[i] = copy;
                    changed = true;
                }
                // `sharedMaterials` hands out a copy of the array, so the edited array must be
                // assigned back.
                if (changed) r.sharedMaterials = shared;
            }
            return map.Count;
        }

        /// <summary>
        /// Returns a status text for the log. Icons are left as they are when the base has none, on
        /// a Null graphics device, or when an exception occurs. The array is replaced only after
        /// every icon is done, and an icon that `Tinted` cannot copy keeps its original.
        /// </summary>
        private static string TintIcon(ItemDrop.ItemData.SharedData shared)
        {
            if (shared.m_icons == null || shared.m_icons.Length == 0) return "нет (у основы нет иконки)";
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return "ванильная (без графики)";
            try
            {
                Sprite[] icons = new Sprite[shared.m_icons.Length];
                for (int i = 0; i < icons.Length; i++)
                    icons[i] = Tinted(shared.m_icons[i]) ?? shared.m_icons[i];
                shared.m_icons = icons;
                return "тонированная копия";
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Морской дракон: иконка трофея не тонирована: " + ex.Message);
                return "ванильная (ошибка тонирования)";
            }
        }

        /// <summary>
        /// Blits the whole source texture into a temporary render target, which also works for an
        /// unreadable texture. It then reads only the sprite's rectangle into a new texture. The
        /// previous active target is restored and the temporary one released even on failure.
        /// Returns null for a missing texture or an empty rectangle.
        /// </summary>
        private static Sprite Tinted(Sprite source)
        {
            if (source == null || source.texture == null) return null;
            Rect r = source.textureRect;
            int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
            if (w <= 0 || h <= 0) return null;
            Texture2D src = source.texture;
            RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            RenderTexture prev = RenderTexture.active;
            Texture2D copy;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                copy = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = Prefab + "_icon" };
                copy.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
            }
            Color32[] pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Cold(pixels[i]);
            copy.SetPixels32(pixels);
            // The pixels are uploaded and the texture is made no longer readable; the pivot is
            // changed from pixels to a fraction of the sprite rectangle.
            copy.Apply(false, true);
            Vector2 pivot = new Vector2(source.pivot.x / source.rect.width, source.pivot.y / source.rect.height);
            Sprite sprite = Sprite.Create(copy, new Rect(0, 0, w, h), pivot, source.pixelsPerUnit);
            sprite.name = Prefab;
            return sprite;
        }

        /// <summary>
        /// Uses a Rec. 601 luminance, brightened by 15% plus 0.05 and capped at 1, and moves each
        /// channel 65% toward `IconCold` times that value, keeping alpha. For example, grey (128,
        /// 128, 128) gives a luminance of 0.502 and a boosted value of 0.627, and it becomes (128,
        /// 140, 149).
        /// </summary>
        private static Color32 Cold(Color32 c)
        {
            float r = c.r / 255f, g = c.g / 255f, b = c.b / 255f;
            float lum = 0.299f * r + 0.587f * g + 0.114f * b;
            float coldLum = Mathf.Min(1f, lum * 1.15f + 0.05f);
            r = Mathf.Lerp(r, IconCold.r * coldLum, IconStrength);
            g = Mathf.Lerp(g, IconCold.g * coldLum, IconStrength);
            b = Mathf.Lerp(b, IconCold.b * coldLum, IconStrength);
            return new Color32(
                (byte)Mathf.RoundToInt(Mathf.Clamp01(r) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(b) * 255f), c.a);
        }
    }
}
