// Jobs 1 to 4: loading, building the cow, the enemy pool and the debug menu; and ObjLoader's rules.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CowMod;
using UnityEngine;
using Xunit;

public class PluginTests
{
    [Fact]
    public void Load_ClampsAndWritesTheConfigAndLoadsTheClipsAfterAFrame()
    {
        // The configured 3 is below the minimum and is written back as 10. The file also keeps the
        // default 600 and holds 18 "## " headings.
        Session s = new Session("[Spawning]", "Rampage timer = 3");
        Assert.Contains("[Info   :    Cow] Cow v1.0.0 loaded.", s.All);
        string file = File.ReadAllText(s.ConfigFile);
        Assert.Contains("Rampage timer = 10", file);
        Assert.Contains("# Default value: 600", file);
        Assert.Equal(18, Regex.Matches(file, "(?m)^## ").Count);
        // The clip lists are empty right after loading and filled after a frame's wait of 0.04 s,
        // each clip about 1 s long.
        Assert.Empty(CowPlugin.Moos);

        s.Run("wait 0.04");
        Assert.Equal(1f, CowPlugin.Moos.Single().length, 1);
        Assert.Equal(("cow_alt1", 1f), (CowPlugin.AltSounds.Single().name, MathF.Round(CowPlugin.AltSounds[0].length, 1)));
    }

    [Fact]
    public void Build_ClonesTheAnimalWithTheCowModelColliderAndHealth()
    {
        Session s = new Session("[Cow]", "Model scale = 0.5", "Health per player = 200");
        s.Run("wait 0.04");
        // The build is logged only after that frame wait.
        Assert.Contains("[Cow] built from vanilla 'Enemy - Animal' (Enemy - Animal).", s.All);

        GameObject cow = (GameObject)Resources.Load(CowEnemy.ResourcePath, typeof(GameObject));
        Assert.Equal("Enemy - Cow", cow.name);
        MeshFilter model = cow.GetComponentsInChildren<MeshFilter>(true).Single();
        Assert.Equal(("CowModel", "Rigidbody"), (model.name, model.transform.parent.name));
        // The mesh is 0.9 by 1.8 by 3.2, and the configured 0.5 is applied as the CowModel's local
        // scale.
        Assert.Equal((0.9f, 1.8f, 3.2f), (model.sharedMesh.bounds.size.x, model.sharedMesh.bounds.size.y, model.sharedMesh.bounds.size.z));
        Assert.Equal(0.5f, model.transform.localScale.x);
        // The Animal's skinned renderers, Animator and EnemyAnimalAnim are all disabled, so only
        // CowModel draws.
        Assert.All(cow.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.False(r.enabled));
        Assert.False(cow.GetComponentInChildren<Animator>(true).enabled);
        Assert.False(cow.GetComponentInChildren<EnemyAnimalAnim>(true).enabled);
        BoxCollider box = cow.GetComponentsInChildren<BoxCollider>(true).Single(b => b.enabled);
        Assert.Equal("BodyCollider", box.name);
        // Height is mesh height × 0.85 × scale: 1.8 × 0.85 × 0.5 = 0.765. The centre at half that,
        // 0.3825, puts the box's bottom at y 0.
        Assert.Equal(1.8f * 0.85f * 0.5f, box.size.y, 4);
        Assert.Equal(box.size.y / 2f, box.center.y, 4);
        Assert.True(cow.GetComponentInChildren<EnemyRigidbody>(true).playerCollision.enabled);
        // Health per player 200 becomes the prefab's base health.
        Assert.Equal(200, cow.GetComponentInChildren<EnemyHealth>(true).health);
    }

