// Stand-in for Unity's animation (UnityEngine.AnimationModule): Animator keeps its parameters and
// controller, AnimatorOverrideController maps clips; no pose is evaluated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
        public bool legacy { get; set; }
        public AnimationEvent[] events { get; set; } = Array.Empty<AnimationEvent>();
        public void AddEvent(AnimationEvent evt) => events = events.Append(evt).ToArray();
        /// <summary>No curves are kept here, so sampling leaves the pose as it is.</summary>
        public void SampleAnimation(GameObject go, float time) { }
    }

    public class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public virtual AnimationClip[] animationClips { get; set; } = Array.Empty<AnimationClip>();
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) => runtimeAnimatorController = controller;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public override AnimationClip[] animationClips { get => runtimeAnimatorController?.animationClips ?? Array.Empty<AnimationClip>(); set { } }
        public AnimationClip this[AnimationClip original]
        {
            get => overrides.TryGetValue(original, out var c) ? c : original;
            set => overrides[original] = value;
        }
        public AnimationClip this[string name]
        {
            get => animationClips.Where(c => c.name == name).Select(c => this[c]).FirstOrDefault();
            set { foreach (var c in animationClips.Where(c => c.name == name)) overrides[c] = value; }
        }
        public int overridesCount => animationClips.Length;
        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            list.Clear();
            list.AddRange(animationClips.Select(c => new KeyValuePair<AnimationClip, AnimationClip>(c, overrides.TryGetValue(c, out var o) ? o : null)));
        }
        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (var pair in list) if (pair.Value != null) overrides[pair.Key] = pair.Value;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
        private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
        private readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
        private readonly Dictionary<int, Transform> bones = new Dictionary<int, Transform>();
        private readonly Dictionary<int, string> state = new Dictionary<int, string>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null;
        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();

        public static int StringToHash(string name)
        {
            // This is a plain multiply-by-31 string hash, not the one Unity uses, so an id here
            // differs from Unity's id for the same name.
            unchecked { var h = 0; foreach (var ch in name ?? "") h = h * 31 + ch; return h; }
        }

        public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => floats[id] = value;
        public float GetFloat(string name) => floats.TryGetValue(StringToHash(name), out var v) ? v : 0f;
        public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => bools[id] = value;
        /// <summary>
        /// A trigger here stays set until ResetTrigger, because nothing consumes it; in Unity, a
        /// transition that fires on the trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => bools[StringToHash(name)] = true;
        public void SetTrigger(int id) => bools[id] = true;
        public void ResetTrigger(string name) => bools[StringToHash(name)] = false;
        public void ResetTrigger(int id) => bools[id] = false;
        /// <summary>
        /// normalizedTime is ignored, and only the state name is kept for each layer; Unity starts
        /// the state at that point of its clip.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => state[Math.Max(layer, 0)] = stateName;
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) => state[Math.Max(layer, 0)] = stateNameHash.ToString();
        /// <summary>
        /// This always returns an empty array in this stub; Unity returns the clips playing on the
        /// layer, with their weights.
        /// </summary>
        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) => Array.Empty<AnimatorClipInfo>();
        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips) => clips.AddRange(GetCurrentAnimatorClipInfo(layerIndex));
        public bool fireEvents { get; set; } = true;
        public void Update(float deltaTime) { }

        /// <summary>
        /// Nothing fills the bone table, so this always gives null here; Unity returns the mapped
        /// bone of a humanoid.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => bones.TryGetValue((int)humanBoneId, out var t) ? t : null;
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public class Avatar : Object { }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw, UpperChest = 54, LastBone = 55
    }
}
