using System;

namespace LosSantosAlive.API.Models
{
    /// <summary>
    /// A custom action the agent may choose. Either Execute (a one-shot action) or Lifecycle (an
    /// action that runs until stopped) must be supplied.
    /// </summary>
    public sealed class LsaActionDefinition
    {
        /// <summary>Set by the library to this integration's name when the action is defined.</summary>
        public string IntegrationId { get; set; } = "";
        public string ActionName { get; set; } = "";
        /// <summary>What the agent is told about the action, so it knows when to choose it.</summary>
        public string PromptDefinition { get; set; } = "";
        public Func<LsaActionContext, bool> Execute { get; set; }
        public LsaActionLifecycle Lifecycle { get; set; }
        /// <summary>The action groups that offer this action; none means every ped may use it.</summary>
        public string[] Groups { get; set; } = new string[0];
        public LsaActionStartPolicy StartPolicy { get; set; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>The callbacks of an action that runs until stopped. Start is required.</summary>
    public sealed class LsaActionLifecycle
    {
        /// <summary>Returns whether the action started.</summary>
        public Func<LsaActionContext, bool> Start { get; set; }
        /// <summary>Runs on every tick while the action is active.</summary>
        public Action<LsaActionContext> Update { get; set; }
        /// <summary>Runs once when the action ends; the context carries StopReason.</summary>
        public Action<LsaActionContext> Stop { get; set; }
    }

    /// <summary>When the agent starts the action relative to the ped's line; its name goes on the wire.</summary>
    public enum LsaActionStartPolicy
    {
        Immediate,
        AfterSpeech
    }
}
