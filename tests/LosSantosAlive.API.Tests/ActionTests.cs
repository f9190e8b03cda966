using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LosSantosAlive.API.Models;
using Rage;
using Xunit;

namespace LosSantosAlive.API.Tests
{
    public class ActionTests : ConnectedTest
    {
        [Fact]
        public void AgentRunsACustomActionWithItsContext()
        {
            Ped source = new Ped(), target = new Ped();
            var car = new Vehicle();
            LsaActionContext seen = null;
            LsaApi.DefineAction("Wave", "Wave at someone.", context => { seen = context; return true; });
            LsaApi.DefineAction("Fail", "Always throws.", context => throw new InvalidOperationException());

            // The lower-case "wave" and the capitalised type show that action names and message
            // types match without regard to case.
            Agent.Send(new
            {
                type = "ExecuteAction", integrationId = "Tests", actionName = "wave", invocationId = "i1", parameter = "hello",
                sourcePedId = source.Handle.ToString(), targetPedId = target.Handle.ToString(), targetVehicleId = car.Handle.ToString(),
                arguments = new Dictionary<string, string> { ["Speed"] = "fast" }
            });
            var result = Agent.Next("actionResult");
            Assert.Equal("i1", result["invocationId"]);
            Assert.Equal(true, result["enabled"]);
            Assert.Equal("completed", result["reason"]);
            Assert.Same(source, seen.SourcePed);
            Assert.Same(target, seen.TargetPed);
            Assert.Same(car, seen.TargetVehicle);
            // GetArgument ignores case, so "SPEED" finds "Speed".
            Assert.Equal("fast", seen.GetArgument("SPEED"));
            Assert.Equal("hello", seen.GetArgument("parameter"));
            // The parameter counts as an argument, so Speed and parameter make two.
            Assert.Equal(2, seen.Arguments.Count);

            // A handler that throws answers "rejected" and leaves the connection up.
            Agent.Send(new { type = "executeAction", integrationId = "Tests", actionName = "Fail", invocationId = "i2" });
            Assert.Equal("rejected", Agent.Next("actionResult")["reason"]);
        }

        [Fact]
        public void LifecycleActionsStartUpdateAndStop()
        {
            var ped = new Ped();
            string id = ped.Handle.ToString();
            int updates = 0;
            var stops = new List<string>();
            LsaApi.DefineAction(new LsaActionDefinition
            {
                ActionName = "Watch", PromptDefinition = "Keep watch.",
                Lifecycle = new LsaActionLifecycle
                {
                    Start = context => context.GetArgument("parameter") != "refuse",
                    Update = context => updates++,
                    Stop = context => stops.Add(context.StopReason)
                }
            });

            Agent.Send(new { type = "lifecycleStart", integrationId = "Tests", actionName = "Watch", sourcePedId = id, lifecycle = true });
            Assert.Equal("started", Agent.Next("actionResult")["reason"]);
            // Update keeps running on the API's fiber until a stop arrives, so this waits for more
            // than two calls.
            Eventually(() => updates > 2);
            Agent.Send(new { type = "lifecycleStop", integrationId = "Tests", actionName = "Watch", sourcePedId = id, reason = "player_left" });
            Eventually(() => stops.Count == 1);
            Assert.Equal("player_left", stops[0]);

            Agent.Send(new { type = "lifecycleStart", integrationId = "Tests", actionName = "Watch", sourcePedId = id });
            Agent.Next("actionResult");
            // A stop from the plugin's side runs the Stop callback before StopAction returns, with
            // reason "stopped", and also tells the agent.
            Assert.True(LsaApi.StopAction(ped, "Watch"));
            Assert.Equal(new[] { "player_left", "stopped" }, stops);
            Assert.Equal("stopped", Agent.Next("stopAction")["reason"]);

            // Start returning false answers start_rejected.
            Agent.Send(new { type = "lifecycleStart", integrationId = "Tests", actionName = "Watch", sourcePedId = id, parameter = "refuse" });
            Assert.Equal("start_rejected", Agent.Next("actionResult")["reason"]);
            // An unknown action name answers definition_unavailable.
            Agent.Send(new { type = "lifecycleStart", integrationId = "Tests", actionName = "Unknown", sourcePedId = id });
            Assert.Equal("definition_unavailable", Agent.Next("actionResult")["reason"]);
        }

        [Fact]
        public void ExecuteActionReportsItsCompletion()
        {
            Ped officer = new Ped(), witness = new Ped(), dead = new Ped(), gone = new Ped();
            dead.Kill();
            gone.Delete();
            // A blank action name, a dead source or a deleted target is refused before anything is
            // sent.
            Assert.False(LsaApi.ExecuteAction(officer, " ", (Ped)null));
            Assert.False(LsaApi.ExecuteAction(dead, LsaActions.Follow, witness));
            Assert.False(LsaApi.ExecuteAction(officer, LsaActions.Follow, gone));
            // The async form reports the same refusal as a completion with reason
            // request_rejected.
            Assert.Equal("request_rejected", LsaApi.ExecuteActionAsync(dead, LsaActions.Kneel).Result.Reason);

            LsaActionCompletion done = null;
            Assert.True(LsaApi.ExecuteAction(officer, LsaActions.Approach, witness, completion => done = completion));
            var request = Agent.Next("executeAction");
            Assert.Equal(witness.Handle.ToString(), request["targetPedId"]);
            // The invocationId pairs this completion with the request that started it.
            Agent.Send(new { type = "actionCompleted", invocationId = request["invocationId"], success = true, reason = "completed" });
            Eventually(() => done != null);
            Assert.Same(officer, done.SourcePed);
            Assert.Equal("Approach", done.Action);

            Task<LsaActionCompletion> pending = LsaApi.ExecuteActionAsync(witness, LsaActions.PutHandsUp, "slowly");
            request = Agent.Next("executeAction");
            Assert.Equal("slowly", request["parameter"]);
            // A failure and its reason reach the awaiting task unchanged.
            Agent.Send(new { type = "actionCompleted", invocationId = request["invocationId"], success = false, reason = "blocked" });
            Assert.True(pending.Wait(5000));
            Assert.False(pending.Result.Success);
            Assert.Equal("blocked", pending.Result.Reason);

            // A pipe that drops completes what is still awaited.
            pending = LsaApi.ExecuteActionAsync(witness, LsaActions.Kneel);
            Agent.Next("executeAction");
            Agent.Drop();
            Assert.True(pending.Wait(5000));
            Assert.Equal("api_disconnected", pending.Result.Reason);
        }

