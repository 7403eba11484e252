/*
 * Extends the plugin with three jobs on its shared state. On the server it adds at most one bonus
 * scrap item to a round's spawned scrap, growing the arrays the caller passes in. It builds the
 * Fireball Wand's look entirely in code from lathe-like prisms, cubes and seeded worn textures. It
 * also keeps the wand at a stable place in the item catalog and rewrites saved ship scrap values
 * to include it. The fields at the end hold the per-id dictionaries, lists, buffers and random
 * source that the rest of the class shares.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii {
  public sealed partial class CompanyItemsPlugin : BaseUnityPlugin {
    /// <summary>
    /// Reference to the private interactableObjectsMask field of PlayerControllerB, so it can be
    /// read or written directly without a reflection call each time.
    /// </summary>
    static readonly AccessTools.FieldRef<PlayerControllerB, int> PickupMask =
      AccessTools.FieldRefAccess<PlayerControllerB, int>("interactableObjectsMask");
    /// <summary>
    /// The lookup runs on first access to Value and is then cached. It is null when no type with
    /// that full name is loaded, so callers must handle null.
    /// </summary>
    static readonly Lazy<System.Reflection.FieldInfo> GeneralImprovementsHealth =
      new Lazy<System.Reflection.FieldInfo>(() => {
        Type patch = AccessTools.TypeByName("GeneralImprovements.Patches.PlayerControllerBPatch");
        return patch == null ? null : AccessTools.Field(patch, "CurrentMaxHealth");
      });

    /// <summary>
    /// Local position of the wand's tip. Its z also sets where the crystal ends and how long the
    /// hit capsule is.
    /// </summary>
    internal static readonly Vector3 WandTip = new Vector3(0.016f, 0.023f, 0.735f);

    sealed class TapeSelection {
      internal ulong Owner;
      /// <summary>
      /// The initial capacity of 3 only presizes the list and sets no limit.
      /// </summary>
      internal readonly System.Collections.Generic.List<ulong> Objects = new System.Collections.Generic.List<ulong>(3);
    }

    /// <summary>
    /// Marked Serializable with public fields so that a serializer includes each field of the saved
    /// bundle data.
    /// </summary>
    [Serializable]
    sealed class PackedItem {
      public string Name;
      public string Prefab;
      public int Value;
    }

    [Serializable]
    sealed class BundleRecord {
      public int Id;
      public float Weight;
      public PackedItem[] Items;
    }

    [Serializable]
    sealed class BundleSave { public BundleRecord[] Bundles; }

    readonly Dictionary<ulong, TapeSelection> tapeSelections = new Dictionary<ulong, TapeSelection>();
    readonly Dictionary<int, BundleRecord> bundleRecords = new Dictionary<int, BundleRecord>();

    /// <summary>
    /// Consumes the roll on the first call even when the feature is disabled, so every later call
    /// returns false while bonusScrapRolled stays set. A chance of 100 succeeds without drawing a
    /// number, and 0 or less never succeeds. For 30, Next(100) gives 0–99 and only 0–29 pass.
    /// </summary>
    bool RollBonusScrap() {
      if (bonusScrapRolled) return false;
      bonusScrapRolled = true;
      int chance = bonusScrapChance.Value;
      return bonusScrapEnabled.Value && (chance == 100 || chance > 0 && itemRandom.Next(100) < chance);
    }

    void AddBonusScrap(RoundManager manager, ref NetworkObjectReference[] spawnedScrap, ref int[] scrapValues) {
      // The array checks come before RollBonusScrap, so malformed input leaves the roll unused. An
      // empty worldScrap is checked afterwards, so it still consumes the roll.
      if (!manager.IsServer || !manager.currentLevel || !manager.currentLevel.spawnEnemiesAndScrap ||
          spawnedScrap == null || scrapValues == null || spawnedScrap.Length != scrapValues.Length ||
          !RollBonusScrap() || worldScrap.Count == 0) return;
      RandomScrapSpawn[] allMarkers = UnityEngine.Object.FindObjectsOfType<RandomScrapSpawn>();
      if (allMarkers.Length == 0) {
        Logger.LogWarning("Bonus scrap skipped because this interior has no scrap spawn points.");
        return;
      }
      // Prefers spawn points not yet used. When every point is used, it falls back to any point
      // rather than skipping.
      RandomScrapSpawn[] unclaimed = allMarkers.Where(spawn => !spawn.spawnUsed).ToArray();
      RandomScrapSpawn marker = (unclaimed.Length == 0 ? allMarkers : unclaimed)
        [itemRandom.Next((unclaimed.Length == 0 ? allMarkers : unclaimed).Length)];
      Item item = worldScrap[itemRandom.Next(worldScrap.Count)];
      // Copy-position markers give their exact spot, or their parent's spot. Other markers give a
      // random navmesh point inside itemSpawnRange, raised by the item's vertical offset.
      Vector3 position = marker.spawnedItemsCopyPosition
        ? (marker.spawnWithParent ? marker.spawnWithParent.position : marker.transform.position)
        : manager.GetRandomNavMeshPositionInBoxPredictable(marker.transform.position,
            marker.itemSpawnRange, manager.navHit, itemRandom, -8193, 1f) + Vector3.up * item.verticalOffset;
      // Next excludes maxValue, and the product is truncated and floored at 1. For example, min
      // 20, max 60, roll 45 and multiplier 0.4 give 18.
      int value = Mathf.Max(1, (int)(itemRandom.Next(item.minValue, item.maxValue) * manager.scrapValueMultiplier));
      int slot = spawnedScrap.Length;
      // Array.Resize writes new, longer arrays into these locals. The caller's arrays are swapped
      // in only after the spawn succeeds.
      NetworkObjectReference[] grownScrap = spawnedScrap;
      int[] grownValues = scrapValues;
      Array.Resize(ref grownScrap, slot + 1);
      Array.Resize(ref grownValues, slot + 1);
      GameObject bonus = null;
      NetworkObject network = null;
      try {
        bonus = UnityEngine.Object.Instantiate(item.spawnPrefab, position,
          Quaternion.Euler(item.restingRotation));
        GrabbableObject grab = bonus.GetComponent<GrabbableObject>();
        network = grab.NetworkObject;
        grab.fallTime = 0f;
        grab.SetScrapValue(value);
        network.Spawn(false);
        grownScrap[slot] = network;
        grownValues[slot] = value;
      } catch {
        if (network && network.IsSpawned) network.Despawn();
        else if (bonus) UnityEngine.Object.Destroy(bonus);
        throw;
      }
      // Only copy-position markers are claimed, matching the one case that places the item exactly
      // on the marker.
      if (marker.spawnedItemsCopyPosition) marker.spawnUsed = true;
      spawnedScrap = grownScrap;
      scrapValues = grownValues;
      Logger.LogInfo("Spawned bonus scrap: " + item.itemName + " (" + value + " credits).");
    }

    void CreateWandModel(GameObject prefab) {
      // Strips every mesh from the prefab so that only the geometry built below is shown.
      foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
        MeshFilter filter = renderer.GetComponent<MeshFilter>();
        UnityEngine.Object.DestroyImmediate(renderer);
        if (filter) UnityEngine.Object.DestroyImmediate(filter);
      }
      // Keeps child colliders that carry a scan node so the item can still be scanned. Colliders
      // on the prefab root are always removed.
      foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
        if (collider.gameObject == prefab || !collider.GetComponent<ScanNodeProperties>())
          UnityEngine.Object.DestroyImmediate(collider);

      // Capsule along local z (direction 2) from StaffFoot to the tip. The center is their
      // midpoint, and the height is that span plus 0.03.
      CapsuleCollider hit = prefab.AddComponent<CapsuleCollider>();
      hit.direction = 2;
      hit.center = new Vector3(0.01f, 0.015f, (StaffFoot + WandTip.z) * 0.5f);
      hit.height = WandTip.z - StaffFoot + 0.03f;
      hit.radius = 0.078f;

      ScanNodeProperties scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
      if (scan) {
        scan.headerText = "Fireball Wand";
        scan.subText = "";
        scan.nodeType = 2;
        scan.transform.localPosition = new Vector3(0f, 0.15f, 0.15f);
      }

      BuildWandGeometry(prefab.transform);
      // The 2×2 texture is only a starting size, since LoadImage resizes it to the embedded PNG.
      // Passing true makes it non-readable after upload.
      using (Stream source = typeof(CompanyItemsPlugin).Assembly.GetManifestResourceStream("wand.png"))
      using (MemoryStream memory = new MemoryStream()) {
        source.CopyTo(memory);
        Texture2D icon = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        ImageConversion.LoadImage(icon, memory.ToArray(), true);
        wand.itemIcon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
      }
    }

    void BuildWandGeometry(Transform parent) {
      // All generated parts hang under one child that takes the prefab's layer.
      Transform root = new GameObject("Fireball Wand model").transform;
      root.gameObject.layer = parent.gameObject.layer;
      root.SetParent(parent, false);

      Material metal = WornFinish(new Color32(91, 94, 88, 255), new Color32(146, 147, 130, 255), 11);
      Material brass = WornFinish(new Color32(144, 104, 62, 255), new Color32(209, 168, 101, 255), 27);
      // The metal and brass materials are kept in fields for reuse beyond this model.
      staffMetal = metal;
      staffBrass = brass;
      Material paint = WornFinish(new Color32(179, 103, 48, 255), new Color32(222, 169, 100, 255), 31);
      Material graphite = WornFinish(new Color32(65, 54, 48, 255), new Color32(118, 99, 84, 255), 46);
      Material coal = Finish(new Color32(179, 54, 15, 255), unlit: true);
      Material flameMaterial = Finish(new Color32(246, 119, 37, 255), unlit: true);
      Material coreMaterial = Finish(new Color32(255, 191, 91, 255), unlit: true);
      // A unit-length hexagonal tube (z 0 to 1, radius 0.5) that Strut and Part scale into rings,
      // rails and bolts.
      Mesh fittingRing = Prism("Profil mocowań", 6, new[] { 0f, 1f }, new[] { .5f, .5f });
      Mesh block = PrimitiveMesh(PrimitiveType.Cube);
      Vector3 none = Vector3.zero;

      // Each Profile turns paired z positions and radii into an 8-sided solid. Negative z is the
      // staff and handle, and positive z is the igniter and crown.
      Profile(root, "Rękojeść", graphite, none, new[] { -.157f, -.127f, .062f, .102f },
        new[] { .035f, .041f, .038f, .031f });
      Profile(root, "Pierścień rękojeści", brass, none, new[] { -.184f, -.178f, -.150f, -.143f },
        new[] { .032f, .045f, .045f, .039f });
      Profile(root, "Dolny trzon", metal, none, new[] { -.847f, -.710f, -.338f, -.191f, -.151f },
        new[] { .028f, .031f, .036f, .034f, .032f });
      Profile(root, "Stopa kostura", brass, none, new[] { StaffFoot, -.858f, -.813f, -.799f },
        new[] { .026f, .042f, .041f, .029f });
      Profile(root, "Obejma kostura", paint, none, new[] { -.464f, -.453f, -.397f, -.388f },
        new[] { .034f, .041f, .042f, .036f });
      // Six ribs at z = -0.141 + i·0.041, from -0.141 to 0.064. The end ribs are brass and the
      // middle four are graphite.
      for (int i = 0; i < 6; i++)
        Part("Żebro rękojeści", root, fittingRing, i == 0 || i == 5 ? brass : graphite,
          new Vector3(0f, 0f, -.141f + i * .041f), new Vector3(.091f, .087f, .013f)).localRotation
          = Quaternion.Euler(13f, 0f, -15f);

      MeshRenderer vessel = Profile(root, "Korpus zapalnika", metal, none, new[] { .034f, .077f, .106f, .300f,
          .450f, .569f }, new[] { .038f, .055f, .059f, .051f, .030f, .022f });
      // The parent must carry a PhysicsProp. Its main renderer becomes the igniter body.
      parent.GetComponent<PhysicsProp>().mainObjectRenderer = vessel;
      Profile(root, "Pomarańczowy kołnierz", paint, none, new[] { .083f, .097f, .126f, .135f },
        new[] { .057f, .063f, .062f, .057f });

      // Crown parts are shifted to the tip's x and y and pushed forward by CrownExtension.
      Vector3 claw = new Vector3(WandTip.x, WandTip.y, CrownExtension);
      Profile(root, "Skuwka wieńcząca", brass, claw, new[] { .341f, .357f, .406f, .427f },
        new[] { .034f, .045f, .054f, .045f });
      // side takes only -1 and 1, which mirrors a rail and its bolt onto each side.
      for (int side = -1; side <= 1; side += 2) {
        Vector3 start = new Vector3(side * .038f, .034f, .146f);
        Vector3 end = new Vector3(side * .020f + WandTip.x, .028f, .556f);
        Strut(root, "Miedziana szyna", fittingRing, brass, start, end, .017f);
        Strut(root, "Śruba szyny", fittingRing, metal, start, start + Vector3.up * .009f, .015f);
      }
      Part("Tabliczka zapalnika", root, block, graphite, new Vector3(0f, .051f, .174f),
        new Vector3(.041f, .006f, .071f));
      // Three warning stripes at z 0.155, 0.174 and 0.193, each turned 26°.
      for (int i = -1; i <= 1; i++)
        Part("Pasek ostrzegawczy", root, block, paint, new Vector3(0f, .055f, .174f + i * .019f),
          new Vector3(.031f, .002f, .005f)).Rotate(0f, 26f, 0f);
      // The last length is WandTip.z minus CrownExtension, so after the claw offset the crystal
      // point lands exactly on WandTip.z. With facet materials on, the mesh has three submeshes,
      // matched in order to coal, flame and core.
      Mesh crystal = Prism("Łupany kryształ", 6, new[] { .405f, .458f, .500f, WandTip.z - CrownExtension },
        new[] { .014f, .051f, .045f, .001f }, true);
      Part("Kryształ żaru", root, crystal, coal, claw, Vector3.one).GetComponent<MeshRenderer>().sharedMaterials =
        new[] { coal, flameMaterial, coreMaterial };
      for (int i = 0; i < 3; i++) {
        // The angles are 30°, 150° and 270°. Each arm is a metal strut from radius 0.040 at z
        // 0.398 to radius 0.056 at z 0.463, then a brass tooth closing to radius 0.039 at z 0.504.
        float angle = (i + .25f) * Mathf.PI * 2f / 3f;
        Vector3 outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
        Vector3 inner = claw + Vector3.forward * .463f + outward * .056f;
        Vector3 outer = claw + Vector3.forward * .504f + outward * .039f;
        Strut(root, "Jarzmo kryształu", fittingRing, metal, claw + Vector3.forward * .398f + outward * .040f,
          inner, .033f);
        Strut(root, "Ząb jarzma", fittingRing, brass, inner, outer, .025f);
      }
    }

    void PrepareArt() {
      // Builds the shared effect meshes and materials once, and does nothing while sphere is set.
      if (sphere) return;
      sphere = PrimitiveMesh(PrimitiveType.Sphere);
      splinter = Prism("Odłamek", 5, new[] { -.5f, -.34f, .27f, .50f }, new[] { .12f, .50f, .29f, .025f });
      ember = Finish(new Color(1f, .12f, .027f), true);
      flame = Finish(new Color(1f, .43f, .045f), true);
      core = Finish(new Color(1f, .85f, .45f), true);
      smoke = Finish(new Color(.16f, .115f, .085f), false);
    }

    /// <summary>
    /// The result is the same for a given seed. Each pixel of a 32×32 tile is the paint colour
    /// dimmed by 75–98%. Worn pixels move 61% toward the exposed colour. A pixel is worn when x+2y
    /// is a multiple of 13, which gives diagonal streaks (for example x=11, y=1), or by a 1-in-31
    /// random chance.
    /// </summary>
    static Material WornFinish(Color32 paint, Color32 exposed, int seed) {
      System.Random random = new System.Random(seed);
      Color32[] pixels = new Color32[32 * 32];
      for (int y = 0; y < 32; y++)
        for (int x = 0; x < 32; x++) {
          Color baseColor = (Color)paint * Mathf.Lerp(.75f, .98f, (float)random.NextDouble());
          bool worn = ((uint)(x + y * 2)) % 13u == 0u || random.Next(31) == 0;
          pixels[y * 32 + x] = Color.Lerp(baseColor, exposed, worn ? .61f : 0f);
        }
      Texture2D wear = new Texture2D(32, 32, TextureFormat.RGBA32, true) {
        name = "Fireball Wand finish " + seed, wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point
      };
      wear.SetPixels32(pixels);
      // Builds mipmaps, then releases the CPU copy so the texture becomes non-readable.
      wear.Apply(true, true);
      Material material = Finish(Color.white);
      // Uses the HDRP base-colour slot when the shader has one, otherwise the built-in _MainTex.
      material.SetTexture(material.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", wear);
      if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", .27f);
      return material;
    }

    static Material Finish(Color color, bool unlit = false) {
      // Tries the HDRP shaders first and falls back to built-in ones when they are not found.
      Shader shader = Shader.Find(unlit ? "HDRP/Unlit" : "HDRP/Lit")
        ?? Shader.Find(unlit ? "Unlit/Color" : "Standard");
      Material material = new Material(shader) { color = color, enableInstancing = true };
      // HDRP Unlit reads _UnlitColor rather than the main colour, so both are set.
      if (material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor", color);
      return material;
    }

    /// <summary>
    /// Borrows Unity's built-in mesh from a temporary primitive. The object is deactivated first
    /// because Destroy takes effect only later, and the shared mesh stays usable afterward.
    /// </summary>
    static Mesh PrimitiveMesh(PrimitiveType shape) {
      GameObject sample = GameObject.CreatePrimitive(shape);
      Mesh mesh = sample.GetComponent<MeshFilter>().sharedMesh;
      sample.SetActive(false);
      UnityEngine.Object.Destroy(sample);
      return mesh;
    }

    /// <summary>
    /// lengths and radii are read by the same index, so they must be the same length.
    /// </summary>
    static MeshRenderer Profile(Transform parent, string title, Material material,
        Vector3 offset, float[] lengths, float[] radii) {
      return Part(title, parent, Prism(title, 8, lengths, radii), material, offset, Vector3.one)
        .GetComponent<MeshRenderer>();
    }

    /// <summary>
    /// Places the unit-length mesh at a, stretches its z to the distance to b, and turns it to face
    /// b. A near-vertical span swaps the up vector so that LookRotation is not given two parallel
    /// vectors.
    /// </summary>
    static void Strut(Transform parent, string title, Mesh mesh, Material material,
        Vector3 a, Vector3 b, float width) {
      Vector3 span = b - a;
      Part(title, parent, mesh, material, a, new Vector3(width, width, span.magnitude))
        .localRotation = Quaternion.LookRotation(span,
          Mathf.Abs(span.normalized.y) > .99f ? Vector3.forward : Vector3.up);
    }

    static Transform Part(string title, Transform parent, Mesh mesh, Material material,
        Vector3 position, Vector3 size) {
      GameObject part = new GameObject(title);
      if (parent) part.layer = parent.gameObject.layer;
      part.transform.SetParent(parent, false);
      part.transform.localPosition = position;
      part.transform.localScale = size;
      part.AddComponent<MeshFilter>().sharedMesh = mesh;
      part.AddComponent<MeshRenderer>().sharedMaterial = material;
      return part.transform;
    }

    /// <summary>
    /// Each quad and cap triangle gets its own vertices, so the recalculated normals give flat,
    /// faceted shading. For 8 sides and 4 rings this makes 8·(3+3·4+3) = 144 vertices.
    /// </summary>
    static Mesh Prism(string name, int sides, float[] lengths, float[] radii, bool facetMaterials = false) {
      List<Vector3> vertices = new List<Vector3>();
      List<Vector2> uvs = new List<Vector2>();
      List<int>[] triangles = new List<int>[facetMaterials ? 3 : 1];
      for (int i = 0; i < triangles.Length; i++) triangles[i] = new List<int>();
      int last = lengths.Length - 1;

      Vector3 Corner(int ring, int side) {
        // The half-unit term rotates every corner by a quarter of a side step, which is 11.25° for
        // 8 sides.
        float angle = Mathf.PI * (2f * side + .5f) / sides;
        return new Vector3(Mathf.Cos(angle) * radii[ring], Mathf.Sin(angle) * radii[ring], lengths[ring]);
      }
      void AddSide(int ring, int side) {
        int first = vertices.Count;
        vertices.Add(Corner(ring, side)); vertices.Add(Corner(ring, side + 1));
        vertices.Add(Corner(ring + 1, side + 1)); vertices.Add(Corner(ring + 1, side));
        // V runs from 0 at the first ring to 1 at the last, and U runs around the sides.
        float vv0 = Mathf.InverseLerp(lengths[0], lengths[last], lengths[ring]);
        float vv1 = Mathf.InverseLerp(lengths[0], lengths[last], lengths[ring + 1]);
        uvs.Add(new Vector2((float)side / sides, vv0)); uvs.Add(new Vector2((side + 1f) / sides, vv0));
        uvs.Add(new Vector2((side + 1f) / sides, vv1)); uvs.Add(new Vector2((float)side / sides, vv1));
        // With facet materials, bands alternate through submeshes by (ring + 2·side) mod 3.
        // Without them, everything goes to submesh 0.
        int material = facetMaterials ? (ring + side * 2) % triangles.Length : 0;
        triangles[material].AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
      }
      // The back cap at ring 0 winds the other way and goes to submesh 0. The front cap goes to
      // the last submesh, and its UVs are projected flat over the ring radius.
      void Cap(int ring, int side, bool front) {
        int first = vertices.Count;
        vertices.Add(Vector3.forward * lengths[ring]);
        vertices.Add(Corner(ring, front ? side : side + 1));
        vertices.Add(Corner(ring, front ? side + 1 : side));
        for (int i = 0; i < 3; i++) {
          Vector3 point = vertices[first + i];
          uvs.Add(new Vector2(.5f + point.x / (2f * radii[ring]), .5f + point.y / (2f * radii[ring])));
          triangles[front ? triangles.Length - 1 : 0].Add(first + i);
        }
      }

      for (int side = 0; side < sides; side++) {
        Cap(0, side, false);
        for (int ring = 0; ring < last; ring++) AddSide(ring, side);
        Cap(last, side, true);
      }
      Mesh mesh = new Mesh { name = name, subMeshCount = triangles.Length };
      mesh.SetVertices(vertices);
      mesh.SetUVs(0, uvs);
      for (int i = 0; i < triangles.Length; i++) mesh.SetTriangles(triangles[i], i);
      mesh.RecalculateNormals(); mesh.RecalculateTangents();
      return mesh;
    }

    /// <summary>
    /// The ordinary items are every registered scrap item plus the first formerShopIndex shop
    /// items, excluding the wand. If any of them sits after the wand, the wand moves to just after
    /// the last of them. For example, with the wand at 5 and the last ordinary item at 9, removal
    /// shifts that item to 8, and inserting at 9 puts the wand right after it.
    /// </summary>
    void RestoreWandCatalogPosition(StartOfRound current) {
      if (!current || !wand) return;
      List<Item> catalog = current.allItemsList.itemsList;
      int wandId = catalog.IndexOf(wand);
      if (wandId < 0) return;
      IEnumerable<Item> ordinary = Items.scrapItems.Select(entry => entry.item)
        .Concat(Items.shopItems.Take(formerShopIndex).Select(entry => entry.item))
        .Where(item => item && item != wand);
      // The result is -1 when none of them is in the catalog, which then leaves the order as is.
      int lastOrdinary = ordinary.Select(catalog.IndexOf).DefaultIfEmpty(-1).Max();
      if (lastOrdinary <= wandId) return;
      catalog.RemoveAt(wandId);
      catalog.Insert(lastOrdinary, wand);
    }

    /// <summary>
    /// Works only on saves whose item ids include the wand and are all valid catalog entries. The
    /// saved value list must have exactly one value per non-wand scrap item. A list that already
    /// counts the wand fails that check and is left alone.
    /// </summary>
    void MigrateWandValues(StartOfRound current, string slot) {
      if (!wand || string.IsNullOrEmpty(slot) || !ES3.KeyExists("shipGrabbableItemIDs", slot)) return;
      List<Item> catalog = current.allItemsList.itemsList;
      int wandId = catalog.IndexOf(wand);
      int[] ids = ES3.Load<int[]>("shipGrabbableItemIDs", slot);
      if (wandId < 0 || ids == null || !ids.Contains(wandId) ||
          ids.Any(id => id < 0 || id >= catalog.Count || !catalog[id])) return;
      int[] values = ES3.Load("shipScrapValues", slot, Array.Empty<int>());
      int scrapValues = ids.Count(id => id != wandId && catalog[id].isScrap);
      if (values == null || values.Length != scrapValues) return;
      int next = 0;
      // Inserts the wand's minimum value at each wand position, in scrap order. For example, ids
      // [scrap A, wand, non-scrap B, scrap C] with values [40, 25] become [40, wand.minValue, 25].
      // The wand gets an entry only if it is itself marked as scrap.
      int[] rebuilt = ids.Where(id => catalog[id].isScrap)
        .Select(id => id == wandId ? wand.minValue : values[next++]).ToArray();
      ES3.Save("shipScrapValues", rebuilt, slot);
    }

    readonly Dictionary<ulong, Charge> charges = new Dictionary<ulong, Charge>();
    readonly List<Shot> shots = new List<Shot>();
    /// <summary>
    /// Fixed sizes, so any query written into these buffers sees at most 40 hits and 20 colliders.
    /// </summary>
    readonly RaycastHit[] hitBuffer = new RaycastHit[40];
    readonly Collider[] initialOverlaps = new Collider[20];
    readonly Dictionary<ulong, ChargeLight> chargeVisuals = new Dictionary<ulong, ChargeLight>();
    readonly Dictionary<ulong, FlightLight> flightVisuals = new Dictionary<ulong, FlightLight>();
    readonly List<BurstLight> bursts = new List<BurstLight>();
    readonly List<ShatteredStaff> shatteredStaves = new List<ShatteredStaff>();
    /// <summary>
    /// Unseeded, shared random source. It picks the bonus scrap roll, spawn point, item, position
    /// and value.
    /// </summary>
    readonly System.Random itemRandom = new System.Random();
    readonly System.Collections.Generic.Dictionary<Gear, Item> gearItems =
      new System.Collections.Generic.Dictionary<Gear, Item>();
    readonly Dictionary<ulong, EffectState> gearEffects = new Dictionary<ulong, EffectState>();
    readonly Dictionary<ulong, TicketAnchor> ticketAnchors = new Dictionary<ulong, TicketAnchor>();
    readonly Dictionary<ulong, ReceiptCharge> receiptCharges = new Dictionary<ulong, ReceiptCharge>();
    readonly Dictionary<ulong, GameObject> ticketMarkers = new Dictionary<ulong, GameObject>();
    readonly Dictionary<ulong, PendingValue> pendingValues = new Dictionary<ulong, PendingValue>();

    readonly Dictionary<ulong, float> nextPowerShot = new Dictionary<ulong, float>();
    readonly List<CompanyItemsPlugin.PowerShot> powerShots = new List<CompanyItemsPlugin.PowerShot>();
    readonly Dictionary<ulong, CompanyItemsPlugin.PowerVisual> powerVisuals =
      new Dictionary<ulong, CompanyItemsPlugin.PowerVisual>();
    readonly System.Collections.Generic.List<ulong> expiredPowerVisuals =
      new System.Collections.Generic.List<ulong>();
    /// <summary>
    /// The pool that bonus scrap is drawn from. When it is empty, no bonus item is spawned.
    /// </summary>
    readonly System.Collections.Generic.List<Item> worldScrap = new System.Collections.Generic.List<Item>();
  }
}
