/*
 * Keeps a held jar turned to its holder's horizontal facing. For the local owner, it also pins the
 * jar at a fixed point in front of the gameplay camera and hands the arm above it to
 * WandPose.MoveHand. Each LateUpdate saves the arm's local rotations before bending it, and Update
 * and OnDisable put them back and clear the saved bones.
 */
using BepInEx;
using HarmonyLib;
using System.Reflection.Emit;
using GameNetcodeStuff;
using LethalLib.Modules;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Unity.Netcode;
using TMPro;

namespace PrzedmiotyKompanii
{
    /// <summary>
    /// The high execution order makes this LateUpdate run after default-order scripts, so this pose
    /// wins.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    sealed class BrainJarPose : MonoBehaviour
    {
        GrabbableObject jar;
        Transform wrist, elbow, shoulder;
        Quaternion wristRotation, elbowRotation, shoulderRotation;
        void Awake()
        {
            jar = GetComponent<GrabbableObject>();
        }
        void Update()
        {
            // Undoes last frame's bend so it does not carry into this frame.
            RestoreArm();
        }
        void OnDisable()
        {
            RestoreArm();
        }
        void LateUpdate()
        {
            PlayerControllerB player = jar.playerHeldBy;
            if (!player || !jar.isHeld || jar.isPocketed || !jar.parentObject ||
                player.IsInspectingItem || player.inSpecialInteractAnimation || player.isPlayerDead)
                return;

            var flat = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            // Skips near-vertical views, where the projected vector is shorter than 0.1 and gives
            // an unstable LookRotation.
            if (flat.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
            if (!player.IsOwner || jar.parentObject != player.localItemHolder || !player.gameplayCamera)
                return;

            var target = player.gameplayCamera.transform.TransformPoint(
                new Vector3(0.29f, -0.23f, 0.61f));
            // The holder's parent, grandparent and great-grandparent serve as wrist, elbow and
            // shoulder, and all three must exist.
            wrist = jar.parentObject.parent;
            elbow = wrist ? wrist.parent : null;
            shoulder = elbow ? elbow.parent : null;
            if (shoulder)
            {
                wristRotation = wrist.localRotation;
                elbowRotation = elbow.localRotation;
                shoulderRotation = shoulder.localRotation;
                WandPose.MoveHand(player, wrist, target + transform.rotation * new Vector3(0.076f, -0.02f, -0.025f) - wrist.position);
            }

            transform.position = target;
        }
        void RestoreArm()
        {
            if (shoulder) shoulder.localRotation = shoulderRotation;
            if (shoulder && elbow) elbow.localRotation = elbowRotation;
            if (shoulder && wrist) wrist.localRotation = wristRotation;
            // Clearing the bones makes a repeated restore do nothing until LateUpdate saves them
            // again.
            wrist = elbow = shoulder = null;
        }
    }
}
