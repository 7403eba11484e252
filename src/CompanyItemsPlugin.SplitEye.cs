/*
 * Runs the detached-eye gadget and builds the wand's model. When a player deploys the eye, an
 * EyeActive event is published with the camera position and a 60-second lifetime, and ShowEye
 * builds a marker and records an EyeState in `eyes`, keyed by the owner's client id. Each frame
 * TickEyes turns every marker toward its aim, drives the owner's view, aim relay and fire key
 * through UpdateOwnEye, and expires eyes. A fire request passes HandleEyeInput into FireEye, which
 * raycasts once, publishes an EyeBeam event and applies 5 damage. DrawEyeBeam builds the beam, and
 * FadeEyeBeam shrinks and destroys it.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PrzedmiotyKompanii {
public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
	/// <summary>
	/// The saved key is applied once straight away, then again on every config change. Both sounds
	/// are synthesized here. The discharge's cycle count grows with t, so its pitch sweeps, and its
	/// onset ramps from zero over the first 1/675 second (about 1.5 ms). The impact's envelope
	/// reaches 1 at t = 1/220 s, holds, and then follows (1 - p)^3.6.
	/// </summary>
	private void BindSplitEye()
	{
		eyeFireKey = Config.Bind("Split Eye", "Fire Key", Key.F3,
			"Fire the detached eye's single laser shot. Set to None to disable this shortcut.");
		eyeFireAction = new InputAction("Split Eye laser", InputActionType.Button, "<Keyboard>/f3");
		UpdateEyeBinding(null, EventArgs.Empty);
		eyeFireKey.SettingChanged += UpdateEyeBinding;
		eyeLaserSound = Synth("Split Eye discharge", .57f, (t, p, noise) => {
			float cycleRate = 340f * t + 47f * (1f - Mathf.Exp(-t * 29f));
			float phase = 2f * Mathf.PI * cycleRate;
			float drive = (.48f * Mathf.Sin(phase + .68f * Mathf.Sin(phase * 2.15f))
				+ .13f * Mathf.Sin(phase * 1.49f)) * Mathf.Pow(1f - p, 2.2f);
			float discharge = (.32f * noise + .27f * Mathf.Sin(2f * Mathf.PI * t
				* (111f - 61f * p))) * Mathf.Exp(-t * 23f);
			return (drive + discharge) * Mathf.Min(1f, t * 675f);
		});
		eyeImpactSound = Synth("Split Eye impact", .24f, (t, p, noise)
			=> (.31f * noise + .33f * Mathf.Sin(2f * Mathf.PI * t * (310f - 187f * p)))
				* Mathf.Sin(Mathf.PI * Mathf.Min(.5f, t * 110f))
				* Mathf.Pow(1f - p, 3.6f));
	}

	/// <summary>
	/// With Key.None the action is left disabled, which turns the shortcut off. Otherwise the key's
	/// control name is used as the path, so Key.F3 becomes "&lt;Keyboard&gt;/f3". The enum's
	/// ToString is used only when no keyboard exists.
	/// </summary>
	private void UpdateEyeBinding(object sender, EventArgs args)
	{
		eyeFireAction.Disable();
		if (eyeFireKey.Value == Key.None) return;
		string keyName = Keyboard.current != null ? Keyboard.current[eyeFireKey.Value].name
			: eyeFireKey.Value.ToString();
		eyeFireAction.ApplyBindingOverride(0, "<Keyboard>/" + keyName);
		eyeFireAction.Enable();
	}

	/// <summary>
	/// Unsubscribing first stops a later config change from rebinding the disposed action.
	/// </summary>
	private void DisposeEyeInput()
	{
		eyeFireKey.SettingChanged -= UpdateEyeBinding;
		eyeFireAction.Dispose();
	}

	/// <summary>
	/// Refused with code 1 when the owner already has an eye or their gear isn't free. It is
	/// refused with code 13 when the camera is more than 3 m from the body (squared distance above
	/// 9), or when a 3.5 cm sphere at the camera overlaps geometry. The Player layer is excluded
	/// from that test, so the player's own collider never blocks it.
	/// </summary>
	private void DeployEye(PlayerControllerB player, GrabbableObject item, Vector3 aim)
	{
		ulong owner = player.actualClientId;
		if (eyes.ContainsKey(owner) || GearFor(player) != Gear.None)
		{
			NotifyGear(owner, 1);
			return;
		}
		if (!player.gameplayCamera) return;
		// The announced eye originates at the player's own camera, not the held model.
		Vector3 anchor = player.gameplayCamera.transform.position;
		int mask = round.collidersAndRoomMaskAndDefault
			| LayerMask.GetMask("Terrain", "MiscLevelGeometry", "Vehicle");
		if ((anchor - player.transform.position).sqrMagnitude > 9f
			|| Physics.CheckSphere(anchor, .035f, mask & ~LayerMask.GetMask("Player"),
				QueryTriggerInteraction.Ignore))
		{
			NotifyGear(owner, 13);
			return;
		}
		// Inside the ship, the anchor is stored in elevator space and flag bit 1 is set, so every
		// client parents the eye to the moving ship.
		bool local = round.elevatorTransform && (player.isInElevator || player.isInHangarShipRoom);
		Vector3 localAnchor = local
			? round.elevatorTransform.InverseTransformPoint(anchor) : anchor;
		PublishGear(GearEvent.EyeActive, owner, item.NetworkObjectId, local ? OnShip : 0,
			60_000, localAnchor, aim);
		PlayGearCue(GearCue.EyeOpen, player, item);
		MarkGearSpent(item);
	}

	/// <summary>
	/// Flag bit 1 parents the marker to the elevator, and bit 2 marks the shot as already fired. An
	/// owner who already has an eye is ignored, so a repeated event or snapshot never replaces a
	/// live eye. Until is measured in server time: 60000 ms adds 60 s.
	/// </summary>
	private void ShowEye(ulong owner, ulong item, int flags, int milliseconds,
		Vector3 anchor, Vector3 aim)
	{
		if (milliseconds <= 0 || !UnitVector(aim) || round.shipIsLeaving || eyes.ContainsKey(owner)) return;
		GameObject marker = new("Split Eye beacon");
		if ((flags & OnShip) != 0 && round.elevatorTransform)
		{
			marker.transform.SetParent(round.elevatorTransform, false);
			marker.transform.localPosition = anchor;
		}
		else marker.transform.position = anchor;
		marker.transform.rotation = Quaternion.LookRotation(aim);
		Transform housing = new GameObject("Split Eye housing").transform;
		housing.SetParent(marker.transform, false);
		// The model sits 0.14 behind the marker, and the laser starts from the marker.
		housing.localPosition = Vector3.back * .14f;
		EyeModel(housing, null, null);
		eyes.Add(owner, new EyeState { Item = item, Marker = marker, Aim = aim,
			Rotation = marker.transform.rotation, Until = net.ServerTime.Time + milliseconds / 1000d,
			Fired = (flags & Fired) != 0, LastSentAim = aim });
	}

	/// <summary>
	/// Sends the remaining lifetime rather than the end time. For example, with Until 100.0 and now
	/// 85.5 it sends 14500 ms, and the receiver's ShowEye counts that from its own server time. A
	/// parented marker is reported as ship-local, because ShowEye only parents to the elevator.
	/// </summary>
	private void SendEyeSnapshot(ulong client, ulong owner, EyeState eye)
	{
		if (!eye.Marker || eye.Until <= net.ServerTime.Time)
			return;
		Transform t = eye.Marker.transform;
		bool local = t.parent;
		int flags = (local ? OnShip : 0) | (eye.Fired ? Fired : 0);
		Vector3 anchor = local ? t.localPosition : t.position;
		SendGearEvent(client, GearEvent.EyeActive, owner, eye.Item, flags,
			(int)((eye.Until - net.ServerTime.Time) * 1000d), anchor, eye.Aim);
	}

	/// <summary>
	/// The item id must match the eye's item. Aim updates are throttled to one per 75 ms per eye,
	/// about 13 a second. Any other action fires, and only once.
	/// </summary>
	private void HandleEyeInput(PlayerControllerB player, GearInput action,
		ulong item, Vector3 aim)
	{
		ulong owner = player.actualClientId;
		if (round.shipIsLeaving || !eyes.TryGetValue(owner, out EyeState eye) || eye.Item != item
			|| !eye.Marker || eye.Until <= net.ServerTime.Time) return;
		if (action == GearInput.EyeAim)
		{
			if (Time.unscaledTime < eye.NextAim) return;
			eye.NextAim = Time.unscaledTime + .075f;
			PublishGear(GearEvent.EyeAim, owner, item, vector: aim);
		}
		else if (!eye.Fired) FireEye(player, eye, aim);
	}

	/// <summary>
	/// RaycastAll returns hits in no set order, so the nearest valid hit is kept. Hits on the
	/// shooter's own hierarchy are skipped only within 0.48, which stops the beam from striking its
	/// owner at the start. With no hit, the beam runs the full EyeRange and is published with the
	/// impact flag set to 0.
	/// </summary>
	private void FireEye(PlayerControllerB player, EyeState eye, Vector3 aim)
	{
		eye.Fired = true;
		eye.Aim = aim;
		Vector3 start = eye.Marker.transform.position;
		int mask = round.collidersRoomMaskDefaultAndPlayers | additionalHitLayers;
		RaycastHit best = default;
		float bestDistance = EyeRange;
		foreach (RaycastHit hit in Physics.RaycastAll(start, aim, EyeRange, mask,
			QueryTriggerInteraction.Collide))
			if (hit.distance < bestDistance && IsImpactCollider(hit.collider, null)
				&& (hit.distance >= .48f
					|| !hit.collider.transform.IsChildOf(player.transform)))
			{
				best = hit;
				bestDistance = hit.distance;
			}
		PublishGear(GearEvent.EyeBeam, player.actualClientId, eye.Item,
			best.collider ? 1 : 0, position: start, vector: start + aim * bestDistance);
		if (!best.collider) return;
		// Enemy colliders resolve through EnemyAICollisionDetect to their main script. An enemy
		// that isn't spawned, is dead or can't die takes no damage, and anything that isn't an
		// enemy is hit through IHittable instead.
		EnemyAICollisionDetect part = best.collider.GetComponentInParent<EnemyAICollisionDetect>();
		EnemyAI enemy = part ? part.mainScript
			: best.collider.GetComponentInParent<EnemyAI>();
		if (enemy)
		{
			if (!enemy.IsSpawned || enemy.isEnemyDead || !enemy.enemyType
				|| !enemy.enemyType.canDie) return;
			int playerId = (int)player.playerClientId;
			enemy.HitEnemyClientRpc(EyeForce, playerId, true, -1);
			if (player.IsOwner) ConfirmOwnGearHit(enemy.NetworkObjectId,
				playerId + 1, EyeForce);
			else SendGearEvent(player.actualClientId, GearEvent.EyeHit,
				player.actualClientId, enemy.NetworkObjectId, playerId + 1, 0, default, default);
		}
		else best.collider.GetComponentInParent<IHittable>()?.Hit(EyeForce,
			aim, player, true, -1);
	}

	/// <summary>
	/// Expired keys are gathered first, because removing from `eyes` while iterating it would
	/// throw. The server publishes the expiry, while other clients remove the eye locally.
	/// </summary>
	private void TickEyes()
	{
		expiredEyes.Clear();
		double now = net.ServerTime.Time;
		foreach (var pair in eyes)
		{
			EyeState eye = pair.Value;
			PlayerControllerB owner = PlayerByClient(pair.Key);
			if (!eye.Marker || !owner || round.shipIsLeaving || now >= eye.Until)
				expiredEyes.Add(pair.Key);
			else
			{
				// The remote slerp step is unscaled delta × 15, clamped to 1. At 60 fps that
				// covers a quarter of the remaining angle each frame.
				bool local = pair.Key == net.LocalClientId && owner == LocalPlayer
					&& owner.gameplayCamera;
				// The owner's reconciled camera is immediate; remote gaze follows
				// relayed aim samples without crossing the 360-degree boundary.
				Vector3 target = local ? owner.gameplayCamera.transform.forward : eye.Aim;
				Quaternion q = Quaternion.LookRotation(target);
				eye.Rotation = local ? q : Quaternion.Slerp(eye.Rotation, q,
					Mathf.Clamp01(Time.unscaledDeltaTime * 15f));
				eye.Marker.transform.rotation = eye.Rotation;
				if (local) UpdateOwnEye(owner, eye, target);
			}
		}
		foreach (ulong client in expiredEyes)
		{
			ulong item = eyes[client].Item;
			if (net.IsServer) PublishGear(GearEvent.EyeEnd, client, item);
			else RemoveEye(client, item);
		}
	}

	/// <summary>
	/// The view closes when there is no messenger, a menu is open, or another camera is active. It
	/// is also rebuilt when it no longer matches the gameplay camera.
	/// </summary>
	private void UpdateOwnEye(PlayerControllerB player, EyeState eye, Vector3 aim)
	{
		if (messenger == null || InUseMenu(player) || round.activeCamera != player.gameplayCamera)
		{
			DisposeEyeView();
			return;
		}
		if (eyeView != null && !eyeView.Matches(player.gameplayCamera)) DisposeEyeView();
		eyeView ??= SplitEyeView.Open(player);
		eyeView?.Follow(eye.Marker.transform.position, eye.Rotation);
		if (eyeView != null) UpdateSplitEyeTip(eye);
		// Lost aim datagrams are refreshed by a low-rate keepalive.
		float sinceAim = Time.unscaledTime - eye.LastAimSentAt;
		// Aim is sent at most every 0.1 s. It goes out when the direction has turned more than
		// about 1.15° (a dot product below 0.9998) or when 0.75 s have passed.
		if (sinceAim >= .1f && (sinceAim >= .75f
			|| Vector3.Dot(eye.LastSentAim, aim) < .9998f))
		{
			eye.LastSentAim = aim;
			eye.LastAimSentAt = Time.unscaledTime;
			SendGearInput(GearInput.EyeAim, eye.Item, aim);
		}
		// Fire is sent only while the view is open and the eye hasn't fired yet.
		if (eyeView == null || eye.Fired || !eyeFireAction.WasPressedThisFrame()) return;
		SendGearInput(GearInput.EyeFire, eye.Item, aim);
	}

	/// <summary>
	/// True when the gameplay camera is active and either has a view output or renders straight to
	/// the screen, with no target texture.
	/// </summary>
	private bool CanDisplaySplitEye(PlayerControllerB player)
	{
		return round.activeCamera == player.gameplayCamera
			&& (SplitEyeView.FindOutput(player.gameplayCamera)
				|| !player.gameplayCamera.targetTexture);
	}

	/// <summary>
	/// The item must match, so an expiry aimed at an earlier eye leaves a newer eye with the same
	/// owner in place. The close sound plays only if the owner's view was open.
	/// </summary>
	private void RemoveEye(ulong owner, ulong item)
	{
		if (!eyes.TryGetValue(owner, out EyeState eye) || eye.Item != item) return;
		eyes.Remove(owner);
		if (eye.Marker) Destroy(eye.Marker);
		if (owner == net.LocalClientId)
		{
			if (eyeView != null && LocalPlayer)
				PlayOneShot(eyeClose, LocalPlayer.transform.position, .46f, 8f, 0f);
			DisposeEyeView();
		}
	}

	/// <summary>
	/// Clears every eye locally without publishing anything.
	/// </summary>
	private void ResetEyes()
	{
		DisposeEyeView();
		foreach (EyeState eye in eyes.Values)
			if (eye.Marker) Destroy(eye.Marker);
		eyes.Clear();
		expiredEyes.Clear();
	}

	/// <summary>
	/// The tip is deactivated before Destroy, because Destroy only takes effect at the end of the
	/// frame.
	/// </summary>
	private void DisposeEyeView()
	{
		eyeView?.Dispose();
		eyeView = null;
		if (!eyeControlTip) return;
		eyeControlTip.gameObject.SetActive(false);
		Destroy(eyeControlTip.gameObject);
		eyeControlTip = null;
	}

	/// <summary>
	/// Uses the enum name, for example "Fire eye laser : [F3]".
	/// </summary>
	private string EyeControlTipText()
		=> "Fire eye laser : [" + eyeFireKey.Value + "]";

	private void UpdateSplitEyeTip(EyeState eye)
	{
		// The configured eye shot goes directly underneath the original control prompts.
		HUDManager hud = HUDManager.Instance;
		if (eye.Fired || eyeFireKey.Value == Key.None || !hud
			|| hud.controlTipLines == null || hud.controlTipLines.Length == 0)
		{
			if (eyeControlTip) eyeControlTip.gameObject.SetActive(false);
			return;
		}
		TextMeshProUGUI[] lines = hud.controlTipLines;
		int used = lines.Length;
		// Skips blank rows from the end; a null row stops the scan. Given rows "A", "B", "", "",
		// used is 2 and the tip copies row 2's placement. With all four rows in use, insert is
		// clamped to 3.
		while (used > 0 && lines[used - 1]
			&& string.IsNullOrWhiteSpace(lines[used - 1].text)) used--;
		int insert = Mathf.Min(used, lines.Length - 1);
		TextMeshProUGUI source = lines[insert];
		if (!source) return;
		RectTransform sourceRect = source.rectTransform, rect;
		// The clone is made once, but its layout is recopied every call so it follows the HUD
		// rows.
		if (!eyeControlTip)
		{
			eyeControlTip = UnityEngine.Object.Instantiate(source, sourceRect.parent, false);
			eyeControlTip.name = "Split Eye control tip";
			eyeControlTip.raycastTarget = false;
		}
		rect = eyeControlTip.rectTransform;
		if (rect.parent != sourceRect.parent) rect.SetParent(sourceRect.parent, false);
		rect.anchorMin = sourceRect.anchorMin;
		rect.anchorMax = sourceRect.anchorMax;
		rect.pivot = sourceRect.pivot;
		rect.sizeDelta = sourceRect.sizeDelta;
		rect.localRotation = sourceRect.localRotation;
		rect.localScale = sourceRect.localScale;
		Vector3 position = sourceRect.anchoredPosition3D;
		// When every row is already in use, continue one row below the last
		// without disturbing the original rows.
		if (used == lines.Length && insert > 0 && lines[insert - 1])
			position += position - lines[insert - 1].rectTransform.anchoredPosition3D;
		rect.anchoredPosition3D = position;
		string text = EyeControlTipText();
		// Text is assigned only when it changes.
		if (eyeControlTip.text != text) eyeControlTip.text = text;
		if (!eyeControlTip.gameObject.activeSelf) eyeControlTip.gameObject.SetActive(true);
	}

	/// <summary>
	/// The two beam materials are created on first use and reused after that. Their colour
	/// components go above 1.
	/// </summary>
	private void DrawEyeBeam(Vector3 start, Vector3 end, bool impact, bool local)
	{
		float length = Vector3.Distance(start, end);
		if (length < .001f) return;
		// Preserve the wand's magenta visual character, but with a much brighter beam.
		if (!eyeLaser)
		{
			eyeLaser = Finish(new Color(3.7f, .18f, .43f), true);
			eyeLaserCore = Finish(new Color(6f, 2.9f, 2.15f), true);
		}
		GameObject beam = new("Split Eye laser");
		beam.transform.SetPositionAndRotation(start, Quaternion.LookRotation(end - start));
		Transform glow = Part("Laser glow", beam.transform, gearTube, eyeLaser,
			Vector3.forward * length * .5f, new Vector3(.23f, .23f, length));
		Transform core = Part("Laser core", beam.transform, gearTube, eyeLaserCore,
			Vector3.forward * length * .5f, new Vector3(.085f, .085f, length));
		// The pulse ring sits at half the beam length, but never farther than 0.73, and the flare
		// sits 0.045 short of the end.
		Transform pulse = Part("Laser pulse ring", beam.transform, gearRing, eyeLaserCore,
			Vector3.forward * Mathf.Min(length * .5f, .73f),
			new Vector3(.38f, .38f, .042f));
		Transform flare = impact ? Part("Laser impact", beam.transform, sphere, eyeLaserCore,
			Vector3.forward * Mathf.Max(0, length - .045f),
			Vector3.one * .45f) : null;
		Light light = pulse.gameObject.AddComponent<Light>();
		light.type = LightType.Point;
		light.shadows = LightShadows.None;
		light.color = new Color(1f, .15f, .25f);
		light.range = 3.25f;
		light.intensity = 9f;
		PlayOneShot(eyeLaserSound, start, .86f, 28f, local ? .15f : 1f);
		if (impact) PlayOneShot(eyeImpactSound, end, .58f, 20f, 1f);
		StartCoroutine(FadeEyeBeam(beam, glow, core, pulse, flare, light, length));
	}

	/// <summary>
	/// Runs on unscaled time over 0.52 seconds. Widths stay full until 27% of that time, then
	/// shrink along a smoothstep; length never changes. At age 0.635 the fade input is 0.5, so the
	/// scale is 0.5. The beam is checked after every yield in case it was destroyed meanwhile.
	/// </summary>
	private IEnumerator FadeEyeBeam(GameObject beam, Transform glow, Transform core,
		Transform pulse, Transform flare, Light light, float length)
	{
		float started = Time.unscaledTime;
		while (beam && Time.unscaledTime < started + .52f)
		{
			yield return null;
			if (!beam) yield break;
			float age = Mathf.Clamp01((Time.unscaledTime - started) / .52f);
			float scale = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.27f, 1f, age));
			glow.localScale = new Vector3(.23f * scale, .23f * scale, length);
			core.localScale = new Vector3(.085f * scale, .085f * scale, length);
			pulse.localScale = new Vector3(.38f * scale, .38f * scale, .042f);
			light.intensity = 9f * scale;
			if (flare) flare.localScale = Vector3.one * .45f * scale;
		}
		if (beam) Destroy(beam);
	}

#region Staff model
	/// <summary>
	/// Removes the prefab's renderers and mesh filters at once. Colliders go too, except those on
	/// children that carry ScanNodeProperties; the root's collider is always removed. The new
	/// capsule runs along z (direction 2) from StaffFoot to WandTip.z, with 0.03 to spare, and is
	/// centred between them.
	/// </summary>
	private void CreateWandModel(GameObject prefab)
	{
		foreach (MeshRenderer renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
		{
			MeshFilter filter = renderer.GetComponent<MeshFilter>();
			DestroyImmediate(renderer);
			if (filter) DestroyImmediate(filter);
		}
		foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
			if (collider.gameObject == prefab || !collider.GetComponent<ScanNodeProperties>())
				DestroyImmediate(collider);
		CapsuleCollider hit = prefab.AddComponent<CapsuleCollider>();
		hit.direction = 2;
		hit.center = new Vector3(.01f, .015f, (StaffFoot + WandTip.z) / 2f);
		hit.height = WandTip.z - StaffFoot + .03f;
		hit.radius = .078f;
		ScanNodeProperties scan = prefab.GetComponentInChildren<ScanNodeProperties>(true);
		if (scan)
		{
			scan.headerText = "Fireball Wand";
			scan.subText = string.Empty;
			scan.nodeType = 2;
			scan.transform.localPosition = new Vector3(0f, .15f, .15f);
		}
		BuildWandGeometry(prefab.transform);
		using Stream stream = typeof(CompanyItemsPlugin).Assembly.GetManifestResourceStream("wand.png");
		using MemoryStream memory = new();
		stream.CopyTo(memory);
		Texture2D icon = new(2, 2, TextureFormat.RGBA32, false);
		// LoadImage resizes the 2×2 placeholder to the PNG's size, so the sprite covers the whole
		// image, pivoted at its centre.
		ImageConversion.LoadImage(icon, memory.ToArray(), true);
		wand.itemIcon = Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f));
	}
#endregion
}
}
