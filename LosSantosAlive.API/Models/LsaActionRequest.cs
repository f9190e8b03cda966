using Rage;

namespace LosSantosAlive.API.Models
{
    /// <summary>A predefined or custom action for a ped to carry out.</summary>
    public sealed class LsaActionRequest
    {
        public Ped SourcePed { get; set; }
        public string Action { get; set; } = "";
        public string Parameter { get; set; } = "";
        public Ped TargetPed { get; set; }
        public Vehicle TargetVehicle { get; set; }
    }
}
