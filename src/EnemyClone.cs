/*
 * Builds a new enemy type at runtime from copies of a vanilla enemy prefab and its EnemySetup.
 * EnsureBuilt finds a vanilla setup whose prefab holds the base component, copies that prefab
 * under a hidden persistent holder, and runs the customise delegate on the copy. It then copies
 * the setup and points its spawn list at a new PrefabRef for the clone's resource path. ByPath
 * maps that path to the template, and the Harmony prefix on Resources.Load returns the template
 * for it. The static helpers are for customise delegates to use.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CowMod;

// Builds a custom enemy from one of the game's own enemy prefabs by cloning
// it, then letting a delegate swap the model/animation for a modded one.
internal sealed class EnemyClone
{
    internal readonly string ResourcePath;
    internal readonly string DisplayName;

    /// <summary>
    /// Component type that marks the vanilla enemy to copy; FindBase takes the first prefab that
    /// contains it.
    /// </summary>
    private readonly System.Type _baseComponent;
    private readonly System.Action<GameObject> _customise;

    /// <summary>
    /// Template and Setup are assigned together only after a full build; Ready needs both.
    /// </summary>
    internal GameObject? Template;
    internal EnemySetup? Setup;
    internal EnemySetup? BaseSetup;   // the vanilla setup this clone was built from

    /// <summary>
    /// Unscaled time before which EnsureBuilt will not try again.
    /// </summary>
    private float _nextTry;
    /// <summary>
    /// Set when a build throws; after that EnsureBuilt always returns false.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Shared by all clones and created on the first build that finds a base.
    /// </summary>
    private static GameObject? _holder;

    internal EnemyClone(string resourcePath, string displayName, System.Type baseComponent, System.Action<GameObject> customise)
    {
        ResourcePath = resourcePath;
        DisplayName = displayName;
        _baseComponent = baseComponent;
        _customise = customise;
    }

    internal bool Ready => Template != null && Setup != null;

    // Call every frame until it returns true; retries at most every two seconds.
    internal bool EnsureBuilt()
    {
        if (Ready) return true;
        if (_failed) return false;
        // A missing vanilla enemy, where FindBase returns false, is retried later. Unscaled time
        // keeps a zero timescale from stalling retries.
        if (Time.unscaledTime < _nextTry) return false;
        _nextTry = Time.unscaledTime + 2f;

        try
        {
            if (!FindBase(out EnemySetup? baseSetup, out PrefabRef? basePrefabRef, out GameObject? basePrefab)) return false;

            // Kept under an inactive, hidden holder that survives scene loads.
            if (_holder == null)
            {
                _holder = new GameObject("ModEnemyTemplates");
                _holder.SetActive(false);
                _holder.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_holder);
            }

            // The holder is inactive, so the copy's components stay dormant while it serves as a
            // template.
            GameObject clone = Object.Instantiate(basePrefab!, _holder.transform);
            clone.name = "Enemy - " + DisplayName;
            EnemyParent? enemyParent = clone.GetComponentInChildren<EnemyParent>(true);
            if (enemyParent != null) enemyParent.enemyName = DisplayName;

            _customise(clone);

            PrefabRef cloneRef = new PrefabRef();
            cloneRef.SetPrefab(clone, ResourcePath);

            // The setup is copied and gets its own spawn list, leaving the vanilla setup
            // untouched. Every entry except the base prefab's reference, matched by identity, is
            // shared with the original.
            EnemySetup setup = Object.Instantiate(baseSetup!);
            setup.name = "Enemy - " + DisplayName;
            setup.hideFlags = HideFlags.HideAndDontSave;
            setup.spawnObjects = new List<PrefabRef>();
            foreach (PrefabRef existing in baseSetup!.spawnObjects)
                setup.spawnObjects.Add(ReferenceEquals(existing, basePrefabRef) ? cloneRef : existing);

            Template = clone;
            Setup = setup;
            BaseSetup = baseSetup;
            // Registering the clone here also lets FindBase skip it on later builds.
            ByPath[ResourcePath] = clone;
            Debug.Log($"[{DisplayName}] built from vanilla '{baseSetup!.name}' ({basePrefab!.name}).");
            return true;
        }
        catch (System.Exception e)
        {
            _failed = true;
            Debug.LogError($"[{DisplayName}] failed to build from the vanilla enemy:\n{e}");
            return false;
        }
    }

    private bool FindBase(out EnemySetup? setup, out PrefabRef? prefabRef, out GameObject? prefab)
    {
        setup = null; prefabRef = null; prefab = null;
        // Scans all EnemySetup objects Unity holds, in the order it returns them; the first match
        // wins.
        foreach (EnemySetup candidate in Resources.FindObjectsOfTypeAll<EnemySetup>())
        {
            if (candidate == null || candidate.spawnObjects == null) continue;
            if (candidate.name.StartsWith("Enemy - " + DisplayName, System.StringComparison.Ordinal)) continue; // skip our own
            foreach (PrefabRef reference in candidate.spawnObjects)
            {
                GameObject? p = null;
                // A reference whose Prefab getter throws is treated as empty.
                try { p = reference != null ? reference.Prefab : null; } catch { }
                if (p == null || ByPath.ContainsValue(p)) continue;                 // our own clone
                if (p.GetComponentInChildren(_baseComponent, true) == null) continue; // not this base type
                if (p.transform.parent != null) continue;                              // a parked template, not the actual prefab
                setup = candidate; prefabRef = reference; prefab = p;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when c sits under an EnemyParent that also holds a T anywhere below it, inactive
    /// children included; false for a null c.
    /// </summary>
    internal static bool IsClone<T>(Component c) where T : Component
    {
        EnemyParent? parent = c != null ? c.GetComponentInParent<EnemyParent>() : null;
        return parent != null && parent.GetComponentInChildren<T>(true) != null;
    }

    // Hides the base enemy's renderers, animators and base-type animation component
    // (the cow model replaces them).
    internal static void HideVanillaVisuals(GameObject template, System.Type? animComponent)
    {
        foreach (Renderer r in template.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh and skinned renderers are hidden; other renderer kinds stay on.
            if (r is MeshRenderer || r is SkinnedMeshRenderer) r.enabled = false;
        }
        foreach (Animator a in template.GetComponentsInChildren<Animator>(true)) a.enabled = false;
        if (animComponent != null)
        {
            foreach (Component anim in template.GetComponentsInChildren(animComponent, true))
                if (anim is Behaviour b) b.enabled = false;
        }
    }

    // Replaces the body's colliders with a box whose bottom face sits at the
    // lowest point of the old colliders, and returns that foot position.
    internal static Vector3 ReplaceBodyCollider(EnemyRigidbody body, Vector3 size, out BoxCollider box)
    {
        Transform t = body.transform;

        // Gather the body's solid colliders in the body's local space, and disable them.
        Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        Vector3 max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
        Collider? source = null;
        foreach (Collider c in t.GetComponentsInChildren<Collider>(true))
        {
            // Triggers and the body's playerCollision collider are left enabled and kept out of
            // the bounds.
            if (c.isTrigger || c == body.playerCollision) continue;
            foreach (Vector3 corner in LocalCorners(c))
            {
                // Each corner goes from the collider's local space to world space and then into
                // the body's space, so nested and rotated colliders all add to one box.
                Vector3 local = t.InverseTransformPoint(c.transform.TransformPoint(corner));
                min = Vector3.Min(min, local);
                max = Vector3.Max(max, local);
            }
            // The first solid collider supplies the layer, tag and physics material, and is
            // checked for a PhysGrabObjectCollider.
            if (source == null) source = c;
            c.enabled = false;
        }

        // With no solid collider, the foot point stays at the body's origin.
        Vector3 footCenter = source != null
            ? new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f)
            : Vector3.zero;

        GameObject colliderObject = new GameObject("BodyCollider");
        colliderObject.transform.SetParent(t, false);
        if (source != null)
        {
            // Match the old collider's layer and tag.
            colliderObject.layer = source.gameObject.layer;
            colliderObject.tag = source.gameObject.tag;
        }
        box = colliderObject.AddComponent<BoxCollider>();
        box.size = size;
        // Raising the centre by half the height puts the bottom face on the foot point. Example:
        // old bounds from (-0.5, 0, -1) to (0.5, 2, 1) give foot (0, 0, 0); a box 1.7 m tall then
        // gets centre (0, 0.85, 0).
        box.center = footCenter + new Vector3(0f, size.y * 0.5f, 0f);
        if (source != null) box.sharedMaterial = source.sharedMaterial;
        if (source != null && source.GetComponent<PhysGrabObjectCollider>() != null)
            colliderObject.AddComponent<PhysGrabObjectCollider>();
        return footCenter;
    }

    private static IEnumerable<Vector3> LocalCorners(Collider c)
    {
        Vector3 center;
        Vector3 half;
        switch (c)
        {
            case BoxCollider b: center = b.center; half = b.size * 0.5f; break;
            case SphereCollider s: center = s.center; half = Vector3.one * s.radius; break;
            case CapsuleCollider cap:
                center = cap.center; half = Vector3.one * cap.radius;
                // Along its axis the capsule gets half its height, but never less than its radius.
                // Example: radius 0.5 and height 3 on y give half extents (0.5, 1.5, 0.5).
                half[cap.direction] = Mathf.Max(cap.radius, cap.height * 0.5f);
                break;
            case MeshCollider m when m.sharedMesh != null:
                center = m.sharedMesh.bounds.center; half = m.sharedMesh.bounds.extents;
                break;
            default:
                // Other collider types, and mesh colliders without a mesh, add no corners.
                yield break;
        }
        // Bits 0, 1 and 2 of i choose the sign on x, y and z. Example: i = 5 (binary 101) gives
        // (+x, -y, +z).
        for (int i = 0; i < 8; i++)
            yield return center + new Vector3((i & 1) == 0 ? -half.x : half.x,
                                              (i & 2) == 0 ? -half.y : half.y,
                                              (i & 4) == 0 ? -half.z : half.z);
    }

    /// <summary>
    /// Filled by EnsureBuilt; read by FindBase and the Resources.Load prefix.
    /// </summary>
    internal static readonly Dictionary<string, GameObject> ByPath = new Dictionary<string, GameObject>();
}

// The game loads enemy templates by resource path; hand back our clone for
// paths we registered.
[HarmonyPatch(typeof(Resources), "Load", typeof(string), typeof(System.Type))]
internal static class EnemyCloneResourcesPatch
{
    /// <summary>
    /// Harmony binds path and systemTypeInstance by name to the parameters of
    /// Resources.Load(string, Type). Returning false skips the original and returns __result;
    /// returning true lets the original run.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(string path, System.Type systemTypeInstance, ref Object? __result)
    {
        // Only answers GameObject requests for a registered path whose template still exists.
        if (systemTypeInstance == typeof(GameObject) && path != null
            && EnemyClone.ByPath.TryGetValue(path, out GameObject template)
            && template != null)
        {
            __result = template;
            return false;
        }
        return true;
    }
}
