/*
 * Defines the cow as an EnemyClone of the vanilla EnemyAnimal enemy and supplies Customise, which
 * EnemyClone runs on the copied template. Customise hides the animal's visuals and adds CowBrain.
 * It also loads cow.obj from the plugin folder, swaps the body colliders for a box sized from the
 * mesh, hangs the mesh under the body and sets the template's health.
 */
using System.IO;
using Photon.Pun;
using UnityEngine;

namespace CowMod;

// Clones the vanilla Animal enemy and swaps in the cow model.
internal static class CowEnemy
{
    /// <summary>
    /// Path registered in EnemyClone.ByPath, under which the Resources.Load patch returns the cow
    /// template.
    /// </summary>
    internal const string ResourcePath = "Enemies/Enemy - Cow (CowMod)";

    private static void Customise(GameObject template)
    {
        EnemyClone.HideVanillaVisuals(template, typeof(EnemyAnimalAnim));

        EnemyAnimal animal = template.GetComponentInChildren<EnemyAnimal>(true);
        EnemyRigidbody body = template.GetComponentInChildren<EnemyRigidbody>(true);
        // An exception here makes EnsureBuilt mark the clone as failed and stop retrying.
        if (animal == null || body == null) throw new System.Exception("Animal enemy is missing EnemyAnimal or EnemyRigidbody.");

        // The cow brain goes on the object carrying the enemy's PhotonView.
        PhotonView? view = animal.GetComponent<PhotonView>() ?? animal.GetComponentInParent<PhotonView>();
        // Falls back to the EnemyAnimal object when no PhotonView is found on it or above it.
        GameObject root = view != null ? view.gameObject : animal.gameObject;
        root.AddComponent<CowBrain>();

        Mesh mesh = ObjLoader.Load(Path.Combine(CowPlugin.PluginDir, "cow.obj"));
        if (mesh == null) throw new System.Exception("cow.obj not found or empty.");
        float scale = CowPlugin.ModelScale.Value;

        // Simple box collider matching the model, replacing the animal's own colliders.
        Bounds b = mesh.bounds;
        // The box is a bit smaller than the mesh bounds before scaling. Example: bounds 1 x 2 x 2
        // at scale 1.5 give a box of 1.2 x 2.55 x 2.25.
        Vector3 boxSize = new Vector3(b.size.x * 0.8f, b.size.y * 0.85f, b.size.z * 0.75f) * scale;
        Vector3 anchor = EnemyClone.ReplaceBodyCollider(body, boxSize, out _);

        // Put the mesh under the body so it follows the collider.
        GameObject model = new GameObject("CowModel");
        model.transform.SetParent(body.transform, false);
        model.transform.localScale = Vector3.one * scale;
        // Moves the mesh so the centre of its bottom face sits on the collider's foot point.
        // Example: bounds centre (0, 1, 0.4), min.y 0 and scale 2 place the model at anchor minus
        // (0, 0, 0.8).
        model.transform.localPosition = anchor - new Vector3(b.center.x, b.min.y, b.center.z) * scale;
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = CreateMaterial();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        renderer.receiveShadows = true;

        EnemyHealth? health = template.GetComponentInChildren<EnemyHealth>(true);
        // Written to the template, so each cow spawned from it starts with this value.
        if (health != null) health.health = CowPlugin.HealthPerPlayer.Value;
    }

    private static Material CreateMaterial()
    {
        Texture2D? tex = null;
        string path = Path.Combine(CowPlugin.PluginDir, "cow_texture.png");
        if (File.Exists(path))
        {
            // The 2x2 size is only a starting size, since LoadImage resizes the texture to the
            // PNG; a failed decode leaves the material untextured.
            tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (tex.LoadImage(File.ReadAllBytes(path)))
            {
                tex.name = "cow_texture";
                tex.wrapMode = TextureWrapMode.Clamp;
            }
            else tex = null;
        }

        Shader? shader = null;
        // Stops at the first shader that exists and is supported; otherwise the result of the last
        // lookup is used.
        foreach (string name in new[] { "Standard", "Legacy Shaders/Diffuse", "Unlit/Texture" })
        {
            shader = Shader.Find(name);
            if (shader != null && shader.isSupported) break;
        }
        Material mat = new Material(shader) { name = "CowMaterial" };
        if (tex != null) mat.mainTexture = tex;
        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.12f);
        return mat;
    }

    /// <summary>
    /// One clone shared by the whole mod; CowDirector calls its EnsureBuilt every frame.
    /// </summary>
    internal static readonly EnemyClone Clone = new EnemyClone(ResourcePath, "Cow", typeof(EnemyAnimal), Customise);
}
