using System;
using System.Threading.Tasks;

using LosSantosAlive.API.Internal;
using LosSantosAlive.API.Models;
using Rage;

namespace LosSantosAlive.API
{
    /// <summary>
    /// Stable entry point for Los Santos Alive consumer plugins.
    /// </summary>
    /// <remarks>
    /// Call from the game fiber only; ground <see cref="Ped"/> and <see cref="Vehicle"/> references are not thread-safe.
    /// <see cref="SpeechStarted"/> and <see cref="SpeechEnded"/> run on the background fiber.
    /// Asynchronous helpers run their work on a <see cref="GameFiber"/>.
    /// </remarks>
    public static class LsaApi
    {
        /// <summary>
        /// A public const is copied into each consumer assembly when it is compiled. A plugin built
        /// against this library keeps the value it was built with until it is rebuilt, even if this
        /// library changes.
        /// </summary>
        public const string ApiVersion = "1.0";

        /// <summary>
        /// True while the LSA agent service is connected and registered with this host.
        /// </summary>
        public static bool IsAvailable => ApiClient.IsConnected;

        /// <summary>
        /// Integration identifier sent to the agent (defaults to the host plugin name).
        /// </summary>
        public static string IntegrationName => ApiClient.IntegrationId;

        /// <summary>
        /// Raised when an NPC speech clip begins or resumes playback.
        /// </summary>
        /// <remarks>Arguments are delivered on the API background fiber.</remarks>
        public static event Action<LsaSpeechStartedEvent> SpeechStarted
        {
            // Handlers are stored on ApiClient. Removing one needs the same delegate instance that
            // was added, and a handler stays attached until it is removed.
            add { ApiClient.SpeechStarted += value; }
            remove { ApiClient.SpeechStarted -= value; }
        }

        /// <summary>
        /// Raised when a speech clip stops for any outcome (finished, interrupted, voice cancel).
        /// </summary>
        /// <remarks>Arguments are delivered on the API background fiber.</remarks>
        public static event Action<LsaSpeechEndedEvent> SpeechEnded
        {
            add { ApiClient.SpeechEnded += value; }
            remove { ApiClient.SpeechEnded -= value; }
        }

        /// <summary>
        /// Label shown in the agent for this consumer.
        /// </summary>
        public static void Initialize(string integrationName)
        {
            // Every per-integration call below reads ApiClient.IntegrationId at the moment it
            // runs. Actions, groups and contexts registered before this call are recorded under
            // whatever id the client held at that time.
            ApiClient.Initialize(integrationName);
        }

        /// <summary>Registers or replaces a custom action prompt.</summary>
        public static bool DefineAction(LsaActionDefinition definition) =>
            ApiClient.DefineAction(definition);

        /// <summary>Registers or replaces a custom action prompt (convenience overload).</summary>
        public static bool DefineAction(string actionName, string promptDefinition,
            Func<LsaActionContext, bool> execute) =>
            DefineAction(new LsaActionDefinition
            {
                ActionName = actionName ?? "",
                PromptDefinition = promptDefinition ?? "",
                Execute = execute
            });

        /// <summary>Removes a custom action definition registered by this integration.</summary>
        public static bool ClearAction(string actionName) =>
            ApiClient.ClearAction(ApiClient.IntegrationId, actionName);

        /// <summary>Removes all custom action definitions registered by this integration.</summary>
        public static int ClearActions() =>
            ApiClient.ClearActions(ApiClient.IntegrationId);

