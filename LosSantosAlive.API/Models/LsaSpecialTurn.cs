using Rage;

namespace LosSantosAlive.API.Models
{
    /// <summary>An agent-owned conversation turn: the speaker says Content, and the listener may reply.</summary>
    public sealed class LsaSpecialTurnRequest
    {
        public Ped SpeakerPed { get; set; }
        public Ped ListenerPed { get; set; }
        /// <summary>Who the speaker addresses; the listener when not set.</summary>
        public Ped SpeechTargetPed { get; set; }
        public string Content { get; set; } = "";
        public string Reason { get; set; } = "";
        public string DedupeKey { get; set; } = "";
        public bool FaceListener { get; set; }
        public bool InterruptExisting { get; set; }
        public int DelayMilliseconds { get; set; }
        public bool CancelIfPlayerStartsTurn { get; set; }
        public bool RequireCurrentPlayerConversation { get; set; }
        public bool SkipIfSpeakerBusy { get; set; }
        public bool ConvertToNpcConversationContextIfActive { get; set; }
        /// <summary>How many NPC replies may follow; 0 leaves it to the agent.</summary>
        public int MaxNpcConversationTurns { get; set; }
    }

    /// <summary>How a special turn ended.</summary>
    public sealed class LsaSpecialTurnCompletion
    {
        public string CompletionId { get; internal set; } = "";
        public bool Success { get; internal set; }
        public string Reason { get; internal set; } = "";
        public string TurnId { get; internal set; } = "";
    }
}