    [Fact]
    public void EnemyPool_TheCowJoinsOnceAndSpawnsInEachLevel_UnlessItIsOff()
    {
        Session s = new Session();
        string log = s.Run("wait 2", "level", "wait 2", "status");
        // Across two levels the pool message appears once while the cow spawns once per level.
        Assert.Single(Regex.Matches(s.All, "Cow added to the enemy spawn pool."));
        Assert.Equal(2, Regex.Matches(s.All, @"\[Game\] Cow spawned").Count);
        Assert.Matches(@"\[Status\] Cow at .*, health 120, speed 1.6, spawned", log);
        Assert.Matches(@"\[Status\] Animal at .*, spawned", log);
        Assert.Contains("[Status] difficulty 1: Enemy - Animal, Enemy - Cow" + Environment.NewLine, log);

        // With the pool off only the Animal spawns, and difficulty 1 lists it alone.
        Session off = new Session("[Spawning]", "In enemy pool = false");
        log = off.Run("wait 2", "status");
        Assert.Contains("[Game] Animal spawned", log);
        Assert.DoesNotContain("Cow spawned", log);
        Assert.Contains("[Status] difficulty 1: Enemy - Animal" + Environment.NewLine, log);
    }

    [Fact]
    public void DebugMenu_ShowsOnF6AndEachButtonAnswers()
    {
        Session s = new Session("[Spawning]", "In enemy pool = false");
        s.Run("wait 1.5", "key F6");
        // Drawn lists the GUI items in order: three buttons and an empty status label.
        Assert.Equal(new[] { "button: Spawn cow", "button: Hurt nearest cow", "button: Start rampage", "label: " }, Engine.Drawn);
        Assert.Contains("[Info   :    Cow] No cow to hurt.", s.Run("click Hurt nearest cow"));
        Assert.Contains("Cow spawning ~12 m away (takes a few seconds).", s.Run("click Spawn cow"));
        Assert.Contains("label: Cow spawning ~12 m away (takes a few seconds).", Engine.Drawn);
        s.Run("wait 1");
        Assert.InRange(Session.FromPlayer(Session.Cow), 9.5f, 16.5f);
        // The button hurts by 50, taking the cow from 120 to 70. A second Start reports that the
        // rampage is already active.
        Assert.Contains("Hurt the nearest cow for 50.", s.Run("click Hurt nearest cow"));
        Assert.Equal(70, Session.Health(Session.Cow).healthCurrent);
        Assert.Contains("Rampage started.", s.Run("click Start rampage"));
        Assert.Contains("Rampage already active.", s.Run("click Start rampage"));

        s.Run("key F6");
        Assert.DoesNotContain("button: Spawn cow", Engine.Drawn);
        // A client can still open the menu, but spawning is refused.
        s.Run("client", "key F6");
        Assert.Contains("Only the host can spawn the cow.", s.Run("click Spawn cow"));
    }

    [Fact]
    public void ObjLoader_FansFacesResolvesNegativeIndicesFillsNormalsAndCentresOnTheBase()
    {
        string path = Path.GetTempFileName();
        // Negative indices count back from the last vertex, so -4 to -1 become 0 to 3. The quad
        // fans into (0,2,1) and (0,3,2), the second and third index of each triangle swapped.
        File.WriteAllLines(path, new[] { "v 0 1 0", "v 2 1 0", "v 2 3 0", "v 0 3 0", "f -4 -3 -2 -1" });
        Mesh quad = ObjLoader.Load(path);
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, quad.triangles);
        // The vertices span x 0 to 2 and y 1 to 3, so centring on the base shifts them by (-1, -1,
        // 0), leaving centre x and z at 0 and the bottom at y 0.
        Assert.Equal((0f, 0f, 0f), (quad.bounds.center.x, quad.bounds.min.y, quad.bounds.center.z));
        // Without vn lines the normals are computed, here +z for the flat quad.
        Assert.All(quad.normals, n => Assert.Equal((0f, 0f, 1f), (n.x, n.y, n.z)));

        File.WriteAllLines(path, new[] { "v 0 0 0", "v 1 0 0", "v 0 0 1", "vn 1 0 0", "f 1//1 2//1 3//1" });
        // Given vn normals come out with x negated: 1 becomes -1.
        Assert.All(ObjLoader.Load(path).normals, n => Assert.Equal(-1f, n.x));
        File.Delete(path);
    }
}
