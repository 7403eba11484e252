/*
 * Builds the Fireball Wand's model out of generated prism meshes and small procedural worn
 * textures. It also repairs two parallel save arrays and moves the wand's catalogue entry when the
 * mod set changes, and it runs the zombie charge loop. PrepareArt must run before
 * BuildWandGeometry, because the spent-crystal remnant uses the shared splinter mesh. Brain-jar
 * and syringe charges are stored per client in zombieCharges on the host, which sends progress to
 * the holder. The holder's TickZombies re-sends input while the button stays down, and on the
 * server it ends zombies and checks charges.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using LethalLib.Modules;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Attaches a child model on the wand's layer and assembles it from lathed profiles (offset,
    /// ring positions along z, radius per ring), struts and plates. It also wires the igniter body,
    /// live crystal and hidden spent remnant into the item's PhysicsProp and CrewGear.
    /// </summary>
    private void BuildWandGeometry(Transform parent)
    {
        Transform w = new GameObject("Fireball Wand model").transform;
        w.gameObject.layer = parent.gameObject.layer;
        w.SetParent(parent, false);
        // Each seed gives a fixed speckle pattern, so every material here gets a distinct but
        // repeatable wear texture.
        Material oak = WornFinish(new Color32(91, 94, 88, 255), new Color32(146, 147, 130, 255), 11);
        Material brass = WornFinish(new Color32(144, 104, 62, 255), new Color32(209, 168, 101, 255), 27);
        staffBrass = brass;
        Material groove = WornFinish(new Color32(179, 103, 48, 255), new Color32(222, 169, 100, 255), 31);
        Material steel = WornFinish(new Color32(65, 54, 48, 255), new Color32(118, 99, 84, 255), 46);
        Material lava = Finish(new Color32(179, 54, 15, 255), true);
        Material magma = Finish(new Color32(246, 119, 37, 255), true);
        Material core = Finish(new Color32(255, 191, 91, 255), true);
        // A hexagonal prism running from z 0 to 1 with radius .5, which Strut and Part stretch
        // into rods, ribs and bolts.
        Mesh bore = Prism("Profil mocowań", 6, new[] { 0f, 1f }, new[] { .5f, .5f });
        Mesh plate = PrimitiveMesh(PrimitiveType.Cube);

        // Hilt, cross guard, spine, mounting race, and a faceted oak staff.
        Profile(w, "Rękojeść", steel, Vector3.zero, new[] { -.157f, -.127f, .062f, .102f }, new[] { .035f, .041f, .038f, .031f });
        Profile(w, "Pierścień rękojeści", brass, Vector3.zero, new[] { -.184f, -.178f, -.150f, -.143f }, new[] { .032f, .045f, .045f, .039f });
        Profile(w, "Dolny trzon", oak, Vector3.zero, new[] { -.847f, -.710f, -.338f, -.191f, -.151f }, new[] { .028f, .031f, .036f, .034f, .032f });
        Profile(w, "Stopa kostura", brass, Vector3.zero, new[] { StaffFoot, -.858f, -.813f, -.799f }, new[] { .026f, .042f, .041f, .029f });
        Profile(w, "Obejma kostura", groove, Vector3.zero, new[] { -.464f, -.453f, -.397f, -.388f }, new[] { .034f, .041f, .042f, .036f });
        for (int i = 0; i < 6; ++i)
        {
            Transform rune = Part("Żebro rękojeści", w, bore, i == 0 || i == 5 ? brass : steel, new Vector3(0f, 0f, -.141f + i * .041f), new Vector3(.091f, .087f, .013f));
            rune.localRotation = Quaternion.Euler(13f, 0f, -15f);
        }

        parent.GetComponent<PhysicsProp>().mainObjectRenderer = Profile(w, "Korpus zapalnika", oak, Vector3.zero, new[] { .034f, .077f, .106f, .300f, .450f, .569f }, new[] { .038f, .055f, .059f, .051f, .030f, .022f });
        Profile(w, "Pomarańczowy kołnierz", groove, Vector3.zero, new[] { .083f, .097f, .126f, .135f }, new[] { .057f, .063f, .062f, .057f });

        // The crown and crystal pieces all sit at this offset, so the crystal tip lands at WandTip
        // when the prism ends at WandTip.z - CrownExtension.
        Vector3 collar = new Vector3(.016f, .023f, CrownExtension);
        Profile(w, "Skuwka wieńcząca", brass, collar, new[] { .341f, .357f, .406f, .427f }, new[] { .034f, .045f, .054f, .045f });
        for (int side = -1; side <= 1; side += 2)
        {
            Vector3 low = new Vector3(side * .038f, .034f, .146f);
            Vector3 high = new Vector3(side * .020f + .016f, .028f, .556f);
            Strut(w, "Miedziana szyna", bore, brass, low, high, .017f);
            Strut(w, "Śruba szyny", bore, oak, low, low + Vector3.up * .009f, .015f);
        }
        Part("Tabliczka zapalnika", w, plate, steel, new Vector3(0f, .051f, .174f), new Vector3(.041f, .006f, .071f));
        for (int i = -1; i <= 1; ++i)
            Part("Pasek ostrzegawczy", w, plate, groove, new Vector3(0f, .055f, .174f + i * .019f), new Vector3(.031f, .002f, .005f)).Rotate(0f, 26f, 0f);

        // The faceted prism has three submeshes, which the next lines map onto the lava, magma and
        // core colours.
        Mesh crystal = Prism("Łupany kryształ", 6, new[] { .405f, .458f, .500f, WandTip.z - CrownExtension }, new[] { .014f, .051f, .045f, .001f }, true);
        Transform live = Part("Kryształ żaru", w, crystal, lava, collar, Vector3.one);
        live.GetComponent<MeshRenderer>().sharedMaterials = new[] { lava, magma, core };
        // Reuses the splinter mesh built in PrepareArt; if PrepareArt has not run yet, this part
        // gets no mesh.
        Transform spent = Part("Charred crystal remnant", w,
            splinter, steel, collar + Vector3.forward * .452f, new Vector3(.059f, .055f, .063f));
        CrewGear gear = parent.GetComponent<CrewGear>();
        gear.LiveContents = live;
        gear.UsedMark = spent.gameObject;

        // The remnant starts hidden; CrewGear can swap it in for LiveContents once the charge is
        // spent.
        gear.UsedMark.SetActive(false);
        for (int i = 0; i < 3; ++i)
        {
            // The prongs are spread 120° apart with a quarter-step offset: i = 0, 1, 2 gives 30°,
            // 150° and 270°.
            float angle = (i + .25f) * Mathf.PI * 2f / 3f;
            Vector3 radial = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            Vector3 root = collar + Vector3.forward * .398f + radial * .040f;
            Vector3 high = collar + Vector3.forward * .463f + radial * .056f;
            Vector3 prong = collar + Vector3.forward * .504f + radial * .039f;
            Strut(w, "Jarzmo kryształu", bore, oak, root, high, .033f);
            Strut(w, "Ząb jarzma", bore, brass, high, prong, .025f);
        }
    }

    /// <summary>
    /// Builds the shared projectile art only once; a non-null sphere means the other fields are
    /// already set.
    /// </summary>
    private void PrepareArt()
    {
        if (sphere)
        {
            return;
        }

        sphere = PrimitiveMesh(PrimitiveType.Sphere);
        splinter = Prism("Odłamek", 5, new[] { -.5f, -.34f, .27f, .5f }, new[] { .12f, .5f, .29f, .025f });
        ember = Finish(new Color(1f, .12f, .027f), true);
        flame = Finish(new Color(1f, .43f, .045f), true);
        core = Finish(new Color(1f, .85f, .45f), true);
    }

    /// <summary>
    /// Makes a 32×32 point-filtered, tiling texture from a seed. Each pixel is the paint colour
    /// scaled by 0.75–0.98. It is pulled 61% toward the exposed colour on diagonal streaks where (x
    /// + 2y) % 13 == 0 (for example x=1, y=6), and at random about once in 31 pixels.
    /// </summary>
    private static Material WornFinish(Color32 paint, Color32 exposed, int seed)
    {
        System.Random random = new(seed);
        Color32[] pixels = new Color32[32 * 32];
        for (int y = 0; y < 32; ++y) for (int x = 0; x < 32; ++x)
        {
            Color nick = Color.Lerp((Color)paint * (.75f + .23f * (float)random.NextDouble()), exposed, (x + y * 2) % 13 == 0 || random.Next(31) == 0 ? .61f : 0f);
            pixels[y * 32 + x] = nick;
        }
        Texture2D tex = new(32, 32, TextureFormat.RGBA32, true) { name = "Fireball Wand finish " + seed, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
        tex.SetPixels32(pixels);
        // Builds the mipmaps and then drops the CPU-side pixel copy, so the texture can't be read
        // or edited after this.
        tex.Apply(true, true);
        Material material = Finish(Color.white);
        // HDRP lit materials take their albedo from _BaseColorMap; the built-in fallback shaders
        // use _MainTex.
        material.SetTexture(material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", tex);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .27f);
        return material;
    }

    /// <summary>
    /// Prefers the HDRP shaders and falls back to built-in Unlit/Color or Standard when the HDRP
    /// shader isn't found. Instancing is on, so the many parts that share a material can be
    /// batched.
    /// </summary>
    private static Material Finish(Color color, bool unlit = false)
    {
        Shader shader = Shader.Find(unlit ? "HDRP/Unlit" : "HDRP/Lit");
        if (!shader)
        {
            shader = Shader.Find(unlit ? "Unlit/Color" : "Standard");
        }

        Material material = new(shader)
        {
            color = color,
            enableInstancing = true
        };
        // The unlit shader exposes its colour separately from the lit albedo.
        if (material.HasProperty("_UnlitColor"))
        {
            material.SetColor("_UnlitColor", color);
        }

        return material;
    }

    /// <summary>
    /// Borrows Unity's built-in primitive mesh by spawning a temporary primitive and keeping its
    /// shared mesh. The object is deactivated first because Destroy only takes effect at the end of
    /// the frame.
    /// </summary>
    private static Mesh PrimitiveMesh(PrimitiveType shape)
    {
        GameObject gameObject = GameObject.CreatePrimitive(shape);
        Mesh mesh = gameObject.GetComponent<MeshFilter>().sharedMesh;
        gameObject.SetActive(false);
        Object.Destroy(gameObject);
        return mesh;
    }

    /// <summary>
    /// An eight-sided lathe at unit scale; lengths and radii must be the same length, because each
    /// pair defines one ring.
    /// </summary>
    private static MeshRenderer Profile(Transform parent, string title, Material material, Vector3 offset, float[] lengths, float[] radii)
    { return Part(title, parent, Prism(title, 8, lengths, radii), material, offset, Vector3.one).GetComponent<MeshRenderer>(); }

    /// <summary>
    /// Places a z-aligned mesh at a, stretches its z to the distance to b, and turns it to face b.
    /// With the bore prism, width becomes the rod's diameter, because its radius is .5.
    /// </summary>
    private static void Strut(Transform parent, string title, Mesh mesh, Material material, Vector3 a, Vector3 b, float width)
    {
        Vector3 axis = b - a;
        // LookRotation is undefined when the up hint is parallel to the axis, so near-vertical
        // struts use forward as the hint.
        Part(title, parent, mesh, material, a, new Vector3(width, width, axis.magnitude)).localRotation = Quaternion.LookRotation(axis, Mathf.Abs(axis.normalized.y) > .99f ? Vector3.forward : Vector3.up);
    }

    /// <summary>
    /// Every part is parented without keeping world position, so position and size are read in the
    /// parent's local space.
    /// </summary>
    private static Transform Part(string title, Transform parent, Mesh mesh, Material material, Vector3 position, Vector3 size)
    {
        GameObject piece = new(title);
        if (parent) piece.layer = parent.gameObject.layer;
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = position;
        piece.transform.localScale = size;
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.AddComponent<MeshRenderer>().sharedMaterial = material;
        return piece.transform;
    }

    /// <summary>
    /// Lathes a prism along z: ring r has its corners at radius radii[r] and depth lengths[r], and
    /// both ends are closed with triangle fans. Each side quad gets its own four vertices, so
    /// RecalculateNormals gives flat, faceted shading.
    /// </summary>
    private static Mesh Prism(string name, int sides, float[] lengths, float[] radii, bool facetMaterials = false)
    {
        List<Vector3> vertices = new();
        List<Vector2> uvs = new();
        List<int>[] triangles = new List<int>[facetMaterials ? 3 : 1];
        for (int m = 0; m < triangles.Length; ++m) triangles[m] = new List<int>();
        int last = lengths.Length - 1;
        Vector3 Corner(int ring, int side)
        {
            // Puts the first corner a quarter step past the x axis; for sides = 8 that is 11.25°.
            float angle = Mathf.PI * (2f * side + .5f) / sides;
            return new Vector3(Mathf.Cos(angle) * radii[ring], Mathf.Sin(angle) * radii[ring], lengths[ring]);
        }
        void AddSide(int ring, int side)
        {
            int first = vertices.Count;
            vertices.Add(Corner(ring, side));
            vertices.Add(Corner(ring, side + 1));
            vertices.Add(Corner(ring + 1, side + 1));
            vertices.Add(Corner(ring + 1, side));
            // V runs 0→1 from the first ring to the last, and U runs 0→1 around the circumference.
            float v0 = Mathf.InverseLerp(lengths[0], lengths[last], lengths[ring]);
            float v1 = Mathf.InverseLerp(lengths[0], lengths[last], lengths[ring + 1]);
            uvs.Add(new Vector2((float)side / sides, v0));
            uvs.Add(new Vector2((float)(side + 1) / sides, v0));
            uvs.Add(new Vector2((float)(side + 1) / sides, v1));
            uvs.Add(new Vector2((float)side / sides, v1));
            // With facetMaterials, quads cycle over the three submeshes by (ring + 2·side) % 3;
            // for example ring 1, side 2 goes to submesh 2.
            int material = facetMaterials ? (ring + side * 2) % triangles.Length : 0;
            triangles[material].AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
        }
        // Each fan triangle joins the axis point at this ring's depth to two adjacent corners. The
        // corners are taken in opposite order for the front and back caps, so each cap faces
        // outward.
        void Cap(int ring, int side, bool front)
        {
            int first = vertices.Count;
            vertices.Add(Vector3.forward * lengths[ring]);
            vertices.Add(Corner(ring, front ? side : side + 1));
            vertices.Add(Corner(ring, front ? side + 1 : side));
            for (int corner = 0; corner < 3; ++corner)
            {
                Vector3 vertex = vertices[first + corner];
                // Planar UVs that map this ring's radius onto the 0–1 square around the centre.
                uvs.Add(new Vector2(.5f + vertex.x / (2f * radii[ring]), .5f + vertex.y / (2f * radii[ring])));
                // The back cap always goes to submesh 0 and the front cap to the last one, which
                // is the core material on the crystal.
                triangles[front ? triangles.Length - 1 : 0].Add(first + corner);
            }
        }
        // Vertex count is sides·(6 + 4·(rings − 1)); for the crystal (6 sides, 4 rings) that is
        // 108.
        for (int side = 0; side < sides; ++side)
        {
            Cap(0, side, false);
            for (int ring = 0; ring < last; ++ring) AddSide(ring, side);
            Cap(last, side, true);
        }
        Mesh mesh = new() { name = name, subMeshCount = triangles.Length };
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        for (int m = 0; m < triangles.Length; ++m) mesh.SetTriangles(triangles[m], m);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        return mesh;
    }

    /// <summary>
    /// Moves the wand to just after the highest-placed LethalLib scrap item or early shop item.
    /// Save files store catalogue indices, and this position keeps the wand's index consistent. The
    /// wand is never moved earlier.
    /// </summary>
    private void RestoreWandCatalogPosition(StartOfRound current)
    {
        if (!current || !wand)
        {
            return;
        }

        List<Item> catalog = current.allItemsList.itemsList;
        int index = catalog.IndexOf(wand);
        if (index < 0)
        {
            return;
        }

        int shipIndex = (from entry in LethalLib.Modules.Items.scrapItems.Select(entry => entry.item).Concat(LethalLib.Modules.Items.shopItems.Take(formerShopIndex).Select(entry => entry.item))
                         where entry && entry != wand
                         select catalog.IndexOf(entry)).DefaultIfEmpty(-1).Max();
        if (shipIndex <= index)
        {
            return;
        }

        // Removing first shifts later entries down by one. For example, with the wand at 10 and
        // the highest entry at 14, that entry moves to 13 and the wand is inserted at 14, directly
        // after it.
        catalog.RemoveAt(index);
        catalog.Insert(shipIndex, wand);
    }

    /// <summary>
    /// True for prefabs whose CrewGear kind writes a per-item save value. Items with no CrewGear
    /// and the four listed kinds count as not adding one.
    /// </summary>
    private static bool AddsSpentSaveData(Item item)
    {
        CrewGear gear = item.spawnPrefab ? item.spawnPrefab.GetComponent<CrewGear>() : null;
        return gear && gear.Kind != Gear.Receipt && gear.Kind != Gear.Bundle
            && gear.Kind != Gear.SmileCannon && gear.Kind != Gear.FriendSpawner;
    }

    // Preserve the original entries and adjust the parallel per-item state
    // instead of misreading scrap value as grab state.
    private static void MigrateSpentItemData(StartOfRound current, string slot)
    {
        // Both ship arrays must exist in the slot, or nothing is rewritten.
        if (string.IsNullOrEmpty(slot) || !ES3.KeyExists("shipGrabbableItemIDs", slot)
            || !ES3.KeyExists("shipItemSaveData", slot))
        {
            return;
        }

        int[] grabbable = ES3.Load<int[]>("shipGrabbableItemIDs", slot);
        List<Item> catalog = current.allItemsList.itemsList;
        // Any saved ID outside the catalogue or pointing at a null entry means the indices can't
        // be trusted, so the data is left as it is.
        if (grabbable == null || grabbable.Any(id => id < 0 || id >= catalog.Count || !catalog[id]))
        {
            return;
        }

        // shipItemSaveData runs parallel to the saved items that have saveItemVariable, in saved
        // order, so only those entries are considered.
        Item[] entries = grabbable.Select(id => catalog[id]).Where(item => item.saveItemVariable).ToArray();
        bool[] addsRecord = entries.Select(AddsSpentSaveData).ToArray();
        int required = addsRecord.Count(added => !added);
        int[] stored = ES3.Load<int[]>("shipItemSaveData", slot);
        // Equality means the current mod set already lines up (or an upstream
        // array is malformed and unknown). Never guess in that case.
        if (stored == null || stored.Length != required || required == entries.Length)
        {
            return;
        }

        int next = 0;
        // Inserts a 0 for each gear entry and keeps the stored values in order for the rest. For
        // example, addsRecord [T, F, F] with stored [7, 9] gives [0, 7, 9]; ToArray enumerates in
        // sequence, so next steps correctly.
        int[] aligned = addsRecord.Select(added => added ? 0 : stored[next++]).ToArray();
        ES3.Save("shipItemSaveData", aligned, slot);
    }

    // Preserve actual scrap/utility values by catalog identity.
    private void MigrateWandValues(StartOfRound current, string slot)
    {
        // Only runs when the wand is loaded, the slot is named and ship IDs are saved.
        if (!wand || string.IsNullOrEmpty(slot) || !ES3.KeyExists("shipGrabbableItemIDs", slot))
        {
            return;
        }

        List<Item> catalog = current.allItemsList.itemsList;
        int wanted = catalog.IndexOf(wand);
        int[] grabbable = ES3.Load<int[]>("shipGrabbableItemIDs", slot);
        if (wanted < 0 || grabbable == null || !grabbable.Contains(wanted)
            || grabbable.Any(id => id < 0 || id >= catalog.Count || !catalog[id]))
        {
            return;
        }

        // A missing key reads as empty, which only matches when the wand is the only scrap.
        int[] values = ES3.Load<int[]>("shipScrapValues", slot, Array.Empty<int>());
        int scrap = grabbable.Count(id => id != wanted && catalog[id].isScrap);
        // shipScrapValues has one value per saved scrap item. A length that leaves out exactly the
        // wand's slots shows the save predates the wand; any other mismatch is left alone.
        if (values == null || values.Length != scrap)
        {
            return;
        }

        int next = 0;
        // Inserts wand.minValue at each wand position. For example, IDs [a, wand, b] with values
        // [40, 60] become [40, minValue, 60].
        int[] repaired = grabbable.Where(id => catalog[id].isScrap)
            .Select(id => id == wanted ? wand.minValue : values[next++]).ToArray();
        ES3.Save("shipScrapValues", repaired, slot);
    }

    private void BindZombies()
    {
        // The host's value, clamped to 0–12, limits successful bites for a syringe-mutated player.
        maxZombieBites = Config.Bind("Strange Syringe", "Bites Per Expedition", 2,
            new ConfigDescription("Maximum successful bites for a player mutated by a syringe. Set by the host.",
            new AcceptableValueRange<int>(0, 12)));
        zombieGroans = new AudioClip[3];
        for (int i = 0; i < zombieGroans.Length; ++i) zombieGroans[i] = CreateZombieGroan(i);
    }

    /// <summary>
    /// A player counts as a zombie only while spawned, controlled and alive. Their entry, keyed by
    /// owner client id, must also refer to this same controller, so an entry left for another
    /// controller under that id doesn't count.
    /// </summary>
    private static bool TryZombie(PlayerControllerB player, out ZombieState state)
    {
        state = null;
        return instance && player && player.IsSpawned && player.isPlayerControlled && !player.isPlayerDead
            && instance.zombies.TryGetValue(player.OwnerClientId, out state) && state.Player == player;
    }

    private static bool IsZombie(PlayerControllerB player) => TryZombie(player, out _);
    private static bool IsSpeechRestricted(PlayerControllerB player) => IsMorphPlayer(player) || IsZombie(player);
    /// <summary>
    /// True only on the moon with the ship landed and not leaving; zombies and charges are valid
    /// only in this window.
    /// </summary>
    private bool ZombieExpedition => round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving;

    /// <summary>
    /// Refuses players who already hold gear, are already zombies or have an entry in eyes under
    /// their actual client id.
    /// </summary>
    private bool CanBecomeZombie(PlayerControllerB player) =>
        ZombieExpedition && player && !player.isPlayerDead && !IsZombie(player)
        && GearFor(player) == Gear.None && !eyes.ContainsKey(player.actualClientId);

    // Use one refusal for both input timing and the authoritative service.
    private bool CanStartZombieItem(PlayerControllerB player)
    {
        if (!ZombieExpedition)
        {
            NotifyGear(player.actualClientId, 14);
            return false;
        }
        if (!CanBecomeZombie(player))
        {
            NotifyGear(player.actualClientId, 1);
            return false;
        }
        return true;
    }

    private void BeginBrainRemoval(PlayerControllerB player, GrabbableObject jar)
    {
        // A jar that already has a brain owner is refused with its own notice before the general
        // checks.
        if (BrainOwner(jar) != null)
        {
            NotifyGear(player.actualClientId, 15);
            return;
        }
        if (CanStartZombieItem(player))
            StartZombieCharge(player, GearInput.BrainHeld, jar.NetworkObjectId, BrainRemovalTime, default);
    }

    private void InjectZombieSyringe(PlayerControllerB player, GrabbableObject syringe)
    {
        if (CanStartZombieItem(player))
            StartZombieCharge(player, GearInput.Inject, syringe.NetworkObjectId, .42f, default);
    }

    /// <summary>
    /// Allows one pending charge per client; a second request while one is pending is ignored, so
    /// the first Due time stands. The syringe sends no progress bar, and only the brain hold and
    /// injection play a gear cue.
    /// </summary>
    private void StartZombieCharge(PlayerControllerB player, GearInput action, ulong subject,
        float seconds, Vector3 aim)
    {
        ulong id = player.actualClientId;
        if (zombieCharges.ContainsKey(id))
            return;
        float now = Time.unscaledTime;
        zombieCharges[id] = new ZombieCharge { Action = action, Subject = subject, Due = now + seconds,
            LastHeld = now, Aim = aim };
        if (action != GearInput.Inject)
            SendZombieProgress(id, subject, action, seconds);
        if (action == GearInput.BrainHeld || action == GearInput.Inject)
            PlayGearCue(action == GearInput.BrainHeld ? GearCue.LiftJar : GearCue.RaiseSyringe,
                player, player.currentlyHeldObjectServer, seconds);
    }

    private void SendZombieProgress(ulong player, ulong subject, GearInput action, float seconds)
    {
        // The host updates its own progress directly; remote clients get a network event, but only
        // while connected. The duration travels in the vector's x component.
        if (player == net.LocalClientId) SetZombieProgress(subject, action, seconds);
        else if (net.ConnectedClients.ContainsKey(player))
            SendGearEvent(player, GearEvent.ZombieProgress, player, subject, (byte)action, 0, default,
                new Vector3(seconds, 0f, 0f));
    }

    private void SetZombieProgress(ulong subject, GearInput action, float seconds)
    {
        // Zero seconds resets progress to Use, which TickZombies treats as "no charge in
        // progress".
        zombieProgress = seconds > 0f ? action : GearInput.Use;
        zombieProgressSubject = subject;
        zombieChargeStarted = Time.unscaledTime;
        zombieChargeDuration = seconds;
        nextZombieHeldUpdate = 0f;
    }

    /// <summary>
    /// Clears the local progress before sending, so the release is sent once even if TickZombies
    /// runs again this frame.
    /// </summary>
    private void ReleaseZombieAction(GearInput action)
    {
        if (zombieProgress != action)
            return;
        zombieProgress = GearInput.Use;
        SendGearInput(action, zombieProgressSubject, default);
    }

    /// <summary>
    /// Ends a pending charge, sends zero progress to clear the holder's bar, and stops any jar or
    /// syringe cue that was started.
    /// </summary>
    private void StopZombieCharge(ulong id)
    {
        if (!zombieCharges.TryGetValue(id, out ZombieCharge charge))
            return;
        zombieCharges.Remove(id);
        if (charge.Action != GearInput.Inject)
            SendZombieProgress(id, charge.Subject, charge.Action, 0f);
        if (charge.Action == GearInput.Inject || charge.Action == GearInput.BrainHeld)
            PublishGear(GearEvent.Cue, id, charge.Subject, (byte)GearCue.StopGesture, 0, default, default);
    }

    private void TickZombies()
    {
        if (zombieProgress != GearInput.Use)
        {
            PlayerControllerB player = LocalPlayer;
            // The brain hold is tracked on ActivateItem and the syringe on Interact; a missing
            // input asset counts as released.
            InputActionAsset actions = IngamePlayerSettings.Instance?.playerInput?.actions;
            string actionName = zombieProgress == GearInput.BrainHeld ? "ActivateItem" : "Interact";
            if (!player || !ZombieExpedition || player.isPlayerDead || InUseMenu(player)
                || actions?.FindAction(actionName, false)?.IsPressed() != true)
                ReleaseZombieAction(zombieProgress);
            else if (Time.unscaledTime >= nextZombieHeldUpdate)
            {
                // While the button is held, the input and camera direction are re-sent every .12
                // s, so the server sees the hold continue.
                nextZombieHeldUpdate = Time.unscaledTime + .12f;
                SendGearInput(zombieProgress, zombieProgressSubject, player.gameplayCamera.transform.forward);
            }
        }

        // Every peer reapplies muting each tick and labels a zombie's brain once its brain id is
        // known.
        foreach (ZombieState state in zombies.Values)
            if (state.Player && !state.Player.isPlayerDead)
            {
                state.KeepMuted(round);
                if (!state.Labeled && state.Brain != NoBrain)
                    LabelBrain(state);
            }

        if (!net.IsServer)
            return;

        // Ended ids are collected first, so EndZombie can change zombies without breaking the
        // enumeration.
        endedZombies.Clear();
        foreach (var pair in zombies)
            if (!ZombieExpedition || !PlayerByClient(pair.Key) || !net.ConnectedClients.ContainsKey(pair.Key))
                endedZombies.Add(pair.Key);
        foreach (ulong id in endedZombies)
            EndZombie(id);

        activeZombieCharges.Clear();
        activeZombieCharges.AddRange(zombieCharges.Keys);
        // Keys are copied because CheckZombieCharge may remove charges. TryGetValue skips any
        // charge already removed earlier in this loop.
        foreach (ulong id in activeZombieCharges)
            if (zombieCharges.TryGetValue(id, out ZombieCharge charge))
                CheckZombieCharge(id, charge);
    }
}
