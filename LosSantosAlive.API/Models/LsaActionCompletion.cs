/*
 * Read-only result record for an action request, filled only inside this assembly because the
 * setters are internal, with strings defaulting to empty.
 */
using Rage;

namespace LosSantosAlive.API.Models
{
    /// <summary>
    /// Result of a host-executed API action.
    /// </summary>
    public sealed class LsaActionCompletion
    {
        public string InvocationId { get; internal set; } = "";
        public Ped SourcePed { get; internal set; }
        public string Action { get; internal set; } = "";
        public bool Success { get; internal set; }
        public string Reason { get; internal set; } = "";
    }
}
