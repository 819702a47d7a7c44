// A stand-in for the Unity engine: the animator is plain state that the game's stand-in sets;
// nothing is played here.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// The layer index is ignored throughout, so every layer reads the same public fields, unlike
    /// Unity, where each layer keeps its own state and clips.
    /// </summary>
    public class Animator : Behaviour
    {
        public AnimatorStateInfo currentState;
        public AnimatorStateInfo nextState;
        public bool inTransition;
        public List<AnimatorClipInfo> currentClips = new();
        public List<AnimatorClipInfo> nextClips = new();

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => currentState;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => nextState;
        public bool IsInTransition(int layerIndex) => inTransition;

        public void GetCurrentAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(currentClips);
        }

        public void GetNextAnimatorClipInfo(int layerIndex, List<AnimatorClipInfo> clips)
        {
            clips.Clear();
            clips.AddRange(nextClips);
        }

        /// <summary>FNV-1a over the UTF-8 bytes: the same number for the same name in every run.</summary>
        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (byte value in Encoding.UTF8.GetBytes(name)) hash = (hash ^ value) * 16777619;
            return (int)hash;
        }
    }

    public struct AnimatorStateInfo
    {
        public int tagHash { get; set; }
        public int fullPathHash { get; set; }
        public float normalizedTime { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip { get; set; }
        public float weight { get; set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = System.Array.Empty<AnimationEvent>();
    }

    public sealed class AnimationEvent
    {
        public string functionName { get; set; }
        public float time { get; set; }
    }
}
