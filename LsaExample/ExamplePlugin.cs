using LosSantosAlive.API;
using LosSantosAlive.API.Models;
using Rage;

namespace LsaExample
{
    /// <summary>A small plugin: one custom action, one lifecycle action, a group, a context and a few requests.</summary>
    public static class ExamplePlugin
    {
        // RAGE Plugin Hook calls a plugin's Main on the plugin's own fiber.
        public static void Main()
        {
            // Needs at least two peds in the world, or indexing throws.
            Ped officer = World.GetAllPeds()[0], witness = World.GetAllPeds()[1];
            // DefineAction stamps this integration's name on each definition, so Initialize runs
            // before the definitions.
            LsaApi.Initialize("Example Plugin");
            LsaApi.SpeechStarted += e => Game.LogTrivial("Speech started: ped " + e.PedId + ", turn " + e.TurnId);
            LsaApi.SpeechEnded += e => Game.LogTrivial("Speech ended: ped " + e.PedId + ", " + e.Reason);

            LsaApi.DefineAction(new LsaActionDefinition
            {
                ActionName = "ShowBadge",
                PromptDefinition = "Show your badge to the person you are talking to.",
                Groups = new[] { "ExampleOfficers" },
                Execute = context =>
                {
                    // Reads the "parameter" argument supplied with the invocation.
                    Game.LogTrivial("ShowBadge run by ped " + context.SourcePedId + " for '" + context.GetArgument("parameter") + "'");
                    return true;
                }
            });
            // Only Start is required. With Update left null, nothing runs per tick while the
            // action is active.
            LsaApi.DefineAction(new LsaActionDefinition
            {
                ActionName = "KeepWatch",
                PromptDefinition = "Keep watch over the street until told to stop.",
                Lifecycle = new LsaActionLifecycle
                {
                    Start = context => { Game.LogTrivial("KeepWatch started by ped " + context.SourcePedId); return true; },
                    Stop = context => Game.LogTrivial("KeepWatch stopped: " + context.StopReason)
                }
            });
            // ShowBadge lists only the ExampleOfficers group, so the officer is offered it and the
            // witness is not.
            LsaApi.SubscribePedToActionGroup(officer, "ExampleOfficers");

            while (!LsaApi.IsAvailable) GameFiber.Yield();
            // The loop above yields every tick, letting the game run, until the agent is
            // connected. The calls below happen only after that.
            Game.LogTrivial("Connected to the agent as " + LsaApi.IntegrationName);
            LsaApi.SetPromptContext(officer, "shift", "You are near the end of a long night shift.");

            LsaApi.ExecuteAction(officer, LsaActions.Approach, witness,
                completion => Game.LogTrivial("Approach done: " + completion.Success + " (" + completion.Reason + ")"));
            // The awaits run in order, so the special turn is requested only after PutHandsUp
            // completes.
            LsaApi.RunAsync(async () =>
            {
                LsaActionCompletion hands = await LsaApi.ExecuteActionAsync(witness, LsaActions.PutHandsUp);
                Game.LogTrivial("PutHandsUp done: " + hands.Success + " (" + hands.Reason + ")");
                LsaSpecialTurnCompletion turn = await LsaApi.RequestSpecialTurnAsync(officer, witness, "Keep your hands where I can see them.");
                Game.LogTrivial("Special turn done: " + turn.Success + ", turn " + turn.TurnId);
            });
        }
    }
}
