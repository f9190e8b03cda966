using Rage;

namespace LosSantosAlive.API.Models
{
    /// <summary>Non-dialogue context for a ped, such as something it has just seen.</summary>
    public sealed class LsaContextUpdate
    {
        public Ped Ped { get; set; }
        public string Content { get; set; } = "";
    }

    /// <summary>A keyed section of a ped's prompt, owned by this integration.</summary>
    public sealed class LsaPromptContext
    {
        public Ped Ped { get; set; }
        public string Key { get; set; } = "";
        public string Content { get; set; } = "";
        /// <summary>Start a new conversation session so the change takes effect at once.</summary>
        public bool RefreshSession { get; set; }
    }
}
