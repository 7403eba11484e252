/*
 * Poses a held wand each frame after other scripts have run: it rests at the hip and, while the
 * holder's wand charges, blends over about a third of a second into an aiming pose in front of the
 * eye. The aiming pose also pushes the holder's right hand forward, solving the upper arm and
 * forearm as a two-bone chain. The wand then moves by the distance the hand actually travelled.
 * Any state in which the item is not visibly held resets the blend to the hip.
 */
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace PrzedmiotyKompanii;

/// <summary>Raises the held wand from the hip into an aiming pose while it charges.</summary>
[DefaultExecutionOrder(1000)]
internal sealed class WandPose : MonoBehaviour
{
    private GrabbableObject item;
    private PlayerControllerB holder;
    /// <summary>
    /// Progress from the hip (0) to the aim (1); it resets when the holder changes, so a new holder
    /// starts at the hip.
    /// </summary>
    private float aimBlend;

    private void Awake() => item = GetComponent<GrabbableObject>();

    private void LateUpdate()
    {
        PlayerControllerB player = item.playerHeldBy;
        if (!item.isHeld || item.isPocketed || !item.parentObject || !player || player.isPlayerDead
            || player.inSpecialInteractAnimation || player.inTerminalMenu || player.IsInspectingItem)
        {
            holder = null;
            aimBlend = 0f;
            return;
        }

        if (holder != player) aimBlend = 0f;
        holder = player;
        bool charging = CompanyItemsPlugin.IsWandCharging(player.OwnerClientId);
        // A step of unscaled delta time / 0.34 makes a full blend take 0.34 seconds in either
        // direction, and SmoothStep then eases both ends.
        aimBlend = Mathf.MoveTowards(aimBlend, charging ? 1f : 0f,
                                     Time.unscaledDeltaTime / 0.34f);
        float eased = Mathf.SmoothStep(0f, 1f, aimBlend);
        Transform eye = player.gameplayCamera ? player.gameplayCamera.transform : player.transform;
        var horizontal = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
        // The hip pose points the wand mostly up, tilted 0.38 forward and 0.13 to the player's
        // left, with its up axis facing backward.
        var hip = Quaternion.LookRotation(
            Vector3.up + horizontal * 0.38f - player.transform.right * 0.13f, -horizontal);
        var posed = Quaternion.LookRotation(
            eye.forward - eye.right * 0.14f + eye.up * 0.12f, eye.up);
        var target = transform.position;
        if (eased > 0f)
        {
            // At full blend the hand is pushed 0.23 forward, 0.055 left and 0.055 up in eye space.
            var aimShift = (eye.forward * 0.23f - eye.right * 0.055f + eye.up * 0.055f) * eased;
            // Adds the hand's real displacement, which can be shorter than the requested shift
            // when the arm can't reach that far.
            target += MoveRightHand(player, aimShift);
        }
        transform.SetPositionAndRotation(target, Quaternion.Slerp(hip, posed, eased));
    }

    internal static Vector3 MoveRightHand(PlayerControllerB player, Vector3 shift)
    {
        // Limb solving uses the hand that carries the item holder.
        Transform hand = player == GameNetworkManager.Instance?.localPlayerController
            ? player.localItemHolder : player.serverItemHolder;
        // The local player uses localItemHolder and every other player uses serverItemHolder; the
        // holder's parent is taken as the hand.
        return MoveHand(player, hand ? hand.parent : null, shift);
    }

    internal static Vector3 MoveHand(PlayerControllerB player, Transform hand, Vector3 shift)
    {
        Transform forearm = hand ? hand.parent : null;
        Transform upperArm = forearm ? forearm.parent : null;
        // Without a full hand, forearm and upper arm chain, the whole shift is returned so the
        // wand still moves.
        if (!upperArm) return shift;

        Vector3 shoulder = upperArm.position;
        Vector3 originalHand = hand.position;
        Quaternion originalHandRotation = hand.rotation;
        Vector3 upper = forearm.position - shoulder;
        Vector3 lower = originalHand - forearm.position;
        float upperLength = upper.magnitude, lowerLength = lower.magnitude;
        // Bones that are too short also return the whole shift, whereas the zero return below
        // means no move at all.
        if (upperLength < 0.01f || lowerLength < 0.01f) return shift;

        Vector3 aim = (originalHand + shift - shoulder).normalized;
        // The elbow bends toward the upper arm's current side of the shoulder-to-target line, or
        // toward the player's down direction when the arm lies along that line.
        Vector3 bend = Vector3.ProjectOnPlane(upper, aim).normalized;
        if (bend.sqrMagnitude < 0.5f)
            bend = Vector3.ProjectOnPlane(-player.transform.up, aim).normalized;
        if (aim.sqrMagnitude < 0.5f || bend.sqrMagnitude < 0.5f) return Vector3.zero;

        // The reach is clamped just inside the triangle limits so the law of cosines below always
        // has a solution.
        float distance = Mathf.Clamp(Vector3.Distance(originalHand + shift, shoulder),
                                     Mathf.Abs(upperLength - lowerLength) + 0.001f,
                                     upperLength + lowerLength - 0.003f);
        // With upper 0.3, lower 0.3 and reach 0.4: along = (0.09 + 0.16 − 0.09) / 0.8 = 0.2 and
        // across = √(0.09 − 0.04) ≈ 0.224, so the elbow sits 0.2 along the aim and 0.224 toward
        // the bend.
        float along = (upperLength * upperLength + distance * distance -
                       lowerLength * lowerLength) / (2f * distance);
        float across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
        Vector3 bent = shoulder + aim * along + bend * across;
        Vector3 movedHand = shoulder + aim * distance;

        // Turns the upper arm so the elbow reaches its solved point, then reads the hand's new
        // position to turn the forearm onto the target, and finally restores the hand's world
        // rotation.
        upperArm.rotation = Quaternion.FromToRotation(upper,
            bent - shoulder) * upperArm.rotation;
        forearm.rotation = Quaternion.FromToRotation(hand.position - forearm.position,
            movedHand - forearm.position) * forearm.rotation;
        hand.rotation = originalHandRotation;
        // Returns the hand's actual world displacement, which the caller uses to move the wand.
        return hand.position - originalHand;
    }
}
