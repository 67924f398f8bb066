/*
 * Loads the boss and star prefabs from a bundle file in the plugin directory, creates configured
 * copies of them, and provides measuring and bone-lookup helpers for those copies. Both Create
 * methods first pass through EnsureLoaded, which caches the prefabs and makes only one load
 * attempt per session. After a failed attempt, later calls return false or null without reading
 * the file again. Callers size an instance with ComputeScale, which relies on ComputeBounds, and
 * find attachment points with FindBone or FindTailBone by matching transform names.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Alranix.REPO.Bowser;

/// <summary>
/// Loads the boss and star models from the plugin's asset bundle.
/// </summary>
internal static class BowserModel
{
    /// <summary>
    /// Height in world units that ComputeScale scales a model toward.
    /// </summary>
    public const float TargetHeight = 4.6f;

    private static AssetBundle _bundle;
    private static GameObject _prefab;
    private static GameObject _starPrefab;
    /// <summary>
    /// This flag is set before any file access and is never cleared here. Any failure, including a
    /// bundle with no usable prefab, is therefore final for the session.
    /// </summary>
    private static bool _loadAttempted;

    public static bool EnsureLoaded()
    {
        if (_prefab != null)
        {
            return true;
        }

        if (_loadAttempted)
        {
            return false;
        }

        _loadAttempted = true;
        string path = Path.Combine(AlranixBowserPlugin.PluginDirectory, "alranixbowser.bundle");
        if (!File.Exists(path))
        {
            AlranixBowserPlugin.Log.LogError($"Alranix Bowser bundle missing at {path}");
            return false;
        }

        _bundle = AssetBundle.LoadFromFile(path);
        if (_bundle == null)
        {
            AlranixBowserPlugin.Log.LogError("Alranix Bowser bundle failed to load.");
            return false;
        }

        // Both prefabs are chosen by exact asset name. If the same name appears more than once,
        // the later asset replaces the earlier one.
        var all = _bundle.LoadAllAssets<GameObject>();
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name == "AlranixBowser")
            {
                _prefab = all[i];
            }
            else if (all[i].name == "AlranixStar")
            {
                _starPrefab = all[i];
            }
        }

        // Fallback when no asset is named "AlranixBowser": take the first GameObject that is not
        // the star.
        if (_prefab == null)
        {
            // If the bundle holds only the star, this loop finds nothing and the load fails below.
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != _starPrefab)
                {
                    _prefab = all[i];
                    break;
                }
            }
        }

        if (_prefab == null)
        {
            AlranixBowserPlugin.Log.LogError("Alranix Bowser prefab missing from bundle.");
            return false;
        }

        AlranixBowserPlugin.Log.LogInfo($"Alranix Bowser model loaded: {_prefab.name}");
        return true;
    }

    /// <summary>
    /// Returns null when loading failed. Passing false to Instantiate keeps the prefab's local
    /// position, rotation and scale relative to the parent.
    /// </summary>
    public static GameObject CreateInstance(Transform parent)
    {
        if (!EnsureLoaded())
        {
            return null;
        }

        var instance = Object.Instantiate(_prefab, parent, false);
        instance.name = "Alranix Bowser Model";
        RelinkMaterials(instance);
        return instance;
    }

    /// <summary>
    /// The star is optional: this returns null when the bundle has no star asset, even if the boss
    /// prefab loaded.
    /// </summary>
    public static GameObject CreateStarInstance(Transform parent)
    {
        if (!EnsureLoaded() || _starPrefab == null)
        {
            return null;
        }

        var instance = Object.Instantiate(_starPrefab, parent, false);
        instance.name = "Alranix Star Model";
        RelinkMaterials(instance);
        BrightenStar(instance);
        return instance;
    }

    /// <summary>Lift near-black star materials and add emission so the star reads as bright.</summary>
    private static void BrightenStar(GameObject instance)
    {
        // Reading the materials property gives this renderer its own material copies, so these
        // edits do not change the bundle's shared materials.
        var tint = new Color(1f, 0.85f, 0.2f);
        var renderers = instance.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            var mats = renderers[i].materials;
            for (int m = 0; m < mats.Length; m++)
            {
                var material = mats[m];
                if (material == null)
                {
                    continue;
                }

                var tex = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                var col = material.HasProperty("_Color") ? material.color : Color.white;
                // For example, a color of (0.1, 0.1, 0.05) sums to 0.25 and counts as near-black.
                // It becomes white if a texture will show through, and otherwise the gold tint.
                bool nearBlack = col.r + col.g + col.b < 0.3f;
                if (nearBlack)
                {
                    material.color = tex != null ? Color.white : tint;
                }

                // Emission is turned on for every material. Textured materials emit their own
                // texture at 1.1 times white. Untextured ones emit the tint times 1.9, which gives
                // RGB (1.9, 1.615, 0.38).
                material.EnableKeyword("_EMISSION");
                if (tex != null)
                {
                    material.SetTexture("_EmissionMap", tex);
                    material.SetColor("_EmissionColor", Color.white * 1.1f);
                }
                else
                {
                    material.SetColor("_EmissionColor", tint * 1.9f);
                }
            }
        }
    }

    /// <summary>Re-points materials named "Standard" at the runtime "Standard" shader.</summary>
    private static void RelinkMaterials(GameObject instance)
    {
        // If the runtime cannot find the Standard shader, materials are left unchanged.
        var standard = Shader.Find("Standard");
        if (standard == null)
        {
            return;
        }

        var renderers = instance.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length; i++)
        {
            // This edits sharedMaterials, so the change applies to the bundle's material assets
            // themselves. Later instances therefore already use the runtime shader.
            var materials = renderers[i].sharedMaterials;
            for (int m = 0; m < materials.Length; m++)
            {
                var material = materials[m];
                if (material == null || material.shader == null)
                {
                    continue;
                }

                // The shader is matched by name because the copy loaded from the bundle is a
                // different object from the one found at runtime.
                if (material.shader.name == "Standard" && material.shader != standard)
                {
                    material.shader = standard;
                }
            }
        }
    }

    /// <summary>Uniform scale so the model's mesh height reads as TargetHeight world units.</summary>
    public static float ComputeScale(GameObject instance)
    {
        // Bounds are measured in world space, so the result is relative to the instance's current
        // scale. For example, a model 2.3 units tall gets a factor of 4.6 / 2.3 = 2.
        var bounds = ComputeBounds(instance);
        float height = bounds.size.y;
        // A height of 0.01 or less, including the zero-size bounds returned when no renderer is
        // active, gives a factor of 1 instead of an extreme value.
        if (height <= 0.01f)
        {
            return 1f;
        }

        return TargetHeight / height;
    }

    /// <summary>World-space bounds over all active renderers of the instance.</summary>
    public static Bounds ComputeBounds(GameObject instance)
    {
        // Inactive renderers are excluded here and again by the activeInHierarchy check. If none
        // are active, the result is a zero-size box at the instance's position.
        var renderers = instance.GetComponentsInChildren<Renderer>(false);
        var hasAny = false;
        var result = new Bounds(instance.transform.position, Vector3.zero);
        for (int i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            if (!renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (!hasAny)
            {
                result = renderer.bounds;
                hasAny = true;
            }
            else
            {
                result.Encapsulate(renderer.bounds);
            }
        }

        return result;
    }

    /// <summary>
    /// The token is compared against lowercased names, so it must be lowercase to match. A deepest
    /// value of true picks the match with the most ancestors, and false picks the one with the
    /// fewest. Because the comparison is strict, the first match found wins a tie. Returns null
    /// when no name contains the token.
    /// </summary>
    public static Transform FindBone(GameObject instance, string token, bool deepest)
    {
        var all = instance.GetComponentsInChildren<Transform>(true);
        Transform best = null;
        int bestDepth = deepest ? -1 : int.MaxValue;
        for (int i = 0; i < all.Length; i++)
        {
            var transform = all[i];
            if (!transform.name.ToLowerInvariant().Contains(token))
            {
                continue;
            }

            int depth = Depth(transform);
            if (deepest ? depth > bestDepth : depth < bestDepth)
            {
                bestDepth = depth;
                best = transform;
            }
        }

        return best;
    }

    public static Transform FindTailBone(GameObject instance)
    {
        var all = instance.GetComponentsInChildren<Transform>(true);
        var tails = new List<Transform>();
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name.ToLowerInvariant().Contains("tail"))
            {
                tails.Add(all[i]);
            }
        }

        if (tails.Count == 0)
        {
            return null;
        }

        // Tail transforms are sorted shallowest first, and the one about three quarters of the way
        // down the chain is picked. Four matches give index 3, and five give round(3.75) = 4. Six
        // give index 4, because RoundToInt rounds 4.5 to the even number.
        tails.Sort((a, b) => Depth(a).CompareTo(Depth(b)));
        int tailIndex = Mathf.Clamp(Mathf.RoundToInt(tails.Count * 0.75f), 0, tails.Count - 1);
        return tails[tailIndex];
    }

    /// <summary>
    /// Counts every ancestor up to the scene root, not only those inside the instance.
    /// </summary>
    private static int Depth(Transform transform)
    {
        int depth = 0;
        while (transform.parent != null)
        {
            depth++;
            transform = transform.parent;
        }

        return depth;
    }
}