        /// <summary>Requests stop for an active custom action on a ped.</summary>
        public static bool StopAction(Ped ped, string actionName, string reason = "stopped")
        {
            // A null ped returns false straight away and never reaches the handle lookup.
            if (ped == null)
            {
                return false;
            }

            // Any exception from checking the ped, reading its handle or calling the client
            // becomes false. False therefore means either an invalid ped or a failed request, and
            // this overload never throws.
            try
            {
                if (!ped.Exists())
                {
                    return false;
                }

                // The ped is identified by the text of Handle.ToString(). The string-id overloads
                // must be given text in that same form to address the same ped.
                return ApiClient.StopAction(
                    ped.Handle.ToString(),
                    ApiClient.IntegrationId,
                    actionName,
                    reason);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Requests stop for an active custom action by ped id string.</summary>
        public static bool StopAction(string pedId, string actionName, string reason = "stopped") =>
            ApiClient.StopAction(pedId, ApiClient.IntegrationId, actionName, reason);

        /// <summary>True when this integration has a custom action definition with that name.</summary>
        public static bool HasAction(string actionName) =>
            ApiClient.HasAction(ApiClient.IntegrationId, actionName);

        /// <summary>
        /// Registers a custom action group this integration may publish on.
        /// </summary>
        public static bool DefineActionGroup(string groupId) =>
            ApiClient.DefineActionGroup(ApiClient.IntegrationId, groupId);

        /// <summary>Removes a group definition and its ped subscriptions for this integration.</summary>
        public static bool ClearActionGroup(string groupId) =>
            ApiClient.ClearActionGroup(ApiClient.IntegrationId, groupId);

        /// <summary>
        /// Subscribes all peds to this integration's group.
        /// </summary>
        public static bool SubscribeAllToActionGroup(string groupId) =>
            ApiClient.SubscribeAllToActionGroup(ApiClient.IntegrationId, groupId);

        /// <summary>
        /// This is the counterpart of SubscribeAllToActionGroup. It also uses the current
        /// IntegrationId, so it only affects this integration's group of that name.
        /// </summary>
        public static bool UnsubscribeAllFromActionGroup(string groupId) =>
            ApiClient.UnsubscribeAllFromActionGroup(ApiClient.IntegrationId, groupId);

        /// <summary>
        /// Follows the same null, existence and exception rules as StopAction(Ped, ...). Any of
        /// those cases returns false instead of throwing.
        /// </summary>
        public static bool SubscribePedToActionGroup(Ped ped, string groupId)
        {
            if (ped == null)
            {
                return false;
            }

            try
            {
                if (!ped.Exists())
                {
                    return false;
                }

                return ApiClient.SubscribePedToActionGroup(
                    ped.Handle.ToString(),
                    ApiClient.IntegrationId,
                    groupId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The string form does no null or existence check here. An empty or stale id is passed
        /// through as is, and ApiClient decides the result.
        /// </summary>
        public static bool SubscribePedToActionGroup(string pedId, string groupId) =>
            ApiClient.SubscribePedToActionGroup(pedId, ApiClient.IntegrationId, groupId);

        /// <summary>
        /// Mirrors SubscribePedToActionGroup(Ped, ...). A null ped, a missing ped or an exception
        /// gives false.
        /// </summary>
        public static bool UnsubscribePedFromActionGroup(Ped ped, string groupId)
        {
            if (ped == null)
            {
                return false;
            }

            try
            {
                if (!ped.Exists())
                {
                    return false;
                }

                return ApiClient.UnsubscribePedFromActionGroup(
                    ped.Handle.ToString(),
                    ApiClient.IntegrationId,
                    groupId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Like the subscribe string form, this passes the id unchecked to ApiClient.
        /// </summary>
        public static bool UnsubscribePedFromActionGroup(string pedId, string groupId) =>
            ApiClient.UnsubscribePedFromActionGroup(pedId, ApiClient.IntegrationId, groupId);

        /// <summary>
        /// Pushes non-dialogue context for a ped.
        /// </summary>
        public static bool InjectContextUpdate(LsaContextUpdate update) =>
            ApiClient.InjectContextUpdate(update);

        /// <summary>Pushes non-dialogue context (convenience overload).</summary>
        public static bool InjectContextUpdate(Ped ped, string content) =>
            InjectContextUpdate(new LsaContextUpdate { Ped = ped, Content = content ?? "" });

        /// <summary>
        /// Sets a keyed prompt-only ped context section.
        /// </summary>
        public static bool SetPromptContext(LsaPromptContext context) =>
            ApiClient.SetPromptContext(context);

        /// <summary>Sets a keyed prompt-only ped context section (convenience overload).</summary>
        public static bool SetPromptContext(Ped ped, string key, string content, bool refreshSession = false) =>
            SetPromptContext(new LsaPromptContext
            {
                Ped = ped,
                Key = key ?? "",
                Content = content ?? "",
                RefreshSession = refreshSession
            });

        /// <summary>Clears one prompt-only context section owned by this consumer.</summary>
        public static bool ClearPromptContext(Ped ped, string key, bool refreshSession = false) =>
            ApiClient.ClearPromptContext(ApiClient.IntegrationId, ped, key, refreshSession);

        /// <summary>Clears all prompt-only context sections owned by this consumer for a ped.</summary>
        public static bool ClearPromptContexts(Ped ped, bool refreshSession = false) =>
            ApiClient.ClearPromptContexts(ApiClient.IntegrationId, ped, refreshSession);

        /// <summary>Requests a predefined or custom action (no completion callback).</summary>
        public static bool ExecuteAction(LsaActionRequest request) =>
            ApiClient.ExecuteAction(request, null);

        /// <summary>
        /// Requests an action and invokes <paramref name="onCompleted"/> on the API background fiber
        /// when the host reports success, failure, or request rejection.
        /// </summary>
        public static bool ExecuteAction(LsaActionRequest request, Action<LsaActionCompletion> onCompleted) =>
            ApiClient.ExecuteAction(request, onCompleted);

        /// <summary>Convenience overload for a single-ped action.</summary>
        public static bool ExecuteAction(Ped sourcePed, string action,
            Action<LsaActionCompletion> onCompleted) =>
            ExecuteAction(sourcePed, action, "", null, null, onCompleted);

        /// <summary>
        /// A literal null third argument is ambiguous between this overload and the Ped and Vehicle
        /// target overloads. Callers must cast null or pass "" for the parameter.
        /// </summary>
        public static bool ExecuteAction(Ped sourcePed, string action, string parameter,
            Action<LsaActionCompletion> onCompleted) =>
            ExecuteAction(sourcePed, action, parameter, null, null, onCompleted);

        /// <summary>
        /// The target types on this overload and the next differ only by Ped or Vehicle, so an
        /// uncast null target will not compile.
        /// </summary>
        public static bool ExecuteAction(Ped sourcePed, string action,
            Ped targetPed, Action<LsaActionCompletion> onCompleted) =>
            ExecuteAction(sourcePed, action, "", targetPed, null, onCompleted);

        public static bool ExecuteAction(Ped sourcePed, string action,
            Vehicle targetVehicle, Action<LsaActionCompletion> onCompleted) =>
            ExecuteAction(sourcePed, action, "", null, targetVehicle, onCompleted);

        /// <summary>
        /// Passing five arguments with a null vehicle selects the no-callback overload below,
        /// because the callback overload needs six.
        /// </summary>
        public static bool ExecuteAction(Ped sourcePed, string action,
            Ped targetPed) =>
            ExecuteAction(sourcePed, action, "", targetPed, null);

        public static bool ExecuteAction(Ped sourcePed, string action,
            Vehicle targetVehicle) =>
            ExecuteAction(sourcePed, action, "", null, targetVehicle);

        /// <summary>
        /// Null action or parameter text becomes "". Null targets stay null and mean no target.
        /// </summary>
        public static bool ExecuteAction(
            Ped sourcePed,
            string action,
            string parameter = "",
            Ped targetPed = null,
            Vehicle targetVehicle = null) =>
            ExecuteAction(new LsaActionRequest
            {
                SourcePed = sourcePed,
                Action = action ?? "",
                Parameter = parameter ?? "",
                TargetPed = targetPed,
                TargetVehicle = targetVehicle
            });

        /// <summary>
        /// This is the overload all callback-based single-ped forms end in. It uses the same
        /// null-to-empty rules as the no-callback form.
        /// </summary>
        public static bool ExecuteAction(
            Ped sourcePed,
            string action,
            string parameter,
            Ped targetPed,
            Vehicle targetVehicle,
            Action<LsaActionCompletion> onCompleted) =>
            ExecuteAction(
                new LsaActionRequest
                {
                    SourcePed = sourcePed,
                    Action = action ?? "",
                    Parameter = parameter ?? "",
                    TargetPed = targetPed,
                    TargetVehicle = targetVehicle
                },
                onCompleted);

        /// <summary>
        /// Task-based action completion. Safe to call from a <see cref="GameFiber"/> body or
        /// via <see cref="RunAsync"/>; do not block the game thread with
        /// <c>.Result</c> or <c>.Wait()</c>.
        /// </summary>
        public static Task<LsaActionCompletion> ExecuteActionAsync(LsaActionRequest request)
        {
            // A plain TaskCompletionSource may run awaiting continuations inline on whichever
            // thread calls TrySetResult. Code after an await can therefore resume on the API
            // background fiber rather than the caller's fiber.
            var tcs = new TaskCompletionSource<LsaActionCompletion>();
            // A null completion from the client is replaced with a failure marked
            // "null_completion", so awaiting code never gets null.
            var queued = ApiClient.ExecuteActionAwaitable(
                request,
                completion => tcs.TrySetResult(completion ?? new LsaActionCompletion
                {
                    Success = false,
                    Reason = "null_completion"
                }));

            // TrySetResult is used rather than SetResult because the callback may already have set
            // a result before this flag is checked. The first result wins and the second attempt
            // is ignored without throwing.
            if (!queued)
            {
                // Unlike the "null_completion" fallback, a rejection copies Action and SourcePed
                // from the request. A null request gives "" and null.
                tcs.TrySetResult(new LsaActionCompletion
                {
                    Action = request?.Action ?? "",
                    SourcePed = request?.SourcePed,
                    Success = false,
                    Reason = "request_rejected"
                });
            }

            // The task is only ever completed with a result, never faulted or cancelled here. It
            // stays pending until the callback runs or the request is rejected.
            return tcs.Task;
        }

        /// <inheritdoc cref="ExecuteActionAsync(LsaActionRequest)"/>
        public static Task<LsaActionCompletion> ExecuteActionAsync(Ped sourcePed, string action) =>
            ExecuteActionAsync(sourcePed, action, "", null, null);

        /// <inheritdoc cref="ExecuteActionAsync(LsaActionRequest)"/>
        public static Task<LsaActionCompletion> ExecuteActionAsync(Ped sourcePed, string action,
            string parameter) =>
            ExecuteActionAsync(sourcePed, action, parameter, null, null);

        /// <inheritdoc cref="ExecuteActionAsync(LsaActionRequest)"/>
        public static Task<LsaActionCompletion> ExecuteActionAsync(Ped sourcePed, string action,
            Ped targetPed) =>
            ExecuteActionAsync(sourcePed, action, "", targetPed, null);

        /// <inheritdoc cref="ExecuteActionAsync(LsaActionRequest)"/>
        public static Task<LsaActionCompletion> ExecuteActionAsync(Ped sourcePed, string action,
            Vehicle targetVehicle) =>
            ExecuteActionAsync(sourcePed, action, "", null, targetVehicle);

        /// <inheritdoc cref="ExecuteActionAsync(LsaActionRequest)"/>
        public static Task<LsaActionCompletion> ExecuteActionAsync(Ped sourcePed, string action,
            string parameter, Ped targetPed, Vehicle targetVehicle) =>
            ExecuteActionAsync(new LsaActionRequest
            {
                SourcePed = sourcePed,
                Action = action ?? "",
                Parameter = parameter ?? "",
                TargetPed = targetPed,
                TargetVehicle = targetVehicle
            });

        /// <summary>
        /// Requests an agent-owned reciprocal conversation turn between two NPCs.
        /// </summary>
        public static bool RequestSpecialTurn(LsaSpecialTurnRequest request) =>
            ApiClient.RequestSpecialTurn(request, false, null);

        /// <summary>Callback when this API turn ends (interrupted or finished).</summary>
        public static bool RequestSpecialTurn(LsaSpecialTurnRequest request, Action onCompleted) =>
            ApiClient.RequestSpecialTurn(request, false, onCompleted);

        /// <summary>Convenience overload: full say-then-reply NPC exchange.</summary>
        public static bool RequestSpecialTurn(Ped speakerPed, Ped listenerPed, string content,
            int maxNpcConversationTurns = 0) =>
            RequestSpecialTurn(new LsaSpecialTurnRequest
            {
                SpeakerPed = speakerPed,
                ListenerPed = listenerPed,
                Content = content ?? "",
                FaceListener = listenerPed != null,
                MaxNpcConversationTurns = maxNpcConversationTurns
            });

        /// <summary>Say-then-reply overload with a completion callback.</summary>
        public static bool RequestSpecialTurn(Ped speakerPed, Ped listenerPed, string content,
            Action onCompleted) =>
            RequestSpecialTurn(speakerPed, listenerPed, content, 0, onCompleted);

        /// <summary>Say-then-reply overload with a turn limit and a completion callback.</summary>
        public static bool RequestSpecialTurn(Ped speakerPed, Ped listenerPed, string content,
            int maxNpcConversationTurns, Action onCompleted) =>
            ApiClient.RequestSpecialTurn(
                new LsaSpecialTurnRequest
                {
                    SpeakerPed = speakerPed,
                    ListenerPed = listenerPed,
                    Content = content ?? "",
                    FaceListener = listenerPed != null,
                    MaxNpcConversationTurns = maxNpcConversationTurns
                },
                false,
                onCompleted);

        /// <summary>Queues a turn after the current cinematic turn finishes.</summary>
        public static bool RequestSpecialTurnAfterCurrentTurn(LsaSpecialTurnRequest request) =>
            ApiClient.RequestSpecialTurn(request, true, null);

        /// <summary>Queues a turn after the current cinematic turn finishes, with a completion callback.</summary>
        public static bool RequestSpecialTurnAfterCurrentTurn(LsaSpecialTurnRequest request,
            Action onCompleted) =>
            ApiClient.RequestSpecialTurn(request, true, onCompleted);

        /// <summary>Queue convenience overload: full say-then-reply NPC exchange.</summary>
        public static bool RequestSpecialTurnAfterCurrentTurn(Ped speakerPed, Ped listenerPed,
            string content, int maxNpcConversationTurns = 0) =>
            RequestSpecialTurnAfterCurrentTurn(new LsaSpecialTurnRequest
            {
                SpeakerPed = speakerPed,
                ListenerPed = listenerPed,
                Content = content ?? "",
                FaceListener = listenerPed != null,
                MaxNpcConversationTurns = maxNpcConversationTurns
            });

        /// <summary>Queue convenience overload with a completion callback.</summary>
        public static bool RequestSpecialTurnAfterCurrentTurn(Ped speakerPed, Ped listenerPed,
            string content, Action onCompleted) =>
            RequestSpecialTurnAfterCurrentTurn(speakerPed, listenerPed, content, 0, onCompleted);

        /// <summary>Queue convenience overload with a turn limit and a completion callback.</summary>
        public static bool RequestSpecialTurnAfterCurrentTurn(Ped speakerPed, Ped listenerPed,
            string content, int maxNpcConversationTurns, Action onCompleted) =>
            ApiClient.RequestSpecialTurn(
                new LsaSpecialTurnRequest
                {
                    SpeakerPed = speakerPed,
                    ListenerPed = listenerPed,
                    Content = content ?? "",
                    FaceListener = listenerPed != null,
                    MaxNpcConversationTurns = maxNpcConversationTurns
                },
                true,
                onCompleted);

        /// <summary>
        /// Task-based turn completion. Safe to await from a game
        /// fiber body or via <see cref="RunAsync"/>.
        /// </summary>
        public static Task<LsaSpecialTurnCompletion> RequestSpecialTurnAsync(LsaSpecialTurnRequest request) =>
            RequestSpecialTurnAsyncCore(request, false);

        /// <inheritdoc cref="RequestSpecialTurnAsync(LsaSpecialTurnRequest)"/>
        public static Task<LsaSpecialTurnCompletion> RequestSpecialTurnAsync(
            Ped speakerPed, Ped listenerPed, string content, int maxNpcConversationTurns = 0) =>
            RequestSpecialTurnAsync(new LsaSpecialTurnRequest
            {
                SpeakerPed = speakerPed,
                ListenerPed = listenerPed,
                Content = content ?? "",
                FaceListener = listenerPed != null,
                MaxNpcConversationTurns = maxNpcConversationTurns
            });

        /// <inheritdoc cref="RequestSpecialTurnAsync(LsaSpecialTurnRequest)"/>
        public static Task<LsaSpecialTurnCompletion> RequestSpecialTurnAfterCurrentTurnAsync(
            LsaSpecialTurnRequest request) =>
            RequestSpecialTurnAsyncCore(request, true);

        /// <inheritdoc cref="RequestSpecialTurnAsync(LsaSpecialTurnRequest)"/>
        public static Task<LsaSpecialTurnCompletion> RequestSpecialTurnAfterCurrentTurnAsync(
            Ped speakerPed, Ped listenerPed, string content, int maxNpcConversationTurns = 0) =>
            RequestSpecialTurnAfterCurrentTurnAsync(new LsaSpecialTurnRequest
            {
                SpeakerPed = speakerPed,
                ListenerPed = listenerPed,
                Content = content ?? "",
                FaceListener = listenerPed != null,
                MaxNpcConversationTurns = maxNpcConversationTurns
            });

        /// <summary>
        /// Shared by the immediate and queued turn helpers. afterCurrentTurn is true only for the
        /// AfterCurrentTurn variants.
        /// </summary>
        private static Task<LsaSpecialTurnCompletion> RequestSpecialTurnAsyncCore(
            LsaSpecialTurnRequest request, bool afterCurrentTurn)
        {
            // Continuations may run inline on the thread that sets the result, as in
            // ExecuteActionAsync.
            var tcs = new TaskCompletionSource<LsaSpecialTurnCompletion>();
            var queued = ApiClient.RequestSpecialTurnWithResult(
                request,
                afterCurrentTurn,
                completion => tcs.TrySetResult(completion ?? new LsaSpecialTurnCompletion
                {
                    Success = false,
                    Reason = "null_completion"
                }));

            // TrySetResult again tolerates a callback that has already completed the task. The
            // rejection result carries no request details, because the turn completion has no
            // fields copied from the request.
            if (!queued)
            {
                tcs.TrySetResult(new LsaSpecialTurnCompletion
                {
                    Success = false,
                    Reason = "request_rejected"
                });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Starts a named fiber that runs <paramref name="work"/> and completes when the task finishes.
        /// Prefer this for multi-step task workflows instead of synchronous busy-wait loops.
        /// </summary>
        /// <param name="work">Async body; use <see cref="ExecuteActionAsync(LsaActionRequest)"/> etc. inside.</param>
        /// <param name="fiberName">Debug name shown in fiber listings.</param>
        public static GameFiber RunAsync(Func<Task> work, string fiberName = "LSA API Async")
        {
            // Fails on the caller's fiber, before any fiber is started, so a null body is reported
            // immediately.
            if (work == null)
            {
                throw new ArgumentNullException(nameof(work));
            }

            // A null or blank name falls back to the default, so the fiber always gets a readable
            // name.
            var name = string.IsNullOrWhiteSpace(fiberName) ? "LSA API Async" : fiberName;
            return GameFiber.StartNew(
                () =>
                {
                    try
                    {
                        // work() runs on the new fiber. Its synchronous part and any exception it
                        // throws before returning a task are handled there too.
                        var task = work();
                        // A null task is treated as nothing to wait for, and the fiber simply
                        // ends.
                        if (task == null)
                        {
                            return;
                        }

                        // The loop polls once per tick with Yield instead of blocking, so other
                        // fibers and the game keep running while the task is pending.
                        while (!task.IsCompleted)
                        {
                            GameFiber.Yield();
                        }

                        // GetResult rethrows the task's own exception rather than an
                        // AggregateException. A cancelled task throws TaskCanceledException, so
                        // the log shows the real failure.
                        task.GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged, not rethrown, so a failed workflow ends its fiber
                        // quietly. The returned GameFiber gives no sign of the failure.
                        Game.LogTrivial("[LosSantosAlive.API] Async workflow failed: " + ex);
                    }
                },
                name);
        }

        /// <summary>
        /// Stops the API client.
        /// </summary>
        public static void Shutdown()
        {
            ApiClient.Shutdown();
        }
    }
}
