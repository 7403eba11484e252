/*
 * Builds the plugin's procedural visuals and registers its crew gear items. `ShatterEffect` and
 * `BurstCloud` create parent objects with many small child parts, each holding a Fragment with a
 * start, travel, size and spin. `UpdateVisuals` then recomputes every part from its age each frame
 * and destroys the effect once it expires. `ClearVisuals` tears all of these down. `OnGUI` draws
 * the gear HUD and a fireball charge bar. `RegisterGear` clones prefabs through `AddGear`, which
 * configures each Item and calls `BuildGearModel` to replace the cloned meshes with a lazily
 * built, shared set of meshes and materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii
{
    public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each fragment's Travel is a random unit direction tilted upward by 0.26, renormalized
        /// and scaled to 40–100% of radius. Every third fragment (index 0, 3, 6…) uses the hot
        /// material. Parts are created with zero offset and zero size, so `UpdateVisuals` must
        /// drive both from Travel and Size before anything shows.
        /// </summary>
        private Fragment[] BurstCloud(Transform root, string name, int count, Material hot, Material outer, float radius, bool sparks = false) {
            Fragment[] cloud = new Fragment[count];
            for (int index = 0; index < count; index++) {
                Vector3 travel = UnityEngine.Random.onUnitSphere + Vector3.up * 0.26f;
                travel = travel.normalized * UnityEngine.Random.Range(0.4f, 1f) * radius;
                // Sparks get a fixed thin, long size; other cells scale with radius, e.g. radius 2
                // gives between 0.64 and 1.3 times (0.84, 1, 0.77).
                Vector3 size = sparks ? new Vector3(0.065f, 0.065f, 0.34f) : new Vector3(0.84f, 1f, 0.77f) * radius * UnityEngine.Random.Range(0.32f, 0.65f);
                Transform part = Part(name, root, sparks ? splinter : sphere, index % 3 == 0 ? hot : outer, Vector3.zero, Vector3.zero);
                // Spark splinters are turned so their long local z axis points along their flight
                // path.
                if (sparks) part.localRotation = Quaternion.LookRotation(travel);
                cloud[index] = new Fragment { Part = part, Travel = travel, Size = size };
            }
            return cloud;
        }

        /// <summary>
        /// Makes twelve shards along the root's local z axis, which `SetPositionAndRotation` aims
        /// along direction. `PrepareArt` runs first because the splinter mesh and the staff and
        /// flame materials are used below. The effect is handed to shatteredStaves, and
        /// `UpdateVisuals` animates and destroys it after 0.92 s.
        /// </summary>
        private void ShatterEffect(Vector3 position, Vector3 direction) {
            PrepareArt();
            GameObject root = new GameObject("Rozpad kostura");
            root.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
            Fragment[] shards = new Fragment[12];
            for (int index = 0; index < shards.Length; index++) {
                // Indices 8–11 are the four head shards, scattered in the top 0.2 units below
                // WandTip.z; indices 0–7 form the shaft.
                bool upper = index >= 8;
                float upperBase = WandTip.z - 0.2f;
                // (index + 0.5) / 8 centres each shaft shard in its eighth of the length, e.g.
                // index 0 sits at 0.0625 and index 7 at 0.9375 of the way from StaffFoot to
                // upperBase.
                float z = upper ? UnityEngine.Random.Range(upperBase, WandTip.z) : Mathf.Lerp(StaffFoot, upperBase, (index + 0.5f) / 8f);
                Vector3 start = new Vector3(UnityEngine.Random.Range(-0.035f, 0.035f), UnityEngine.Random.Range(-0.035f, 0.035f), z);
                Vector3 size = upper ? new Vector3(0.066f, 0.058f, 0.13f) : new Vector3(0.08f, 0.07f, UnityEngine.Random.Range(0.16f, 0.31f));
                // Travel is a velocity, because `UpdateVisuals` multiplies it by age; the forward
                // term pushes shards slightly along the aim direction.
                Vector3 travel = (UnityEngine.Random.onUnitSphere + Vector3.forward * 0.2f) * UnityEngine.Random.Range(1.2f, 3.2f);
                Material material = upper ? (index % 2 == 0 ? flame : ember) : (index % 3 == 0 ? staffBrass : staffMetal);
                Transform shard = Part("Odłamek kostura", root.transform, splinter, material, start, size);
                // Spin is read as Euler degrees per second (up to 660 on each axis), since the
                // update multiplies it by age.
                shards[index] = new Fragment { Part = shard, Start = start, Travel = travel, Size = size, Spin = UnityEngine.Random.insideUnitSphere * 660f };
            }
            shatteredStaves.Add(new ShatteredStaff { Root = root, Shards = shards, Started = Time.time });
        }
        /// <summary>
        /// Adds an orange point light with shadows off and returns it so the caller can keep and
        /// adjust it.
        /// </summary>
        private static Light AddGlow(GameObject root, float range, float intensity) {
            Light light = root.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.48f, 0.14f);
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Every position, scale and intensity is recomputed from elapsed time rather than
        /// accumulated, so a skipped frame does not change the path. Charge effects use unscaled
        /// time, while flights, bursts and shattered staves use scaled time.
        /// </summary>
        private void UpdateVisuals() {
            if (chargeVisuals.Count > 0) {
                // Iterating a snapshot keeps the loop valid if `StopChargeEffect` changes the
                // dictionary.
                foreach (var entry in chargeVisuals.ToArray()) {
                    ChargeLight charge = entry.Value;
                    float time = Time.unscaledTime - charge.Start;
                    // A charge is also dropped once its root object is gone, or 3 s after its
                    // duration ends, e.g. a 2 s charge is cleared after 5 s.
                    if (!charge.Root || time > charge.Duration + 3f) { StopChargeEffect(entry.Key); continue; }
                    // t runs from 0 to 1 over the charge, growing the orb from 0.055 to 0.18 and
                    // the light from 0.8 to 3.6.
                    float t = Mathf.Clamp01(time / charge.Duration);
                    charge.Orb.localScale = Vector3.one * (0.055f + t * 0.125f);
                    charge.Light.intensity = 0.8f + t * 2.8f;
                }
            }
            if (flightVisuals.Count > 0) {
                foreach (var entry in flightVisuals.ToArray()) {
                    FlightLight flight = entry.Value;
                    float age = Time.time - flight.Started;
                    if (age > 2.85f) { RemoveFlightEffect(entry.Key); continue; }
                    // Position is recomputed from the start point each frame, so the visual moves
                    // in a straight line at Speed for at most 2.85 s.
                    flight.Root.transform.position = flight.Start + flight.Direction * (Speed * age);
                }
            }
            // Walking backwards lets `RemoveAt` drop an expired burst without skipping the next
            // one.
            for (int index = bursts.Count - 1; index >= 0; index--) {
                BurstLight burst = bursts[index];
                float age = Time.time - burst.Started;
                if (age >= BurstLifetime) { Destroy(burst.Root); bursts.RemoveAt(index); continue; }
                const float LayeredBurstTime = 0.64f;
                float time = Mathf.Clamp01(age / LayeredBurstTime);
                // Ease-out curve 1 − (1 − t)²: at age 0.32 s, t is 0.5 and the ring is already at
                // 75% of Radius; it stays full after 0.64 s.
                float expansion = 1f - (1f - time) * (1f - time);
                const float FlashTime = 0.21f;
                // The flash swells and collapses as half a sine wave, peaking at 0.29 × Radius at
                // 0.105 s. Clamping keeps it at sin(π) = 0 afterwards.
                burst.Flash.localScale = Vector3.one * (Mathf.Sin(Mathf.Clamp01(age / FlashTime) * Mathf.PI) * burst.Radius * 0.29f);
                // The light fades quadratically from 14 to 0 over 0.88 s, e.g. 3.5 at 0.44 s.
                burst.Light.intensity = Mathf.Pow(1f - Mathf.Clamp01(age / 0.88f), 2f) * 14f;
                // The wave width thins to zero as the ring finishes expanding; a radius of 11
                // starts at 0.12.
                burst.Wave.widthMultiplier = (1f - time) * 0.12f * burst.Radius / 11f;
                // Ring points are spaced evenly around a flat circle in the local XZ plane at the
                // current expanded radius.
                for (int point = 0; point < burst.Wave.positionCount; point++) {
                    float angle = point * Mathf.PI * 2f / burst.Wave.positionCount;
                    burst.Wave.SetPosition(point, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (expansion * burst.Radius));
                }
                float fireTime = Mathf.Clamp01(age / 0.65f);
                // Smoke starts after a delay equal to 0.16 in seconds. It is clamped, so
                // before then it stays at time 0 with zero scale.
                float smokeTime = Mathf.Clamp01((age - 0.16f) / (BurstLifetime - 0.16f));
                // Fire cells use the same ease-out for distance, and their size rises and falls to
                // a peak of 1.4 × Size at 0.325 s.
                foreach (Fragment cell in burst.Fire) {
                    cell.Part.localPosition = cell.Travel * (1f - (1f - fireTime) * (1f - fireTime));
                    cell.Part.localScale = cell.Size * (Mathf.Sin(fireTime * Mathf.PI) * 1.4f);
                }
                foreach (Fragment cell in burst.Smoke) {
                    // Smoke begins at a third of its travel, spreads to the full Travel vector and
                    // rises 2.2 units, swelling and shrinking as half a sine wave.
                    cell.Part.localPosition = cell.Travel * (0.33f + smokeTime * 0.67f) + Vector3.up * smokeTime * 2.2f;
                    cell.Part.localScale = cell.Size * Mathf.Sin(smokeTime * Mathf.PI);
                }
                float sparkTime = Mathf.Clamp01(age / 1.1f);
                foreach (Fragment spark in burst.Sparks) {
                    // The square root gives sparks a fast start. The 2t² term drops them up to 2
                    // units by 1.1 s while they shrink linearly to nothing.
                    spark.Part.localPosition = spark.Travel * Mathf.Sqrt(sparkTime) + Vector3.down * (2f * sparkTime * sparkTime);
                    spark.Part.localScale = spark.Size * (1f - sparkTime);
                }
            }

            for (int index = shatteredStaves.Count - 1; index >= 0; index--) {
                ShatteredStaff staff = shatteredStaves[index];
                float age = Time.time - staff.Started;
                if (age >= 0.92f) { Destroy(staff.Root); shatteredStaves.RemoveAt(index); continue; }
                // 4.9·age² is the fall distance under 9.8 gravity in world space. It is converted
                // into the rotated root's local space so shards fall straight down whatever
                // direction the staff faced, about 4.15 units by 0.92 s.
                Vector3 fall = staff.Root.transform.InverseTransformVector(Vector3.down * (4.9f * age * age));
                foreach (Fragment shard in staff.Shards) {
                    shard.Part.localPosition = shard.Start + shard.Travel * age + fall;
                    // Rotation is set absolutely from age, so it spins steadily instead of
                    // compounding each frame.
                    shard.Part.localRotation = Quaternion.Euler(shard.Spin * age);
                    // Shards keep full size until 0.42 s, then shrink linearly to zero at 0.92 s,
                    // the same moment the root is destroyed.
                    shard.Part.localScale = shard.Size * (1f - Mathf.InverseLerp(0.42f, 0.92f, age));
                }
            }
        }
        /// <summary>
        /// Charge and flight keys are copied before stopping, so the stop calls may alter the
        /// dictionaries. Bursts and staves are destroyed and their lists emptied.
        /// </summary>
        private void ClearVisuals() {
            foreach (ulong networkId in chargeVisuals.Keys.ToArray()) StopChargeEffect(networkId);
            foreach (ulong networkId in flightVisuals.Keys.ToArray()) RemoveFlightEffect(networkId);
            foreach (BurstLight burst in bursts) Destroy(burst.Root);
            bursts.Clear();
            foreach (ShatteredStaff staff in shatteredStaves) Destroy(staff.Root);
            shatteredStaves.Clear();
        }
        /// <summary>
        /// The gear HUD is always drawn. The charge bar only appears with a local wand and a
        /// positive duration, which also keeps the division from using zero.
        /// </summary>
        private void OnGUI() {
            DrawGearHud();
            if (!localWand || localDuration <= 0f) return;
            float width = 212f;
            // The 212-pixel bar is centred horizontally, 43 pixels below screen centre; its dark
            // backing extends 10 pixels on each side.
            float x = Screen.width * 0.5f - width * 0.5f, y = Screen.height * 0.5f + 43f;
            // Uses unscaled time like the charge visuals, so the bar and orb stay in step.
            float fraction = Mathf.Clamp01((Time.unscaledTime - localStart) / localDuration);
            Color old = GUI.color;
            GUI.color = new Color(0.12f, 0.07f, 0.045f, 0.92f);
            GUI.DrawTexture(new Rect(x - 10, y - 4, width + 20, 41), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(x, y, width, 22), "Charging Fireball");
            GUI.color = new Color(1f, 0.54f, 0.14f);
            GUI.DrawTexture(new Rect(x, y + 24, width * fraction, 5), Texture2D.whiteTexture);
            // Restoring GUI.color keeps later GUI drawing from inheriting the orange tint.
            GUI.color = old;
        }

        /// <summary>
        /// Most gear clones propSource. The drum instead clones the first loaded Item whose prefab
        /// carries a BoomboxItem, inheriting its behaviour. If none is found, the drum is skipped
        /// and an error is logged. Arguments are kind, name, spawn weight, min and max value,
        /// carried weight, two-handed, tooltip and collider bounds.
        /// </summary>
        private void RegisterGear(Item propSource) {
            Item boxTemplate = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(item => item && item.spawnPrefab && item.spawnPrefab.GetComponent<BoomboxItem>());
            AddGear(propSource, Gear.Gum, "Shrink Gum", 18, 24, 45, 1.025f, false, "Chew : [LMB]", new Vector3(0.19f, 0.056f, 0.27f));
            AddGear(propSource, Gear.Bean, "Power Bean", 5, 50, 86, 1.035f, false, "Eat bean : [LMB]", new Vector3(0.15f, 0.11f, 0.2f));
            if (boxTemplate) AddGear(boxTemplate, Gear.Drum, "Scrap Drum", 17, 32, 70, 1.09f, true, "Play or stop : [LMB]", new Vector3(0.49f, 0.28f, 0.43f));
            else Logger.LogError("Could not find the boombox template for the drum.");
            AddGear(propSource, Gear.Slime, "Mutagen Slime", 10, 34, 65, 1.06f, false, "Eat slime : [LMB]", new Vector3(0.18f, 0.21f, 0.18f));
            AddGear(propSource, Gear.Tape, "Cargo Tape", 6, 6, 12, 1.04f, false, "Aim at scrap and add it to the bundle : [LMB]", new Vector3(0.19f, 0.08f, 0.19f));
            AddGear(propSource, Gear.Receipt, "Return Receipt", 10, 35, 65, 1.005f, false, "Mark location / Return : [LMB]", new Vector3(0.15f, 0.043f, 0.25f));
            AddGear(propSource, Gear.Bundle, "Taped Scrap", 0, 0, 0, 1.2f, true, null, new Vector3(0.61f, 0.43f, 0.54f));
            AddGear(propSource, Gear.UltraGum, "Ultra Shrink Gum", 4, 44, 69, 1.025f, false, "Chew : [LMB]", new Vector3(0.19f, 0.056f, 0.27f));
        }
        /// <summary>
        /// Clones the network prefab under "GaltavoGear" plus the kind and instantiates a copy of
        /// the source Item, so the source asset itself is not edited. A CrewGear component on the
        /// prefab records the kind. itemName is set before `BuildGearModel`, which reads it for the
        /// scan node and model names.
        /// </summary>
        private void AddGear(Item source, Gear kind, string name, int weight, int min, int max, float mass, bool twoHanded, string tip, Vector3 bounds) {
            string assetName = "GaltavoGear" + kind;
            GameObject prefab = NetworkPrefabs.CloneNetworkPrefab(source.spawnPrefab, assetName);
            Item item = UnityEngine.Object.Instantiate(source);
            GrabbableObject grabbable = prefab.GetComponent<GrabbableObject>();
            CrewGear gear = prefab.AddComponent<CrewGear>();
            gear.Kind = kind;
            prefab.transform.localScale = Vector3.one;
            item.name = assetName;
            item.itemName = name;
            item.spawnPrefab = prefab;
            item.isScrap = true;
            item.minValue = min;
            item.maxValue = max;
            item.creditsWorth = 0;
            item.weight = mass;
            item.twoHanded = twoHanded;
            item.twoHandedAnimation = twoHanded;
            item.disallowUtilitySlot = twoHanded;
            item.itemSpawnsOnGround = true;
            // Rests the item on its box collider: half the bounds height plus 0.018, e.g. 0.046
            // for the gum's 0.056.
            item.verticalOffset = bounds.y * 0.5f + 0.018f;
            item.restingRotation = Vector3.zero;
            // The drum keeps the boombox's hold offsets; every other kind shares one fixed hand
            // offset and rotation.
            item.positionOffset = kind == Gear.Drum ? source.positionOffset : new Vector3(0.025f, -0.03f, 0.07f);
            item.rotationOffset = kind == Gear.Drum ? source.rotationOffset : new Vector3(0f, 100f, 8f);
            item.usableInSpecialAnimations = false;
            item.canBeGrabbedBeforeGameStart = true;
            item.meshVariants = Array.Empty<Mesh>();
            item.materialVariants = Array.Empty<Material>();
            item.toolTips = tip == null ? Array.Empty<string>() : new[] { tip };
            // Only Receipt and Bundle persist a per-item save value.
            item.saveItemVariable = kind == Gear.Receipt || kind == Gear.Bundle;
            item.holdButtonUse = false;
            // Use syncing, battery and using-power behaviour are kept only for the drum;
            // automaticallySetUsingPower also depends on the template's own setting.
            item.syncUseFunction = kind == Gear.Drum;
            item.requiresBattery = kind == Gear.Drum;
            item.automaticallySetUsingPower = kind == Gear.Drum && source.automaticallySetUsingPower;
            grabbable.itemProperties = item;
            grabbable.grabbable = true;
            if (kind != Gear.Drum) grabbable.useCooldown = 0.12f;
            if (kind == Gear.Bundle) grabbable.grabbableToEnemies = false;
            BuildGearModel(prefab, gear, item, bounds);
            // The grabbable is a BoomboxItem only when cloned from the boombox template, so this
            // gives the drum its generated track in place of the template's music.
            if (grabbable is BoomboxItem boombox) boombox.musicAudios = new[] { ComposeDrum() };
            gearItems.Add(kind, item);
            // Bundle goes through LethalLib's `Items.RegisterItem`, not `RegisterWorldScrap`,
            // which is the only path given a spawn weight.
            if (kind == Gear.Bundle) Items.RegisterItem(item);
            else RegisterWorldScrap(item, weight);
            Logger.LogInfo("Registered " + name);
        }
        private static CrewGear GearOf(GrabbableObject item) => item ? item.GetComponent<CrewGear>() : null;
        private static bool IsShrinkGear(Gear kind) => kind == Gear.Gum || kind == Gear.UltraGum;
        /// <summary>
        /// True while the player is in a terminal, chat, special or vehicle animation, or has the
        /// quick menu open.
        /// </summary>
        private static bool InUseMenu(PlayerControllerB player) => player.inTerminalMenu || player.isTypingChat ||
            player.inSpecialInteractAnimation || player.inVehicleAnimation || player.quickMenuManager && player.quickMenuManager.isMenuOpen;

        /// <summary>
        /// Strips every inherited mesh and every collider except those carrying ScanNodeProperties,
        /// adds a box collider sized to bounds, and retitles the scan node. It then builds the
        /// kind's model under a child object. The returned part's MeshRenderer becomes the
        /// grabbable's main renderer.
        /// </summary>
        private void BuildGearModel(GameObject prefab, CrewGear gear, Item item, Vector3 bounds) {
            foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true)) {
                // Immediate destruction removes the old components now, before the prefab is
                // queried and extended below.
                MeshFilter filter = renderer.GetComponent<MeshFilter>(); DestroyImmediate(renderer); if (filter) DestroyImmediate(filter);
            }
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true)) {
                if (!collider.GetComponent<ScanNodeProperties>()) DestroyImmediate(collider);
            }
            BoxCollider body = prefab.AddComponent<BoxCollider>();
            body.size = bounds;
            ScanNodeProperties node = prefab.GetComponentInChildren<ScanNodeProperties>(true);
            if (node) {
                node.headerText = item.itemName; node.subText = string.Empty; node.nodeType = 2;
                // Puts the scan node 0.05 above the top of the collider box.
                node.transform.localPosition = Vector3.up * (bounds.y * 0.5f + 0.05f);
            }

            PrepareArt();
            // gearBox doubles as the flag for the whole shared set, so these meshes and materials
            // are built once, on the first call.
            if (!gearBox) {
                gearBox = PrimitiveMesh(PrimitiveType.Cube); gearQuad = PrimitiveMesh(PrimitiveType.Quad);
                gearTube = Prism("Tłoczony metal", 12, new[] { -0.50f, -0.44f, 0.44f, 0.50f }, new[] { 0.46f, 0.50f, 0.50f, 0.46f }, false);
                gearRing = RingMesh();
                gearMetal = WornFinish(new Color32(69, 77, 73, 255), new Color32(140, 146, 135, 255), 81);
                gearPaper = WornFinish(new Color32(196, 170, 120, 255), new Color32(231, 211, 158, 255), 82);
                gearRubber = WornFinish(new Color32(45, 39, 35, 255), new Color32(99, 85, 62, 255), 83);
                gearYellow = WornFinish(new Color32(216, 166, 45, 255), new Color32(238, 201, 109, 255), 84);
                gearSilver = WornFinish(new Color32(135, 142, 133, 255), new Color32(207, 212, 195, 255), 85);
            }
            GameObject visual = new GameObject(item.itemName + " model");
            visual.layer = prefab.layer; visual.transform.SetParent(prefab.transform, false);
            Texture2D labelImage = LoadGearLabel(gear.Kind);
            // The same label texture serves as the inventory icon and as the label material's
            // texture.
            item.itemIcon = Sprite.Create(labelImage, new Rect(0, 0, labelImage.width, labelImage.height), new Vector2(0.5f, 0.5f));
            Material label = Finish(new Color(0.89f, 0.89f, 0.86f), false);
            // Uses _BaseColorMap when the shader has it, as HDRP Lit does, and otherwise _MainTex.
            label.SetTexture(label.HasProperty("_BaseColorMap") ? "_BaseColorMap" : "_MainTex", labelImage);
            if (label.HasProperty("_Smoothness")) label.SetFloat("_Smoothness", 0.18f);
            Transform rendered;
            switch (gear.Kind) {
                case Gear.Gum: case Gear.UltraGum: rendered = GumModel(visual.transform, label, gear.Kind == Gear.UltraGum); break;
                case Gear.Bean: rendered = BeanModel(visual.transform, label); break;
                case Gear.Drum: rendered = DrumModel(visual.transform, gear, label); break;
                case Gear.Slime: rendered = SlimeModel(visual.transform, gear, label); break;
                case Gear.Tape: rendered = TapeModel(visual.transform, label); break;
                case Gear.Receipt: rendered = ReceiptModel(visual.transform, gear, label); break;
                // Bundle and any kind without its own case fall through to the bundle model.
                default: rendered = BundleModel(visual.transform, label); break;
            }
            // Each model method must return a part with a MeshRenderer on it.
            prefab.GetComponent<GrabbableObject>().mainObjectRenderer = rendered.GetComponent<MeshRenderer>();
        }
        private static Texture2D LoadGearLabel(Gear kind) {
            // The resource name is the lowercased kind plus ".png", e.g. Gear.UltraGum reads
            // "ultragum.png". A null stream fails at `CopyTo`.
            using (System.IO.Stream source = typeof(CompanyItemsPlugin).Assembly.GetManifestResourceStream(kind.ToString().ToLowerInvariant() + ".png"))
            using (MemoryStream buffer = new MemoryStream()) {
                source.CopyTo(buffer);
                // The 2×2 size is only a starting point, since `LoadImage` resizes the texture to
                // the PNG. Passing true makes it non-readable afterwards.
                Texture2D label = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = kind + " label", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
                ImageConversion.LoadImage(label, buffer.ToArray(), true);
                return label;
            }
        }
        private Transform Panel(Transform root, string name, Material label, Vector3 center, float width, float length) {
            // The quad's size is width on local X and length on local Y; the 90° X rotation lays
            // it flat, facing up, with length running along Z.
            Transform panel = Part(name, root, gearQuad, label, center, new Vector3(width, length, 1f));
            panel.localRotation = Quaternion.Euler(90f, 0f, 0f);
            return panel;
        }
        private Transform Cylinder(Transform root, string name, Material material, Vector3 center, float diameter, float height, bool hollow = false) {
            // The prism or ring mesh runs along local Z; the 90° X rotation stands it upright so
            // height is vertical and diameter spans X and Z.
            Transform part = Part(name, root, hollow ? gearRing : gearTube, material, center, new Vector3(diameter, diameter, height));
            part.localRotation = Quaternion.Euler(90f, 0f, 0f);
            return part;
        }
        private Transform GumModel(Transform root, Material label, bool ultra) {
            // The ultra variant swaps the green box and red tabs for purple.
            Material box = ultra ? WornFinish(new Color32(81, 40, 108, 255), new Color32(189, 139, 188, 255), 90) : WornFinish(new Color32(46, 119, 81, 255), new Color32(180, 193, 120, 255), 89);
            Material tab = Finish(ultra ? new Color(0.52f, 0.24f, 0.87f) : new Color(0.73f, 0.24f, 0.34f), false);
            Transform body = Part("Tekturowe opakowanie", root, gearBox, box, Vector3.zero, new Vector3(0.17f, 0.042f, 0.25f));
            Panel(root, "Nadruk na gumie", label, new Vector3(0f, 0.022f, -0.012f), 0.166f, 0.211f);
            Part("Foliowa tacka", root, gearBox, gearSilver, new Vector3(0f, 0f, 0.108f), new Vector3(0.16f, 0.034f, 0.061f));
            // Three gum pieces sit at x = −0.045, 0 and 0.045 on the open foil tray.
            for (int piece = -1; piece <= 1; piece++) Part("Kawałek gumy w otwartej folii", root, sphere, tab, new Vector3(0.045f * piece, 0.017f, 0.113f), new Vector3(0.038f, 0.025f, 0.053f));
            return body;
        }
        private Transform BeanModel(Transform root, Material label) {
            Material tin = WornFinish(new Color32(53, 78, 65, 255), new Color32(125, 143, 111, 255), 97);
            Transform can = Part("Puszka po próbie wysiłkowej", root, gearBox, tin, Vector3.zero, new Vector3(0.14f, 0.086f, 0.187f));
            Part("Blaszana pokrywa", root, gearBox, gearSilver, new Vector3(0f, 0.042f, 0f), new Vector3(0.15f, 0.013f, 0.183f));
            Panel(root, "Etykieta puszki", label, new Vector3(0f, 0.049f, -0.036f), 0.144f, 0.106f);
            Part("Ciemne okienko", root, gearBox, gearRubber, new Vector3(0f, 0.048f, 0.054f), new Vector3(0.091f, 0.005f, 0.052f));
            // The bean is turned 25° about the vertical axis.
            Part("Złota fasolka", root, sphere, gearYellow, new Vector3(-0.012f, 0.052f, 0.054f), new Vector3(0.057f, 0.019f, 0.035f)).localRotation = Quaternion.Euler(0f, 25f, 0f);
            Part("Zawinięty błysk", root, sphere, gearYellow, new Vector3(0.009f, 0.052f, 0.064f), new Vector3(0.035f, 0.018f, 0.025f));
            return can;
        }
        private Transform DrumModel(Transform root, CrewGear gear, Material label) {
            Material shell = WornFinish(new Color32(141, 63, 40, 255), new Color32(186, 106, 62, 255), 104);
            Transform body = Cylinder(root, "Bęben ze starej puszki", shell, Vector3.zero, 0.36f, 0.225f);
            Cylinder(root, "Membrana", gearPaper, new Vector3(0f, 0.119f, 0f), 0.36f, 0.016f);
            Panel(root, "Oznaczenia membrany", label, new Vector3(0f, 0.128f, 0.028f), 0.188f, 0.094f);
            Cylinder(root, "Górna obręcz", gearSilver, new Vector3(0f, 0.115f, 0f), 0.39f, 0.028f, true);
            Cylinder(root, "Dolna obręcz", gearMetal, new Vector3(0f, -0.113f, 0f), 0.395f, 0.026f, true);
            // Eight tension pegs stand every 45° at radius 0.177 around the drum body.
            for (int peg = 0; peg < 8; peg++) { float angle = peg * Mathf.PI / 4f; Part("Naciąg", root, gearBox, gearSilver, new Vector3(Mathf.Cos(angle) * 0.177f, 0f, Mathf.Sin(angle) * 0.177f), new Vector3(0.017f, 0.184f, 0.019f)); }
            // The sticks are stored on the CrewGear as Animated and Second; each is a pivot, so
            // turning it swings its stick.
            gear.Animated = Drumstick(root, -0.073f); gear.Second = Drumstick(root, 0.073f);
            return body;
        }
        private Transform Drumstick(Transform root, float x) {
            // The pivot sits above and behind the drum, with the stick and its head extending
            // forward along local z.
            Transform pivot = new GameObject("Oś pałeczki").transform; pivot.SetParent(root, false); pivot.localPosition = new Vector3(x, 0.18f, -0.15f);
            Part("Pałeczka", pivot, gearTube, gearPaper, new Vector3(0f, 0f, 0.135f), new Vector3(0.022f, 0.022f, 0.29f));
            Part("Główka pałeczki", pivot, sphere, gearYellow, new Vector3(0f, 0f, 0.29f), Vector3.one * 0.034f);
            return pivot;
        }
        private Transform SlimeModel(Transform root, CrewGear gear, Material label) {
            Material tin = Finish(new Color(0.19f, 0.43f, 0.11f), false);
            Material shine = Finish(new Color(0.38f, 0.55f, 0.13f), true);
            Transform container = Cylinder(root, "Dno pojemnika", gearMetal, new Vector3(0f, -0.085f, 0f), 0.17f, 0.041f);
            Cylinder(root, "Nakrętka z wentylacją", gearRubber, new Vector3(0f, 0.088f, 0f), 0.178f, 0.032f);
            Panel(root, "Etykieta mutagenu", label, new Vector3(0f, 0.105f, 0f), 0.145f, 0.074f);
            Cylinder(root, "Pierścień pojemnika", gearSilver, new Vector3(0f, 0.001f, 0f), 0.168f, 0.012f, true);
            // The blob is exposed as the gear's Animated part.
            gear.Animated = Part("Żywy glut", root, sphere, tin, Vector3.down * 0.018f, new Vector3(0.136f, 0.103f, 0.136f));
            // The shine is parented to the blob, so its offset and size are fractions of the
            // blob's scale and it moves with the blob.
            Part("Połysk gluta", gear.Animated, sphere, shine, new Vector3(0.13f, 0.25f, -0.32f), new Vector3(0.42f, 0.24f, 0.2f));
            // Six ribs are spaced 60° apart at radius 0.074 around the container.
            for (int rib = 0; rib < 6; rib++) { float angle = rib * Mathf.PI / 3f; Part("Żebro pojemnika", root, gearBox, gearSilver, new Vector3(Mathf.Cos(angle) * 0.074f, 0f, Mathf.Sin(angle) * 0.074f), new Vector3(0.013f, 0.167f, 0.013f)); }
            return container;
        }
    }
}
