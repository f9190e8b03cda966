/*
 * Gives a custom action's execute callback the incoming request data. FromWire builds it from an
 * ApiWireMessage: it copies ids and text with null turned into empty strings. It turns handle
 * strings into Ped and Vehicle objects through RageEntityResolver, and it gathers named arguments
 * into a case-insensitive dictionary that GetArgument reads.
 */
using System;
using System.Collections.Generic;

using LosSantosAlive.API.Internal;
using Rage;

namespace LosSantosAlive.API.Models
{
    public sealed class LsaActionContext
    {
        public string IntegrationId { get; set; }
        public string ActionName { get; set; }
        public string RawActionText { get; set; }
        public string SourcePedId { get; set; }
        public string TargetPedId { get; set; }
        public string TargetVehicleId { get; set; }
        public Ped SourcePed { get; set; }
        public Ped TargetPed { get; set; }
        public Vehicle TargetVehicle { get; set; }
        public IReadOnlyDictionary<string, string> Arguments { get; set; }
        public bool IsLifecycleAction { get; set; }
        public string StopReason { get; set; }

        public LsaActionContext()
        {
            // Starting with an empty case-insensitive dictionary lets GetArgument work on a
            // context built by hand, not only through FromWire.
            Arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        public string GetArgument(string name)
        {
            // A blank name, or Arguments set to null by a caller, returns an empty string instead
            // of throwing.
            if (string.IsNullOrWhiteSpace(name) || Arguments == null)
            {
                return "";
            }

            string value;
            // Both a missing key and a stored null come back as an empty string, so callers never
            // have to check for null.
            return Arguments.TryGetValue(name, out value) ? value ?? "" : "";
        }

        internal static LsaActionContext FromWire(ApiWireMessage message)
        {
            // Keys differing only in case collapse to one entry. Because the indexer overwrites,
            // the last such pair from the message wins, and blank keys are dropped.
            var arguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (message != null && message.Arguments != null)
            {
                foreach (var pair in message.Arguments)
                {
                    if (!string.IsNullOrWhiteSpace(pair.Key))
                    {
                        arguments[pair.Key] = pair.Value ?? "";
                    }
                }
            }

            // The message's Parameter is copied in only when no argument is already named
            // parameter in any casing. For example, arguments {"Parameter":"x"} with Parameter "y"
            // keep "x".
            if (message != null && !string.IsNullOrWhiteSpace(message.Parameter) && !arguments.ContainsKey("parameter"))
            {
                arguments["parameter"] = message.Parameter;
            }

            // A null message yields a context whose strings are all empty and whose lifecycle flag
            // is false. Ped and vehicle lookups are still made, using empty strings.
            return new LsaActionContext
            {
                IntegrationId = message == null ? "" : message.IntegrationId ?? "",
                ActionName = message == null ? "" : message.ActionName ?? "",
                RawActionText = message == null ? "" : message.RawActionText ?? "",
                SourcePedId = message == null ? "" : message.SourcePedId ?? "",
                TargetPedId = message == null ? "" : message.TargetPedId ?? "",
                TargetVehicleId = message == null ? "" : message.TargetVehicleId ?? "",
                SourcePed = RageEntityResolver.FindPedByHandleString(message == null ? "" : message.SourcePedId),
                TargetPed = RageEntityResolver.FindPedByHandleString(message == null ? "" : message.TargetPedId),
                TargetVehicle = RageEntityResolver.FindVehicleByHandleString(message == null ? "" : message.TargetVehicleId),
                Arguments = arguments,
                IsLifecycleAction = message != null && message.Lifecycle,
                StopReason = message == null ? "" : message.Reason ?? ""
            };
        }
    }
}
