// Stand-in for Dissonance, the game's voice chat: the state of each player's voice, which the host
// sets.
using System.Collections.Generic;

namespace Dissonance
{
    public class VoicePlayerState
    {
        public float Amplitude { get; set; }
        public bool IsSpeaking { get; set; }
    }

    public class DissonanceComms
    {
        public string LocalPlayerName { get; set; } = "Player 0";
        private readonly Dictionary<string, VoicePlayerState> players = new Dictionary<string, VoicePlayerState>();
        public VoicePlayerState FindPlayer(string playerId) =>
            players.TryGetValue(playerId, out VoicePlayerState state) ? state : players[playerId] = new VoicePlayerState();
    }
}
