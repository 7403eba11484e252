/*
 * Builds the mod's item models from primitive parts, plus a ring mesh and a synthesized drum loop,
 * and runs the networked item-use pipeline. A client packs each use into a 21-byte named message
 * for the server, while the host passes its own input straight to AcceptGearInput. AcceptGearInput
 * checks the input and dispatches by gear kind, and results go out through PublishGear. BindGear
 * must run first: it picks the server or client handler and schedules the client's snapshot
 * request. TickGear then runs each frame, and ResetGear clears the shared dictionaries, timers and
 * markers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using static GrabbableObject;

namespace PrzedmiotyKompanii
{
	public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// The ultra flag switches both the box and gum colours. The returned box is the model's
		/// main part, and the gum sphere is kept on gear.LiveContents.
		/// </summary>
		Transform GumModel(Transform root, CrewGear gear, Material label, bool ultra)
		{
			Material paper = ultra
				? WornFinish(new Color32(81, 40, 108, 255), new Color32(189, 139, 188, 255), 90)
				: WornFinish(new Color32(46, 119, 81, 255), new Color32(180, 193, 120, 255), 89);
			Material actual = Finish(
				ultra ? new Color(.52f, .24f, .87f) : new Color(.73f, .24f, .34f), false);
			var shell = Part("Tekturowe opakowanie", root, gearBox, paper, Vector3.zero,
				new(.17f, .042f, .25f));
			Panel(root, "Nadruk na gumie", label, new Vector3(0f, .022f, -.012f), .166f, .211f);
			Part("Foliowa tacka", root, gearBox, gearSilver, new Vector3(0f, 0f, .108f),
				new Vector3(.16f, .034f, .061f));
			// The sphere sits at z .112, inside the tray spanning about .078 to .139, and is
			// raised .018 so it shows above the box.
			gear.LiveContents = Part("Single piece of gum", root, sphere, actual,
				new Vector3(0f, .018f, .112f), new Vector3(.078f, .028f, .054f));
			return shell;
		}

		/// <summary>
		/// LiveContents is a group here rather than a single part, so anything applied to it
		/// reaches both bean pieces together.
		/// </summary>
		Transform BeanModel(Transform root, CrewGear gear, Material label)
		{
			Material green = WornFinish(new Color32(53, 78, 65, 255), new Color32(125, 143, 111, 255), 97);
			var shell = Part("Puszka po próbie wysiłkowej", root, gearBox, green, Vector3.zero,
				new Vector3(.14f, .086f, .187f));
			Part("Blaszana pokrywa", root, gearBox, gearSilver, new Vector3(0f, .042f, 0f),
				new Vector3(.15f, .013f, .183f));
			Panel(root, "Etykieta puszki", label, new Vector3(0f, .049f, -.036f), .144f, .106f);
			Part("Ciemne okienko", root, gearBox, gearRubber, new Vector3(0f, .048f, .054f),
				new Vector3(.091f, .005f, .052f));
			gear.LiveContents = GearModelGroup(root, "Golden bean");
			var bean = Part("Złota fasolka", gear.LiveContents, sphere, gearYellow,
				new Vector3(-.012f, .052f, .054f), new Vector3(.057f, .019f, .035f));
			bean.localRotation = Quaternion.Euler(0f, 25f, 0f);
			Part("Zawinięty błysk", gear.LiveContents, sphere, gearYellow,
				new Vector3(.009f, .052f, .064f), new Vector3(.035f, .018f, .025f));
			return shell;
		}

		/// <summary>
		/// The root is stored as DrumBody, and the two drumstick pivots are stored in Animated and
		/// Second.
		/// </summary>
		Transform DrumModel(Transform root, CrewGear gear, Material label)
		{
			gear.DrumBody = root;
			Material canMetal = WornFinish(new Color32(141, 63, 40, 255),
				new Color32(186, 106, 62, 255), 104);
			var body = Cylinder(root, "Bęben ze starej puszki", canMetal, Vector3.zero, .36f, .225f, false);
			Cylinder(root, "Membrana", gearPaper, new Vector3(0f, .119f, 0f), .36f, .016f, false);
			Panel(root, "Oznaczenia membrany", label, new Vector3(0f, .128f, .028f), .188f, .094f);
			Cylinder(root, "Górna obręcz", gearSilver, new Vector3(0f, .115f, 0f), .39f, .028f, true);
			Cylinder(root, "Dolna obręcz", gearMetal, new Vector3(0f, -.113f, 0f), .395f, .026f, true);
			// Eight lugs at 45° steps on a .177 circle; for example, i = 2 gives angle π/2 and
			// position (0, 0, .177).
			for (int i = 0; i < 8; i++)
			{
				float lug = i * Mathf.PI / 4f;
				var position = new Vector3(Mathf.Cos(lug) * .177f, 0f, Mathf.Sin(lug) * .177f);
				Part("Naciąg", root, gearBox, gearSilver, position, new Vector3(.017f, .184f, .019f));
			}
			gear.Animated = Drumstick(root, -.073f);
			gear.Second = Drumstick(root, .073f);
			return body;
		}

		/// <summary>
		/// Returns a pivot placed above and behind the drum. The stick centre (.135) and head (.29)
		/// lie along local +z, so rotating the pivot swings the stick about its handle end.
		/// </summary>
		Transform Drumstick(Transform root, float x)
		{
			var axis = new GameObject("Oś pałeczki").transform; axis.SetParent(root, false);
			axis.localPosition = new Vector3(x, .18f, -.15f);
			Part("Pałeczka", axis, gearTube, gearPaper, new Vector3(0f, 0f, .135f),
				new Vector3(.022f, .022f, .29f));
			Part("Główka pałeczki", axis, sphere, gearYellow, new Vector3(0f, 0f, .29f), Vector3.one * .034f);
			return axis;
		}

		/// <summary>
		/// The blob sphere is stored as Animated, and its highlight is parented to it. Six ribs
		/// stand at 60° steps on a .074 circle.
		/// </summary>
		Transform SlimeModel(Transform root, CrewGear gear, Material label)
		{
			Material lime = Finish(new Color(.19f, .43f, .11f), false);
			Material gleam = Finish(new Color(.38f, .55f, .13f), true);
			var container = Cylinder(root, "Dno pojemnika", gearMetal, new Vector3(0f, -.085f, 0f), .17f, .041f, false);
			Cylinder(root, "Nakrętka z wentylacją", gearRubber, new Vector3(0f, .088f, 0f), .178f, .032f, false);
			Panel(root, "Etykieta mutagenu", label, new Vector3(0f, .105f, 0f), .145f, .074f);
			Cylinder(root, "Pierścień pojemnika", gearSilver, new Vector3(0f, .001f, 0f), .168f, .012f, true);
			gear.Animated = Part("Żywy glut", root, sphere, lime, Vector3.down * .018f,
				new Vector3(.136f, .103f, .136f));
			// These coordinates are local to the scaled blob, so .25 in y becomes .25 × .103 ≈
			// .026 from the blob centre.
			Part("Połysk gluta", gear.Animated, sphere, gleam,
				new Vector3(.13f, .25f, -.32f), new Vector3(.42f, .24f, .2f));
			for (int i = 0; i < 6; i++)
			{
				float angle = i * Mathf.PI / 3f;
				var position = new Vector3(Mathf.Cos(angle) * .074f, 0f, Mathf.Sin(angle) * .074f);
				Part("Żebro pojemnika", root, gearBox, gearSilver, position, new Vector3(.013f, .167f, .013f));
			}
			return container;
		}

		/// <summary>
		/// The tape roll, loose end and label all sit under LiveContents, while the cardboard core
		/// stays outside it and is returned.
		/// </summary>
		Transform TapeModel(Transform root, CrewGear gear, Material label)
		{
			var core = Cylinder(root, "Kartonowa tuleja", gearPaper, Vector3.zero, .115f, .058f, true);
			gear.LiveContents = GearModelGroup(root, "Tape on roll");
			Cylinder(gear.LiveContents, "Zwinięta taśma", gearYellow, Vector3.zero, .185f, .056f, true);
			var tail = Part("Odstający koniec taśmy", gear.LiveContents, gearBox, gearYellow,
				new Vector3(-.052f, .011f, -.072f), new Vector3(.036f, .012f, .092f));
			tail.localRotation = Quaternion.Euler(-12f, -21f, 0f);
			Panel(gear.LiveContents, "Etykieta taśmy", label, new Vector3(0f, .029f, .07f), .104f, .037f);
			return core;
		}

		Transform ReceiptModel(Transform root, CrewGear gear, Material label)
		{
			var paper = Part("Papier termiczny", root, gearBox, gearPaper, Vector3.zero,
				new Vector3(.135f, .007f, .227f));
			Panel(root, "Wydruk paragonu", label, new Vector3(0f, .004f, 0f), .13f, .221f);
			// Nine teeth run from x = -.055 to -.055 + 8 × .014 = .057 along the torn edge.
			for (int x = 0; x < 9; x++)
			{
				Part("Ząbek wydruku", root, gearBox, gearPaper,
					new Vector3(-.055f + x * .014f, 0f, .114f), new Vector3(.008f, .007f, .011f));
			}
			var curl = Part("Zagięty narożnik", root, gearBox, gearPaper,
				new Vector3(-.043f, .009f, .094f), new Vector3(.045f, .004f, .028f));
			curl.localRotation = Quaternion.Euler(13f, 0f, -15f);
			AddUsedStamp(root, gear, new Vector3(0f, .005f, -.014f), .115f);
			return paper;
		}

		/// <summary>
		/// Two bars rotated -34° and +34° form a cross. Each bar is size long and size × .104 wide,
		/// and a fresh material is made per call. The group is kept as UsedMark and starts hidden.
		/// </summary>
		void AddUsedStamp(Transform root, CrewGear gear, Vector3 position, float size)
		{
			var stamp = GearModelGroup(root, "Spent stamp");
			Material red = Finish(new Color(.63f, .12f, .08f), false);
			for (int i = -1; i <= 1; i += 2)
				Part("Czerwony stempel", stamp, gearBox, red, position,
					new Vector3(size * .104f, .002f, size)).localRotation = Quaternion.Euler(0f, i * 34f, 0f);
			gear.UsedMark = stamp.gameObject;
			gear.UsedMark.SetActive(false);
		}

		/// <summary>
		/// The bundle has no CrewGear, so nothing on it is stored for later use.
		/// </summary>
		Transform BundleModel(Transform root, Material label)
		{
			var sack = Part("Paczka z resztek kartonu", root, gearBox, gearPaper, Vector3.zero,
				new Vector3(.52f, .36f, .43f));
			var junk = Part("Wystający kawałek złomu", root, gearBox, gearMetal,
				new Vector3(.19f, .09f, .05f), new Vector3(.24f, .18f, .32f));
			junk.localRotation = Quaternion.Euler(12f, -22f, 9f);
			Part("Drugie umocnienie", root, gearTube, gearSilver,
				new Vector3(-.08f, .08f, -.14f), new Vector3(.13f, .13f, .28f));
			// Three top straps sit at x -.162, 0 and .162, turned -13°, 0° and 13°. Each strap has
			// two side straps at z ±.218.
			for (int i = -1; i <= 1; i++)
			{
				float span = i * .162f;
				var tape = Part("Wierzchnia taśma", root, gearBox, gearYellow,
					new Vector3(span, .183f, 0f), new Vector3(.058f, .010f, .452f));
				tape.localRotation = Quaternion.Euler(0f, 13f * i, 0f);
				for (int s = -1; s <= 1; s += 2)
					Part("Boczna taśma", root, gearBox, gearYellow,
						new Vector3(span, 0f, s * .218f), new Vector3(.060f, .365f, .013f));
			}
			Panel(root, "Oznaczenie paczki", label, new Vector3(.002f, .191f, 0f), .192f, .123f);
			return sack;
		}

		/// <summary>
		/// Builds a closed tube along z (depth 1) with inner radius .3, outer radius .5 and 20
		/// segments. Each of the 21 rings holds 8 vertices, two per face, so the four faces keep
		/// separate normals after RecalculateNormals.
		/// </summary>
		static Mesh RingMesh()
		{
			const int Segments = 20; const float Inner = .3f, Outer = .5f;
			var points = new Vector3[(Segments + 1) * 8]; var uv = new Vector2[points.Length];
			var indexes = new int[Segments * 24];
			// The loop runs to i = Segments so the seam gets its own copy of the first ring,
			// letting u reach 1 there.
			for (int i = 0; i <= Segments; i++)
			{
				float angle = i * Mathf.PI * 2f / Segments;
				var ring = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
				var o = ring * Outer; var c = ring * Inner;
				// Face f uses vertices p+2f and p+2f+1: outer wall, front cap, inner wall, then
				// back cap.
				int p = i * 8;
				points[p] = o - Vector3.forward * .5f; points[p + 1] = o + Vector3.forward * .5f;
				points[p + 2] = points[p + 1]; points[p + 3] = c + Vector3.forward * .5f;
				points[p + 4] = points[p + 3]; points[p + 5] = c - Vector3.forward * .5f;
				points[p + 6] = points[p + 5]; points[p + 7] = points[p];
				for (int f = 0; f < 4; f++)
				{
					int v = p + f * 2; float u = i / (float)Segments;
					uv[v] = new Vector2(u, 0f); uv[v + 1] = new Vector2(u, 1f);
					// The last ring only needs UVs, because no quad starts from it; this is why
					// indexes holds Segments × 24 = 480 entries.
					if (i == Segments) continue;
					int q = i * 24 + f * 6;
					// Two triangles join this face edge to the same edge on the next ring, at v+8
					// and v+9.
					indexes[q] = v; indexes[q + 1] = v + 8; indexes[q + 2] = v + 1;
					indexes[q + 3] = v + 1; indexes[q + 4] = v + 8; indexes[q + 5] = v + 9;
				}
			}
			var mesh = new Mesh { name = "Obręcz", vertices = points, uv = uv, triangles = indexes };
			mesh.RecalculateNormals(); return mesh;
		}

		/// <summary>
		/// Renders an 8-second clip at 4 beats per second, so the 16-step melody plays twice. A
		/// zero step silences the tone and leaves only noise.
		/// </summary>
		static AudioClip ComposeDrum()
		{
			float[] melody = { 98, 0, 146.83f, 0, 98, 116.54f, 0, 146.83f,
				98, 0, 130.81f, 146.83f, 116.54f, 0, 130.81f, 196 };
			return Synth("Nocna zmiana · bęben", 8f, (time, _, noise) =>
			{
				// Example: at time 1.3, beat = 5 and raw = .05, so the tone is 116.54. The
				// envelope is min(1, 26.5) × (1 - .2)^2.5 ≈ .572, and the noise gain is .10
				// because 5 % 4 ≠ 3.
				int beat = (int)(time * 4f); float raw = time - beat * .25f; float tone = melody[beat % melody.Length];
				float shoulder = Mathf.Min(1f, raw * 530f) * Mathf.Pow(1f - Mathf.Clamp01(raw * 4f), 2.5f);
				// The 10·raw² phase term raises the pitch by 20·raw Hz across each beat, and a
				// quieter partial is added at 2.47× the tone.
				float body = (Mathf.Sin(6.283185f * (tone * raw + 10f * raw * raw)) * .31f +
					Mathf.Sin(6.283185f * (tone * 2.47f * raw)) * .10f) * (tone > 0f ? 1f : 0f);
				return shoulder * (body + noise * (beat % 4 == 3 ? .24f : .10f));
			});
		}

		/// <summary>
		/// The server only listens for input, and returns before the client-only steps. A client
		/// listens for events and asks for a snapshot one second after binding.
		/// </summary>
		void BindGear()
		{
			if (net.IsServer)
			{
				messenger.RegisterNamedMessageHandler(GearInputMessage, ReceiveGearInput);
				return;
			}
			messenger.RegisterNamedMessageHandler(GearEventMessage, ReceiveGearEvent);
			snapshotAt = Time.unscaledTime + 1f;
		}

		void UnbindGear()
		{
			messenger.UnregisterNamedMessageHandler(GearInputMessage);
			messenger.UnregisterNamedMessageHandler(GearEventMessage);
		}

		/// <summary>
		/// Restore runs on every effect before the dictionary is cleared, while the entries can
		/// still be reached. Markers are destroyed only if Unity still considers them alive.
		/// Setting snapshotAt to zero cancels a pending snapshot request, and setting nextGearCheck
		/// to zero lets the next tick run its throttled part at once.
		/// </summary>
		void ResetGear()
		{
			foreach (var state in gearEffects.Values) state.Restore();
			gearEffects.Clear(); ticketAnchors.Clear(); receiptCharges.Clear();
			receiptHudActive = false;
			foreach (var marker in ticketMarkers.Values) if (marker) Destroy(marker);
			ticketMarkers.Clear(); pendingValues.Clear(); nextPowerShot.Clear();
			ResetBundles(); ClearPowerShots(); ResetEyes(); ResetZombies(); ResetSmiles();
			ResetFieldGear(); ResetCrewUtilities(); dispatchedMimics.Clear();
			nextGearCheck = snapshotAt = 0f; gearNotice = null; gearNoticeUntil = 0f;
		}

		void TickGear()
		{
			// The snapshot request stays pending until a local player exists, then fires once.
			if (snapshotAt != 0f && Time.unscaledTime >= snapshotAt && LocalPlayer)
			{
				snapshotAt = 0f;
				SendGearInput(GearInput.Snapshot, 0, Vector3.zero);
			}
			TickPowerShots();
			TickEyes();
			TickZombies();
			TickSmiles();
			TickFieldGear();
			TickCrewUtilities();
			foreach (var state in gearEffects.Values) state.Tick();
			TickReceiptCharges();
			// Everything below this point runs at most every 0.1 seconds.
			if (Time.unscaledTime < nextGearCheck) return;
			nextGearCheck = Time.unscaledTime + .1f;
			// Each pending value is applied once its object spawns, or dropped after Until.
			// Iterating a copy allows removal during the loop.
			foreach (var kvp in pendingValues.ToArray())
			{
				var item = FindGearObject(kvp.Key);
				if (item) SetGearValue(item, kvp.Value.Value, kvp.Value.SaveData,
					kvp.Value.Extras, kvp.Value.Models);
				if (item || Time.unscaledTime >= kvp.Value.Until) pendingValues.Remove(kvp.Key);
			}
			if (!net.IsServer) return;
			foreach (var kvp in gearEffects.ToArray())
			{
				// An effect is kept only while its player exists and its time remains; otherwise
				// EffectEnd is published.
				if (PlayerByClient(kvp.Key) && Time.unscaledTime < kvp.Value.Until) continue;
				var undersizedValveCenter = Vector3.zero; int restoreResult = 0;
				var restoredPlayer = PlayerByClient(kvp.Key);
				// If a shrink effect ends where the player's stored size no longer fits, the
				// result is 1 and LastSpacious is sent as the position.
				if (IsShrinkGear(kvp.Value.Kind) && restoredPlayer && !round.shipIsLeaving &&
					!FitsAt(restoredPlayer, restoredPlayer.transform.position,
						kvp.Value.Height, kvp.Value.Radius, kvp.Value.Center))
				{
					restoreResult = 1; undersizedValveCenter = kvp.Value.LastSpacious;
				}
				PublishGear(GearEvent.End, kvp.Key, 0, restoreResult, 0, undersizedValveCenter, Vector3.zero);
			}
			// A ticket ends when its item is no longer spawned or its anchor is gone.
			foreach (var kvp in ticketAnchors.ToArray())
				if (!FindGearObject(kvp.Key) || !AnchorExists(kvp.Value))
					PublishGear(GearEvent.ClearMark, kvp.Key, 0, 0, 0, Vector3.zero, Vector3.zero);
		}

		/// <summary>
		/// Accepts squared lengths from .9 to 1.1, which is a length of about .949 to 1.049, so a
		/// zero vector fails.
		/// </summary>
		static bool UnitVector(Vector3 vector) => vector.sqrMagnitude is >= .9f and <= 1.1f;

		GrabbableObject FindGearObject(ulong id)
		{
			// Returns null when there is no manager, the id is not spawned, or the object has been
			// destroyed.
			if (!net || net.SpawnManager == null || !net.SpawnManager.SpawnedObjects.TryGetValue(id, out var networkObject) || !networkObject) return null;
			return networkObject.GetComponent<GrabbableObject>();
		}

		void SendGearInput(GearInput action, ulong item, Vector3 vector)
		{
			// The host calls AcceptGearInput directly under its own client id, with no message
			// sent.
			if (net.IsServer)
			{
				AcceptGearInput(net.LocalClientId, action, item, vector);
				return;
			}
			// The message holds a 1-byte code, an 8-byte id and a 12-byte vector, which make the
			// GearInputBytes the server expects. EyeAim uses unreliable delivery, so a newer aim
			// can replace a dropped one; all other inputs are reliable.
			using (var writer = new FastBufferWriter(GearInputBytes, Allocator.Temp))
			{
				byte code = (byte)action; writer.WriteValueSafe(ref code);
				writer.WriteValueSafe(ref item); writer.WriteValueSafe(ref vector);
				messenger.SendNamedMessage(GearInputMessage, NetworkManager.ServerClientId, writer,
					action == GearInput.EyeAim ? NetworkDelivery.UnreliableSequenced : NetworkDelivery.ReliableSequenced);
			}
		}

		void ReceiveGearInput(ulong sender, FastBufferReader packet)
		{
			int remaining = packet.Length - packet.Position;
			// Any payload that is not exactly GearInputBytes long, or comes from an unknown client, is
			// ignored without reading.
			if (remaining != GearInputBytes || !net.ConnectedClients.ContainsKey(sender)) return;
			packet.ReadValueSafe(out byte code); packet.ReadValueSafe(out ulong item);
			packet.ReadValueSafe(out Vector3 vector);
			AcceptGearInput(sender, (GearInput)code, item, vector);
		}

		/// <summary>
		/// The order of checks matters. Snapshot and CancelReceipt need no player. Bridge, swap,
		/// morph and zombie inputs skip the speech, menu and direction checks. Eye and power-shot
		/// inputs need a unit direction. Only the default action reaches held-item use.
		/// </summary>
		void AcceptGearInput(ulong sender, GearInput action, ulong id, Vector3 direction)
		{
			if (action == GearInput.Snapshot) { SendSnapshot(sender); return; }
			if (action == GearInput.CancelReceipt)
			{
				if (receiptCharges.TryGetValue(sender, out var charge) && charge.Receipt == id)
					StopReceiptCharge(sender, id);
				return;
			}
			var player = PlayerByClient(sender); if (!player) return;
			if (action == GearInput.BridgeLength) { ChangeBridgeLength(player, id, direction); return; }
			if (action == GearInput.AcceptSwap) { AcceptShiftSwap(player, id); return; }
			if (action == GearInput.MorphCall)
			{
				// The next allowed call time moves past the call's duration, so repeated requests
				// are refused until then.
				if (IsMorphPlayer(player) && !round.shipIsLeaving && !InUseMenu(player) &&
					gearEffects.TryGetValue(sender, out var source) && Time.unscaledTime < source.Until &&
					Time.unscaledTime >= source.NextMorphCall)
				{
					source.NextMorphCall = Time.unscaledTime + source.MorphCallDuration + .12f;
					PublishGear(GearEvent.MorphCall, sender, 0, 0, 0, Vector3.zero, Vector3.zero);
				}
				return;
			}
			if (action is >= GearInput.BrainHeld and <= GearInput.ZombieGroan) { AcceptZombieInput(player, action, id, direction); return; }
			if (IsSpeechRestricted(player) || InUseMenu(player) || !UnitVector(direction)) return;
			if (action == GearInput.EyeAim || action == GearInput.EyeFire)
			{
				HandleEyeInput(player, action, id, direction.normalized);
				return;
			}
			if (action == GearInput.PowerShot)
			{
				if (!round.shipIsLeaving && GearFor(player) == Gear.Bean) SpawnPowerShot(player, direction.normalized);
				return;
			}
			// Any other nonzero action stops here.
			if (action != default(GearInput)) return;
			var held = player.currentlyHeldObjectServer;
			// The held item must be spawned, match the requested id, be owned by the sender and
			// not be pocketed.
			if (!held || !held.IsSpawned || held.NetworkObjectId != id || held.OwnerClientId != sender || held.isPocketed) return;
			// While the ship is leaving, only the receipt can still be used.
			var gear = GearOf(held); if (!gear || round.shipIsLeaving && gear.Kind != Gear.Receipt) return;
			if (gear.Kind == Gear.BrainJar && BrainOwner(held) != null)
			{
				NotifyGear(sender, 15); return;
			}
			if (gear.IsSpent)
			{
				NotifyGear(sender, gear.Kind switch
				{
					Gear.Receipt => 3,
					Gear.SmileCannon => 23,
					Gear.FriendSpawner => 24,
					_ => 30
				});
				return;
			}
			switch (gear.Kind)
			{
				// These consumables are refused while the player already has active gear or an
				// eye. Slime needs a morph from ChooseMorph, and a result of 0 is refused.
				// Otherwise the item is marked spent before Active is published with its kind,
				// morph and position.
				case Gear.Gum: case Gear.Bean: case Gear.Slime: case Gear.UltraGum:
					if (GearFor(player) != Gear.None || eyes.ContainsKey(sender)) { NotifyGear(sender, 1); return; }
					int morph = gear.Kind == Gear.Slime ? ChooseMorph() : 0;
					if (gear.Kind == Gear.Slime && morph == 0) { NotifyGear(sender, 10); return; }
					MarkGearSpent(held);
					PublishGear(GearEvent.Active, sender, held.NetworkObjectId, (byte)gear.Kind, morph,
						player.transform.position, new Vector3(GearEffectDuration, 0, 0));
					return;
				case Gear.Tape: AddToTape(player, held, direction); return;
				case Gear.Receipt: UseReceipt(player, held); return;
				case Gear.Eye: DeployEye(player, held, direction.normalized); return;
				case Gear.BrainJar: BeginBrainRemoval(player, held); return;
				case Gear.Syringe: InjectZombieSyringe(player, held); return;
				case Gear.SmileCannon: FireSmile(player, held, gear, direction.normalized); return;
				case Gear.FriendSpawner: UseFriendSpawner(player, held, gear, direction.normalized); return;
				case Gear.PocketBridge: DeployBridge(player, held, direction.normalized); return;
				case Gear.FuseClamp: ApplyFuseClamp(player, held, direction.normalized); return;
				case Gear.EmployeeDecoy: DeployEmployee(player, held); return;
				case Gear.IncidentRecorder: ArmIncidentRecorder(player, held); return;
				case Gear.ShiftSwap: OfferShiftSwap(player, held, direction.normalized); return;
				case Gear.ScrapInsurance: ApplyScrapInsurance(player, held, direction.normalized); return;
				default: return;
			}
		}

		/// <summary>
		/// Publishes a Value event for the item that keeps its current scrapValue and sets the
		/// following field to 1.
		/// </summary>
		void MarkGearSpent(GrabbableObject item) =>
			PublishGear(GearEvent.Scrap, item.NetworkObjectId, 0, item.scrapValue, 1, Vector3.zero, Vector3.zero);
	}
}
