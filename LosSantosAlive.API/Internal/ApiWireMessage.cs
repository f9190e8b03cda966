using System.Collections.Generic;

namespace LosSantosAlive.API.Internal
{
    /// <summary>
    /// One message on the pipe, in either direction. Type says which; each type uses only some of
    /// the fields. On the wire the names are camelCase and unset fields are left out.
    /// </summary>
    internal sealed class ApiWireMessage
    {
        public string Type;
        public string ApiVersion;
        public string ClientId;
        public string IntegrationId;
        public string ActionName;
        public string RawActionText;
        public string InvocationId;
        public string CompletionId;
        public string GroupId;
        public string SourcePedId;
        public string TargetPedId;
        public string TargetVehicleId;
        public string SpeechTargetPedId;
        public string Parameter;
        public Dictionary<string, string> Arguments;
        public string Reason;
        public string Content;
        public string Key;
        public bool RefreshSession;
        public string PromptDefinition;
        public string[] Groups;
        public string StartPolicy;
        public bool Enabled;
        public bool Lifecycle;
        public bool Success;
        public string DedupeKey;
        public bool FaceListener;
        public bool InterruptExisting;
        public int DelayMilliseconds;
        public bool CancelIfPlayerStartsTurn;
        public bool RequireCurrentPlayerConversation;
        public bool SkipIfSpeakerBusy;
        public bool ConvertToNpcConversationContextIfActive;
        public int MaxNpcConversationTurns;
        public bool AfterCurrentTurn;
        public string TurnId;
        public long GenerationId;
        public bool WasInterrupted;
        public bool HadAudio;
        public bool PlaybackStarted;
    }
}
