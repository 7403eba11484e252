// Stand-in for Dissonance Voice Chat (Dissonance): the comms component and its player states; no
// voice is carried.
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        public bool IsMuted { get; set; }
        public bool IsDeafened { get; set; }
        public List<VoicePlayerState> Players { get; } = new List<VoicePlayerState>();
        public VoicePlayerState FindPlayer(string playerId) => Players.Find(p => p.Name == playerId);
    }

    public class VoicePlayerState
    {
        public string Name { get; set; }
        public bool IsSpeaking { get; set; }
        public float Amplitude { get; set; }
        public float Volume { get; set; } = 1f;
        public bool IsLocallyMuted { get; set; }
    }
}