        [Fact]
        public void SpecialTurnsRaiseSpeechEventsAndComplete()
        {
            Ped speaker = new Ped(), listener = new Ped();
            var started = new List<LsaSpeechStartedEvent>();
            var ended = new List<LsaSpeechEndedEvent>();
            Action<LsaSpeechStartedEvent> onStarted = started.Add;
            Action<LsaSpeechEndedEvent> onEnded = ended.Add;
            LsaApi.SpeechStarted += onStarted;
            LsaApi.SpeechEnded += onEnded;
            try
            {
                bool completed = false;
                Assert.False(LsaApi.RequestSpecialTurn(speaker, listener, " "));
                Assert.True(LsaApi.RequestSpecialTurn(speaker, listener, "Hands up!", () => completed = true));
                var request = Agent.Next("requestSpecialTurn");
                Assert.Equal(listener.Handle.ToString(), request["speechTargetPedId"]);
                // faceListener is sent as true when a listener is given.
                Assert.Equal(true, request["faceListener"]);
                Agent.Send(new { type = "speechStarted", sourcePedId = speaker.Handle.ToString(), turnId = "t1", generationId = 4 });
                Agent.Send(new { type = "speechEnded", sourcePedId = speaker.Handle.ToString(), turnId = "t1", reason = "interrupted", wasInterrupted = true });
                // A failed turn doesn't call the plain callback; a successful one does.
                Agent.Send(new { type = "specialTurnCompleted", completionId = request["completionId"], success = false });
                Agent.Send(new { type = "specialTurnCompleted", completionId = request["completionId"], success = true });
                Eventually(() => ended.Count == 1);
                Assert.False(completed);
                Assert.Same(speaker, started[0].Ped);
                Assert.Equal(4, started[0].GenerationId);
                Assert.True(ended[0].WasInterrupted);

                var queued = LsaApi.RequestSpecialTurnAfterCurrentTurnAsync(new LsaSpecialTurnRequest
                {
                    SpeakerPed = speaker, Content = "Next.", SkipIfSpeakerBusy = true, DelayMilliseconds = -5
                });
                request = Agent.Next("requestSpecialTurn");
                Assert.Equal(true, request["afterCurrentTurn"]);
                Assert.False(request.ContainsKey("skipIfSpeakerBusy"));
                Assert.False(request.ContainsKey("delayMilliseconds"));
                // The turnId from the completion surfaces as Result.TurnId.
                Agent.Send(new { type = "specialTurnCompleted", completionId = request["completionId"], success = true, turnId = "t2" });
                Assert.True(queued.Wait(5000));
                Assert.Equal("t2", queued.Result.TurnId);
            }
            finally
            {
                // The events are static, so handlers left attached would keep firing into this
                // test's lists during later tests.
                LsaApi.SpeechStarted -= onStarted;
                LsaApi.SpeechEnded -= onEnded;
            }
        }

        [Fact]
        public void RunAsyncAwaitsOnAFiberAndShutdownCompletesWhatIsPending()
        {
            // A null delegate throws, unlike the calls above, which return false.
            Assert.Throws<ArgumentNullException>(() => LsaApi.RunAsync(null));
            Ped ped = new Ped(), listener = new Ped();
            LsaActionCompletion action = null;
            LsaSpecialTurnCompletion turn = null;
            GameFiber fiber = LsaApi.RunAsync(async () =>
            {
                action = await LsaApi.ExecuteActionAsync(ped, LsaActions.Kneel);
                turn = await LsaApi.RequestSpecialTurnAsync(ped, listener, "Stay down.");
            }, " ");
            Assert.Equal("LSA API Async", fiber.Name);
            var request = Agent.Next("executeAction");
            // The action completes before shutdown; the turn is still pending, so Shutdown
            // completes it with api_shutdown.
            Agent.Send(new { type = "actionCompleted", invocationId = request["invocationId"], success = true });
            Agent.Next("requestSpecialTurn");

            LsaApi.Shutdown();
            // The disconnect carries the same clientId as the requests of this connection.
            Assert.Equal(request["clientId"], Agent.Next("clientDisconnect")["clientId"]);
            // The fiber ends only once every pending await has been completed.
            Eventually(() => !fiber.IsAlive);
            Assert.True(action.Success);
            Assert.False(turn.Success);
            Assert.Equal("api_shutdown", turn.Reason);
            Assert.False(LsaApi.IsAvailable);
        }
    }
}
