/*
 * Harmony patches that swap a custom level into the run and change how the game handles it. After
 * the game picks a run level, a setting can force the custom level instead. While the custom level
 * is current, the patches replace level generation with a BowserRuntime coroutine, skip the level
 * points' NavMesh check, apply fog and ambient light straight from the Level asset, rebrand the
 * loading screen, and switch off item icon lights with a coroutine that tolerates destroyed items.
 * Each patch checks the level on its own, and a prefix that returns true lets the game's method
 * run unchanged.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Alranix.REPO.Bowser;

[HarmonyPatch(typeof(RunManager), nameof(RunManager.SetRunLevel))]
internal static class BowserPatchSetRunLevel
{
    /// <summary>
    /// As a postfix, this runs after the game has chosen its level, so the assignment overrides
    /// that choice. It does nothing if settings are not bound yet or the level has not been
    /// registered.
    /// </summary>
    private static void Postfix(RunManager __instance)
    {
        if (AlranixBowserPlugin.Settings == null || !AlranixBowserPlugin.Settings.ForceBowserLevel.Value)
        {
            return;
        }

        if (AlranixBowserPlugin.BowserLevel == null)
        {
            return;
        }

        __instance.levelCurrent = AlranixBowserPlugin.BowserLevel;
    }
}

[HarmonyPatch(typeof(LevelGenerator), nameof(LevelGenerator.Generate))]
internal static class BowserPatchGenerate
{
    /// <summary>
    /// Generate is a coroutine. Setting __result and returning false makes the caller iterate the
    /// replacement coroutine, and the game's own generation never runs.
    /// </summary>
    private static bool Prefix(LevelGenerator __instance, ref IEnumerator __result)
    {
        if (!AlranixBowserPlugin.IsBowserLevel(RunManager.instance ? RunManager.instance.levelCurrent : null))
        {
            return true;
        }

        __result = BowserRuntime.EnsureHost().GenerateBowserLevel(__instance);
        return false;
    }
}

[HarmonyPatch(typeof(LevelPoint), "NavMeshCheck")]
internal static class BowserPatchNavMeshCheck
{
    private static bool Prefix(ref IEnumerator __result)
    {
        if (!AlranixBowserPlugin.IsBowserLevel(RunManager.instance ? RunManager.instance.levelCurrent : null))
        {
            return true;
        }

        // An empty coroutine stands in for the NavMesh check, so it finishes without doing any
        // work.
        __result = BowserRuntime.EmptyCoroutine();
        return false;
    }
}

[HarmonyPatch(typeof(EnvironmentDirector), nameof(EnvironmentDirector.Setup))]
internal static class BowserPatchEnvironmentSetup
{
    /// <summary>
    /// This checks the level held by LevelGenerator rather than by RunManager. When the level
    /// matches, the original Setup is skipped completely. The level's fog and ambient values are
    /// therefore copied both into the director's fields and straight into RenderSettings.
    /// </summary>
    private static bool Prefix(EnvironmentDirector __instance)
    {
        if (!LevelGenerator.Instance)
        {
            return true;
        }

        var level = LevelGenerator.Instance.Level;
        if (!level || !AlranixBowserPlugin.IsBowserLevel(level))
        {
            return true;
        }

        var fog = level.FogColor;
        var ambient = level.AmbientColor;
        BowserAccess.SetEnvironmentFog(__instance, fog, level.FogStartDistance, level.FogEndDistance);
        BowserAccess.SetEnvironmentAmbient(__instance, ambient, level.AmbientColorAdaptation);

        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        RenderSettings.fogColor = fog;
        RenderSettings.fogStartDistance = level.FogStartDistance;
        RenderSettings.fogEndDistance = level.FogEndDistance;
        RenderSettings.ambientLight = ambient;
        RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;

        // If the director has no camera stored, Camera.main is used and written back into the
        // director.
        var mainCamera = BowserAccess.GetEnvironmentMainCamera(__instance);
        if (!mainCamera)
        {
            mainCamera = Camera.main;
            BowserAccess.SetEnvironmentMainCamera(__instance, mainCamera);
        }

        if (mainCamera)
        {
            // The clear color matches the fog, and geometry is clipped 10 units beyond the
            // full-fog distance. With a fog end of 90, the far plane is 100.
            mainCamera.clearFlags = CameraClearFlags.SolidColor;
            mainCamera.backgroundColor = fog;
            mainCamera.farClipPlane = level.FogEndDistance + 10f;
        }

        BowserAccess.SetEnvironmentDarkAdaptation(__instance, 0.2f);
        // The done flag is set by hand because the skipped original Setup would normally set it.
        BowserAccess.SetEnvironmentSetupDone(__instance, true);
        return false;
    }
}

[HarmonyPatch(typeof(LoadingUI), nameof(LoadingUI.LevelAnimationStart))]
internal static class BowserPatchLoadingUi
{
    /// <summary>
    /// The icon is found by this name under the level-name text's parent. Repeated loading screens
    /// therefore reuse one icon object instead of stacking new ones.
    /// </summary>
    private const string IconName = "Alranix Bowser Loading Icon";
    private static Sprite _loadingSprite;
    private static bool _loadingSpriteAttempted;

    /// <summary>
    /// For any other level, the icon is hidden so it does not stay visible from an earlier
    /// custom-level load. SetAsLastSibling draws each element on top of its siblings.
    /// </summary>
    private static void Postfix(LoadingUI __instance)
    {
        if (!AlranixBowserPlugin.IsBowserLevel(LevelGenerator.Instance ? LevelGenerator.Instance.Level : null))
        {
            HideIcon(__instance);
            return;
        }

        if (__instance.levelNumberText != null)
        {
            __instance.levelNumberText.text = "FINAL BOSS";
            __instance.levelNumberText.color = new Color(1f, 0.45f, 0.15f);
            __instance.levelNumberText.gameObject.SetActive(true);
            __instance.levelNumberText.transform.SetAsLastSibling();
        }

        if (__instance.levelNameText != null)
        {
            __instance.levelNameText.text = "Alranix - Bowser";
            __instance.levelNameText.color = new Color(1f, 0.7f, 0.25f);
            __instance.levelNameText.gameObject.SetActive(true);
            __instance.levelNameText.transform.SetAsLastSibling();
        }

        ApplyIcon(__instance);
    }

    private static void ApplyIcon(LoadingUI loadingUI)
    {
        if (loadingUI.levelNameText == null)
        {
            return;
        }

        var sprite = GetLoadingSprite();
        if (sprite == null)
        {
            return;
        }

        var parent = loadingUI.levelNameText.transform.parent;
        if (parent == null)
        {
            return;
        }

        // The new icon is anchored at the parent's center, 150 pixels above it, in a 170 by 170
        // box. If an existing object of that name has no Image component, nothing is applied.
        var existing = parent.Find(IconName);
        Image image;
        if (existing != null)
        {
            image = existing.GetComponent<Image>();
        }
        else
        {
            var go = new GameObject(IconName);
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = new Vector2(0f, 150f);
            rect.sizeDelta = new Vector2(170f, 170f);
            image = go.AddComponent<Image>();
        }

        if (image == null)
        {
            return;
        }

        image.sprite = sprite;
        image.color = Color.white;
        image.preserveAspect = true;
        image.raycastTarget = false;
        image.gameObject.SetActive(true);
        image.transform.SetAsLastSibling();
    }

    private static void HideIcon(LoadingUI loadingUI)
    {
        if (loadingUI == null || loadingUI.levelNameText == null)
        {
            return;
        }

        var parent = loadingUI.levelNameText.transform.parent;
        if (parent == null)
        {
            return;
        }

        var existing = parent.Find(IconName);
        if (existing != null)
        {
            existing.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// The file is read at most once. A missing or unreadable image is cached as null, and every
    /// later call returns null without retrying.
    /// </summary>
    private static Sprite GetLoadingSprite()
    {
        if (_loadingSpriteAttempted)
        {
            return _loadingSprite;
        }

        _loadingSpriteAttempted = true;
        string path = System.IO.Path.Combine(AlranixBowserPlugin.PluginDirectory, "loading.png");
        if (!System.IO.File.Exists(path))
        {
            return null;
        }

        // The 2 by 2 size is only a starting size; LoadImage resizes the texture to the image's
        // real size.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        if (!tex.LoadImage(System.IO.File.ReadAllBytes(path)))
        {
            return null;
        }

        // The sprite covers the whole texture, pivots at its center, and uses 100 pixels per unit.
        _loadingSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        return _loadingSprite;
    }
}

[HarmonyPatch(typeof(ItemManager), "TurnOffIconLights")]
internal static class BowserPatchIconLights
{
    /// <summary>
    /// Swaps the game's icon-light coroutine for the version below, but only on the custom level.
    /// </summary>
    private static bool Prefix(ItemManager __instance, ref IEnumerator __result)
    {
        if (!AlranixBowserPlugin.IsBowserLevel(RunManager.instance ? RunManager.instance.levelCurrent : null))
        {
            return true;
        }

        __result = SafeTurnOffIconLights(__instance);
        return false;
    }

    private static IEnumerator SafeTurnOffIconLights(ItemManager itemManager)
    {
        if (itemManager.itemIconLights == null)
        {
            yield break;
        }

        if (SemiFunc.RunIsShop() || SemiFunc.MenuLevel())
        {
            itemManager.itemIconLights.SetActive(false);
            yield break;
        }

        // The coroutine polls every 0.2 seconds until the level reports it has been generated.
        while (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            yield return new WaitForSeconds(0.2f);
        }

        // Each pass removes destroyed items, then waits 0.2 seconds while any remaining item does
        // not yet report an icon. When the list is null, the loop is skipped and the lights are
        // turned off at once.
        while (itemManager.spawnedItems != null)
        {
            itemManager.spawnedItems.RemoveAll(item => item == null);
            bool waiting = false;
            for (int i = 0; i < itemManager.spawnedItems.Count; i++)
            {
                var item = itemManager.spawnedItems[i];
                if (item != null && !BowserAccess.GetItemHasIcon(item))
                {
                    waiting = true;
                    break;
                }
            }

            if (!waiting)
            {
                break;
            }

            yield return new WaitForSeconds(0.2f);
        }

        itemManager.itemIconLights.SetActive(false);
    }
}
