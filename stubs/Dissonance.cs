// Stand-in for Dissonance Voice Chat (Dissonance): the comms component and its player states; no
// voice is carried.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public bool IsMuted { get; set; }
        public List<VoicePlayerState> Players { get; } = new List<VoicePlayerState>();
    }

    public class VoicePlayerState
    {
        public string Name { get; set; }
    }
}
