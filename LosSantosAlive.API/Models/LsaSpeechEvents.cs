using Rage;

namespace LosSantosAlive.API.Models
{
    /// <summary>An NPC speech clip began or resumed playback.</summary>
    public sealed class LsaSpeechStartedEvent
    {
        /// <summary>Null when the ped no longer exists; PedId still names it.</summary>
        public Ped Ped { get; internal set; }
        public string PedId { get; internal set; } = "";
        public string TurnId { get; internal set; } = "";
        public long GenerationId { get; internal set; }
    }

    /// <summary>An NPC speech clip stopped, for any outcome.</summary>
    public sealed class LsaSpeechEndedEvent
    {
        public Ped Ped { get; internal set; }
        public string PedId { get; internal set; } = "";
        public string TurnId { get; internal set; } = "";
        public long GenerationId { get; internal set; }
        public string Reason { get; internal set; } = "";
        public bool WasInterrupted { get; internal set; }
        public bool HadAudio { get; internal set; }
        public bool PlaybackStarted { get; internal set; }
    }
}
