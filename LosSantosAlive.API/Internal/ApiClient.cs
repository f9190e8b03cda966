/*
 * Connects this plugin to a host process over a local named pipe and keeps a local copy of what it
 * has told that host. Public calls check their input, record state under Sync, and queue wire
 * messages through Send. A writer thread drains that queue. A connector thread reconnects, sends
 * hello and replays groups and definitions. A reader thread for each connection queues incoming
 * lines. A game fiber drains the inbound queue, runs action, lifecycle and completion callbacks,
 * raises the speech events and then ticks running lifecycles; every loop exits once generation
 * moves past the start it captured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using LosSantosAlive.API.Models;
using Rage;

namespace LosSantosAlive.API.Internal
{
    /// <summary>
    /// Everything is static, so there is one connection and one set of registrations for each
    /// loaded copy of this class. All shared state except the outbound queue is guarded by Sync.
    /// </summary>
    internal static class ApiClient
    {
        /// <summary>
        /// Guards the registration, group, lifecycle, inbound and callback tables, the pipe, reader
        /// and writer fields, and the integration id. User callbacks are invoked after this lock is
        /// released.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Separate lock for the outbound queue only, so Send never waits on Sync.
        /// </summary>
        private static readonly object OutboundSync = new object();
        /// <summary>
        /// Messages waiting for the writer thread, in FIFO order. ClosePipe and Shutdown empty it,
        /// so nothing queued for one connection is written to the next.
        /// </summary>
        private static readonly Queue<ApiWireMessage> PendingOutbound = new Queue<ApiWireMessage>();
        /// <summary>
        /// Auto-reset, so one Set releases the writer once. The writer also wakes every 250 ms
        /// without it.
        /// </summary>
        private static readonly AutoResetEvent OutboundSignal = new AutoResetEvent(false);
        /// <summary>
        /// Action definitions keyed by MakeActionKey. They are kept while disconnected and replayed
        /// on each connect.
        /// </summary>
        private static readonly Dictionary<string, Registration> Registrations = new Dictionary<string, Registration>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Custom groups and their subscriptions, keyed by MakeGroupKey, replayed on each connect.
        /// </summary>
        private static readonly Dictionary<string, LocalActionGroup> ActionGroups = new Dictionary<string, LocalActionGroup>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Running lifecycle actions keyed by MakeLifecycleKey, so one ped holds at most one
        /// instance of a given action.
        /// </summary>
        private static readonly Dictionary<string, ActiveLifecycle> ActiveLifecycles = new Dictionary<string, ActiveLifecycle>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed messages from the reader thread, waiting for the dispatch fiber.
        /// </summary>
        private static readonly Queue<ApiWireMessage> PendingInbound = new Queue<ApiWireMessage>();
        /// <summary>
        /// Callbacks waiting for a specialTurnCompleted reply, keyed by the completion id sent with
        /// the request.
        /// </summary>
        private static readonly Dictionary<string, PendingSpecialTurnCallback> PendingSpecialTurnCallbacks = new Dictionary<string, PendingSpecialTurnCallback>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Callbacks waiting for an actionCompleted reply, keyed by the invocation id sent with the
        /// request.
        /// </summary>
        private static readonly Dictionary<string, PendingActionCallback> PendingActionCallbacks = new Dictionary<string, PendingActionCallback>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A random 32-hex-digit id made once when this class is first used and sent with every
        /// message it builds.
        /// </summary>
        private static readonly string ClientId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The current connection. ConnectionLoop publishes these three together and ClosePipe
        /// swaps them to null together, both under Sync.
        /// </summary>
        private static NamedPipeClientStream pipe;
        private static StreamReader reader;
        private static StreamWriter writer;
        /// <summary>
        /// Threads and fiber of the current start. Ones from an earlier start leave by themselves
        /// through the generation check.
        /// </summary>
        private static Thread connectionThread;
        private static Thread readerThread;
        private static Thread writerThread;
        /// <summary>
        /// Read without the lock as a fast path in Initialize, then checked again inside Sync.
        /// </summary>
        private static volatile bool initialized;
        /// <summary>
        /// Set first by Shutdown. Send and every loop check it.
        /// </summary>
        private static volatile bool shuttingDown;
        /// <summary>
        /// True only while a published pipe is in place. ClearPipe-style resets via ClosePipe clear
        /// it, which makes the connector retry and Send refuse messages.
        /// </summary>
        private static volatile bool connected;
        /// <summary>
        /// Counts the starts. Each loop keeps the start it belongs to and leaves once a later one
        /// has begun, so a Shutdown followed at once by Initialize never runs two sets side by side.
        /// </summary>
        private static volatile int generation;
        /// <summary>
        /// Empty until Initialize(name) sets it. Definitions and requests take their integration id
        /// from here, so while it is empty they are rejected.
        /// </summary>
        private static string configuredIntegrationId = "";
        private static GameFiber dispatchFiber;

        /// <summary>
        /// Reads the volatile flag without locking, so the value can change right after it is read.
        /// </summary>
        internal static bool IsConnected { get { return connected; } }

        /// <summary>
        /// Raised from the dispatch fiber when the host reports that speech has started or ended.
        /// </summary>
        internal static event Action<LsaSpeechStartedEvent> SpeechStarted;
        internal static event Action<LsaSpeechEndedEvent> SpeechEnded;

        /// <summary>
        /// Read under Sync because Initialize and Shutdown change the value from other threads.
        /// </summary>
        internal static string IntegrationId
        {
            get
            {
                lock (Sync)
                {
                    return configuredIntegrationId;
                }
            }
        }

        /// <summary>
        /// Fixes the integration name for this start. The same name again, in any case, is accepted
        /// and keeps the running transport. A different name throws until Shutdown clears the
        /// stored one. Example: Initialize(" MyMod ") stores "MyMod", a later Initialize("mymod")
        /// passes, and Initialize("Other") throws.
        /// </summary>
        internal static void Initialize(string integrationName)
        {
            string normalizedIntegrationId = NormalizeIdentity(integrationName);
            if (string.IsNullOrWhiteSpace(normalizedIntegrationId))
            {
                throw new ArgumentException("LSA integration name cannot be empty.", "integrationName");
            }

            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(configuredIntegrationId) &&
                    !string.Equals(configuredIntegrationId, normalizedIntegrationId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException("LsaApi has already been initialized as '" + configuredIntegrationId + "'. Shutdown before initializing with a different name.");
                }

                configuredIntegrationId = normalizedIntegrationId;
            }

            Initialize();
        }

        /// <summary>
        /// Locked read used by the calls that stamp the configured id on their definitions and
        /// messages.
        /// </summary>
        private static string GetConfiguredIntegrationId()
        {
            lock (Sync)
            {
                return configuredIntegrationId;
            }
        }

        /// <summary>
        /// Starts the dispatch fiber, the writer thread and the connector thread once per start.
        /// Most entry points call it, so using the API before Initialize(name) still starts the
        /// transport, but with an empty integration id.
        /// </summary>
        internal static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            lock (Sync)
            {
                if (initialized)
                {
                    return;
                }

                initialized = true;
                shuttingDown = false;
                // Each loop captures this run number. Incrementing it makes loops from an earlier
                // start leave on their next check. Example: after Shutdown and a new Initialize,
                // generation goes from 1 to 2 and every loop holding run 1 stops.
                int run = ++generation;
                // Dispatch runs on a game fiber rather than a pipe thread, so action callbacks,
                // lifecycle ticks and speech events are called from there.
                dispatchFiber = GameFiber.StartNew(() => DispatchLoop(run), "LosSantosAlive.API Dispatch");
                // Background threads, so they do not keep the process alive on exit.
                writerThread = new Thread(() => WriterLoop(run));
                writerThread.IsBackground = true;
                writerThread.Name = "LosSantosAlive.API Pipe Writer";
                writerThread.Start();
                connectionThread = new Thread(() => ConnectionLoop(run));
                connectionThread.IsBackground = true;
                connectionThread.Name = "LosSantosAlive.API Pipe Connector";
                connectionThread.Start();
            }
        }

        /// <summary>
        /// Registers or replaces an action under the configured integration id and overwrites any
        /// IntegrationId the caller set. The definition is stored even while disconnected, because
        /// ResendAllDefinitions replays it on connect. The return value reflects validation only,
        /// not delivery.
        /// </summary>
        internal static bool DefineAction(LsaActionDefinition definition)
        {
            Initialize();
            if (definition == null) return false;
            definition.IntegrationId = GetConfiguredIntegrationId();
            string error;
            if (!ValidateDefinition(definition, out error))
            {
                Game.LogTrivial("[LosSantosAlive.API] DefineAction rejected: " + error);
                return false;
            }

            string key = MakeActionKey(definition.IntegrationId, definition.ActionName);
            LsaActionDefinition oldDefinition = null;
            lock (Sync)
            {
                Registration old;
                if (Registrations.TryGetValue(key, out old))
                {
                    oldDefinition = old == null ? null : old.Definition;
                }
                // A fresh Registration always replaces the old one, so HasAction and
                // FindDefinition see the new definition at once.
                Registrations[key] = new Registration { Definition = definition };
            }

            // Lifecycles still running under the old definition are stopped with reason
            // "redefined". This runs the Stop callbacks held by the old definition.
            if (oldDefinition != null)
            {
                StopMatchingLocalLifecycles(definition.IntegrationId, definition.ActionName, "redefined");
            }
            SendDefinition(definition);
            return true;
        }

        /// <summary>
        /// Returns false without messaging the host when the action is not registered locally. The
        /// key is trimmed and lower-cased, so spacing and case in the arguments do not matter for
        /// the lookup.
        /// </summary>
        internal static bool ClearAction(string integrationId, string actionName)
        {
            Initialize();
            string key = MakeActionKey(integrationId, actionName);
            bool removed;
            lock (Sync)
            {
                removed = Registrations.Remove(key);
            }
            if (!removed) return false;
            StopMatchingLocalLifecycles(integrationId, actionName, "cleared");
            // The host receives the arguments as given, untrimmed, with null turned into an empty
            // string.
            Send(new ApiWireMessage
            {
                Type = "clearAction",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId ?? "",
                ActionName = actionName ?? ""
            });
            return true;
        }

        /// <summary>
        /// Removes every local definition whose IntegrationId matches, ignoring case, and stops
        /// their lifecycles. The clearActions message goes out even when nothing was removed. The
        /// return value counts only local removals.
        /// </summary>
        internal static int ClearActions(string integrationId)
        {
            Initialize();
            if (string.IsNullOrWhiteSpace(integrationId)) return 0;
            List<string> keys = new List<string>();
            lock (Sync)
            {
                foreach (KeyValuePair<string, Registration> kvp in Registrations)
                {
                    LsaActionDefinition definition = kvp.Value == null ? null : kvp.Value.Definition;
                    if (definition != null && string.Equals(definition.IntegrationId, integrationId, StringComparison.OrdinalIgnoreCase)) keys.Add(kvp.Key);
                }
                // Keys are collected first because a Dictionary cannot be changed while it is
                // being enumerated.
                foreach (string key in keys) Registrations.Remove(key);
            }

            StopIntegrationLocalLifecycles(integrationId, "integration_cleared");
            Send(new ApiWireMessage { Type = "clearActions", ApiVersion = LsaApi.ApiVersion, ClientId = ClientId, IntegrationId = integrationId });
            return keys.Count;
        }

        /// <summary>
        /// Records a custom group locally, then tells the host. Blank ids and built-in group names
        /// are refused. Defining a group that already exists keeps its stored subscriptions.
        /// </summary>
        internal static bool DefineActionGroup(string integrationId, string groupId)
        {
            Initialize();
            string normalizedIntegrationId = NormalizeIdentity(integrationId);
            string normalizedGroupId = NormalizeGroupId(groupId);
            if (!normalizedIntegrationId.Equals(integrationId == null ? "" : integrationId.Trim(), StringComparison.Ordinal) &&
                string.IsNullOrWhiteSpace(normalizedIntegrationId))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(normalizedIntegrationId) ||
                string.IsNullOrWhiteSpace(normalizedGroupId) ||
                IsBuiltInGroup(normalizedGroupId))
            {
                return false;
            }

            string key = MakeGroupKey(normalizedIntegrationId, normalizedGroupId);
            lock (Sync)
            {
                LocalActionGroup group;
                if (!ActionGroups.TryGetValue(key, out group))
                {
                    ActionGroups[key] = new LocalActionGroup { IntegrationId = normalizedIntegrationId, GroupId = normalizedGroupId };
                }
            }

            if (!Send(new ApiWireMessage
            {
                Type = "defineActionGroup",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = normalizedIntegrationId,
                GroupId = normalizedGroupId
            }))
            {
                // Disconnected processes replay local custom-group state on
                // hello. Loaded but unconnected processes keep the local shadow.
                return !IsConnected;
            }
            return true;
        }

        /// <summary>
        /// Only groups known locally can be cleared; unknown ones return false without a message.
        /// The group's stored subscriptions are removed with it.
        /// </summary>
        internal static bool ClearActionGroup(string integrationId, string groupId)
        {
            Initialize();
            string normalizedIntegrationId = NormalizeIdentity(integrationId);
            string normalizedGroupId = NormalizeGroupId(groupId);
            if (string.IsNullOrWhiteSpace(normalizedIntegrationId) ||
                string.IsNullOrWhiteSpace(normalizedGroupId) ||
                IsBuiltInGroup(normalizedGroupId))
            {
                return false;
            }

            string key = MakeGroupKey(normalizedIntegrationId, normalizedGroupId);
            bool removed;
            lock (Sync)
            {
                removed = ActionGroups.Remove(key);
            }
            if (!removed) return false;
            // The Send result is ignored because the local removal has already happened.
            Send(new ApiWireMessage
            {
                Type = "clearActionGroup",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = normalizedIntegrationId,
                GroupId = normalizedGroupId
            });
            return true;
        }

        internal static bool SubscribeAllToActionGroup(string integrationId, string groupId)
        {
            return SetAllGroupSubscription(integrationId, groupId, true);
        }

        internal static bool UnsubscribeAllFromActionGroup(string integrationId, string groupId)
        {
            return SetAllGroupSubscription(integrationId, groupId, false);
        }

        /// <summary>
        /// Creates the group locally if it does not exist yet, so subscribing defines it
        /// implicitly. The flag is stored under Sync and the Send result is ignored, since the flag
        /// is replayed on every connect.
        /// </summary>
        private static bool SetAllGroupSubscription(string integrationId, string groupId, bool subscribe)
        {
            Initialize();
            LocalActionGroup group = GetOrCreateLocalCustomGroup(integrationId, groupId);
            if (group == null) return false;
            lock (Sync)
            {
                group.SubscribeAll = subscribe;
            }

            Send(new ApiWireMessage
            {
                Type = subscribe ? "subscribeActionGroupAll" : "unsubscribeActionGroupAll",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = group.IntegrationId,
                GroupId = group.GroupId
            });
            return true;
        }

        internal static bool SubscribePedToActionGroup(string pedId, string integrationId, string groupId)
        {
            return SetPedGroupSubscription(pedId, integrationId, groupId, true);
        }

        internal static bool UnsubscribePedFromActionGroup(string pedId, string integrationId, string groupId)
        {
            return SetPedGroupSubscription(pedId, integrationId, groupId, false);
        }

        /// <summary>
        /// Ped ids are stored trimmed in a case-insensitive set. Subscribing twice keeps one entry,
        /// and unsubscribing a ped that is not present changes nothing. The group is created even
        /// on an unsubscribe.
        /// </summary>
        private static bool SetPedGroupSubscription(string pedId, string integrationId, string groupId, bool subscribe)
        {
            Initialize();
            string normalizedPedId = NormalizeIdentity(pedId);
            if (string.IsNullOrWhiteSpace(normalizedPedId)) return false;
            LocalActionGroup group = GetOrCreateLocalCustomGroup(integrationId, groupId);
            if (group == null) return false;

            lock (Sync)
            {
                if (subscribe) group.PedIds.Add(normalizedPedId);
                else group.PedIds.Remove(normalizedPedId);
            }

            Send(new ApiWireMessage
            {
                Type = subscribe ? "subscribePedActionGroup" : "unsubscribePedActionGroup",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = group.IntegrationId,
                GroupId = group.GroupId,
                SourcePedId = normalizedPedId
            });
            return true;
        }

        /// <summary>
        /// Stops a matching local lifecycle first, which runs its Stop callback, then asks the host
        /// to stop it as well. Returns the Send result, so while disconnected it returns false even
        /// though the local stop has already happened. A blank reason becomes "stopped" both
        /// locally and on the wire.
        /// </summary>
        internal static bool StopAction(string pedId, string integrationId, string actionName, string reason)
        {
            Initialize();
            if (string.IsNullOrWhiteSpace(pedId) || string.IsNullOrWhiteSpace(integrationId) || string.IsNullOrWhiteSpace(actionName)) return false;
            StopOneLocalLifecycle(pedId, integrationId, actionName, reason);
            return Send(new ApiWireMessage
            {
                Type = "stopAction",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                SourcePedId = pedId,
                IntegrationId = integrationId,
                ActionName = actionName,
                Reason = string.IsNullOrWhiteSpace(reason) ? "stopped" : reason
            });
        }

        /// <summary>
        /// Sends free text about a living ped under the configured integration id. Nothing is kept
        /// while disconnected, so false means the update was not queued.
        /// </summary>
        internal static bool InjectContextUpdate(LsaContextUpdate update)
        {
            Initialize();
            if (update == null) return false;

            string integrationId = GetConfiguredIntegrationId();
            // Content is trimmed. Blank content is refused before the ped is checked.
            string content = string.IsNullOrWhiteSpace(update.Content) ? "" : update.Content.Trim();
            if (string.IsNullOrWhiteSpace(integrationId) || string.IsNullOrWhiteSpace(content)) return false;
            string pedId;
            if (!TryGetRequiredLivingPedId(update.Ped, out pedId)) return false;

            return Send(new ApiWireMessage
            {
                Type = "injectContextUpdate",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId,
                SourcePedId = pedId,
                Content = content
            });
        }

        /// <summary>
        /// Sets keyed prompt context for a living ped. Key and content are trimmed and must both be
        /// non-blank. RefreshSession is passed through unchanged.
        /// </summary>
        internal static bool SetPromptContext(LsaPromptContext context)
        {
            Initialize();
            if (context == null) return false;

            string integrationId = GetConfiguredIntegrationId();
            string key = string.IsNullOrWhiteSpace(context.Key) ? "" : context.Key.Trim();
            string content = string.IsNullOrWhiteSpace(context.Content) ? "" : context.Content.Trim();
            if (string.IsNullOrWhiteSpace(integrationId) || string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(content)) return false;
            string pedId;
            if (!TryGetRequiredLivingPedId(context.Ped, out pedId)) return false;

            return Send(new ApiWireMessage
            {
                Type = "setPromptContext",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId,
                SourcePedId = pedId,
                Key = key,
                Content = content,
                RefreshSession = context.RefreshSession
            });
        }


        /// <summary>
        /// Unlike SetPromptContext, takes the integration id from the caller rather than the
        /// configured one, trimmed.
        /// </summary>
        internal static bool ClearPromptContext(string integrationId, Ped ped, string key, bool refreshSession)
        {
            Initialize();
            integrationId = NormalizeIdentity(integrationId);
            key = string.IsNullOrWhiteSpace(key) ? "" : key.Trim();
            if (string.IsNullOrWhiteSpace(integrationId) || string.IsNullOrWhiteSpace(key)) return false;
            string pedId;
            if (!TryGetRequiredLivingPedId(ped, out pedId)) return false;
            return Send(new ApiWireMessage
            {
                Type = "clearPromptContext",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId,
                SourcePedId = pedId,
                Key = key,
                RefreshSession = refreshSession
            });
        }

        /// <summary>
        /// Same checks as ClearPromptContext, but without a key.
        /// </summary>
        internal static bool ClearPromptContexts(string integrationId, Ped ped, bool refreshSession)
        {
            Initialize();
            integrationId = NormalizeIdentity(integrationId);
            if (string.IsNullOrWhiteSpace(integrationId)) return false;
            string pedId;
            if (!TryGetRequiredLivingPedId(ped, out pedId)) return false;
            return Send(new ApiWireMessage
            {
                Type = "clearPromptContexts",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId,
                SourcePedId = pedId,
                RefreshSession = refreshSession
            });
        }


        /// <summary>
        /// The plain form keeps its callback pending across a disconnect. It is called only if the
        /// host answers, and Shutdown drops it unanswered.
        /// </summary>
        internal static bool ExecuteAction(LsaActionRequest request, Action<LsaActionCompletion> onCompleted)
        {
            return ExecuteActionCore(request, onCompleted, false);
        }

        /// <summary>
        /// The awaitable form is also completed with Success false when the pipe closes or the API
        /// shuts down.
        /// </summary>
        internal static bool ExecuteActionAwaitable(LsaActionRequest request, Action<LsaActionCompletion> onCompleted)
        {
            return ExecuteActionCore(request, onCompleted, true);
        }

        /// <summary>
        /// The source ped must exist and be alive. The target ped and the target vehicle are
        /// optional but must still exist when given. Any failed check returns false before anything
        /// is registered.
        /// </summary>
        private static bool ExecuteActionCore(LsaActionRequest request, Action<LsaActionCompletion> onCompleted, bool completeOnTransportFailure)
        {
            Initialize();
            if (request == null) return false;
            string integrationId = GetConfiguredIntegrationId();
            // The action name is trimmed, and that trimmed form is both sent and stored for the
            // callback.
            string action = string.IsNullOrWhiteSpace(request.Action) ? "" : request.Action.Trim();
            if (string.IsNullOrWhiteSpace(integrationId) || string.IsNullOrWhiteSpace(action)) return false;
            string sourcePedId;
            if (!TryGetRequiredLivingPedId(request.SourcePed, out sourcePedId)) return false;
            string targetPedId;
            if (!TryGetOptionalPedId(request.TargetPed, out targetPedId)) return false;
            string targetVehicleId;
            if (!TryGetOptionalVehicleId(request.TargetVehicle, out targetVehicleId)) return false;

            // Without a callback, the invocation id stays empty and nothing is registered.
            string invocationId = "";
            if (onCompleted != null)
            {
                invocationId = Guid.NewGuid().ToString("N");
                // The callback is registered before Send, so it is already in the table when the
                // dispatch fiber handles the reply.
                lock (Sync)
                {
                    PendingActionCallbacks[invocationId] = new PendingActionCallback
                    {
                        InvocationId = invocationId,
                        ActionName = action,
                        SourcePed = request.SourcePed,
                        OnCompleted = onCompleted,
                        CompleteOnTransportFailure = completeOnTransportFailure
                    };
                }
            }

            bool sent = Send(new ApiWireMessage
            {
                Type = "executeAction",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId,
                InvocationId = invocationId,
                ActionName = action,
                SourcePedId = sourcePedId,
                TargetPedId = targetPedId,
                TargetVehicleId = targetVehicleId,
                Parameter = request.Parameter ?? ""
            });
            // A refused send means no reply will come. The entry is removed, the callback is never
            // called, and the caller sees false.
            if (!sent && invocationId.Length > 0)
            {
                lock (Sync)
                {
                    PendingActionCallbacks.Remove(invocationId);
                }
            }
            return sent;
        }
        /// <summary>
        /// Success-only form. onCompleted runs only when the host reports success. A failure is
        /// only logged, and a disconnect leaves the callback pending.
        /// </summary>
        internal static bool RequestSpecialTurn(LsaSpecialTurnRequest request, bool afterCurrentTurn, Action onCompleted)
        {
            return RequestSpecialTurnCore(request, afterCurrentTurn, onCompleted, null, false);
        }

        /// <summary>
        /// Result form. onFinished receives every outcome, including a failure made up locally on
        /// disconnect or shutdown.
        /// </summary>
        internal static bool RequestSpecialTurnWithResult(LsaSpecialTurnRequest request, bool afterCurrentTurn, Action<LsaSpecialTurnCompletion> onFinished)
        {
            return RequestSpecialTurnCore(request, afterCurrentTurn, null, onFinished, true);
        }

        /// <summary>
        /// The speaker must be alive. Listener and speech target are optional but must exist when
        /// given. Registration before Send and removal on a refused send follow the same pattern as
        /// ExecuteActionCore.
        /// </summary>
        private static bool RequestSpecialTurnCore(LsaSpecialTurnRequest request, bool afterCurrentTurn, Action onCompleted, Action<LsaSpecialTurnCompletion> onFinished, bool completeOnTransportFailure)
        {
            Initialize();
            if (request == null) return false;

            string integrationId = GetConfiguredIntegrationId();
            string content = string.IsNullOrWhiteSpace(request.Content) ? "" : request.Content.Trim();
            if (string.IsNullOrWhiteSpace(integrationId) || string.IsNullOrWhiteSpace(content)) return false;
            string sourcePedId;
            if (!TryGetRequiredLivingPedId(request.SpeakerPed, out sourcePedId)) return false;
            string targetPedId;
            if (!TryGetOptionalPedId(request.ListenerPed, out targetPedId)) return false;
            // The speech target falls back to the listener when it is not set.
            Ped speechTargetPed = request.SpeechTargetPed ?? request.ListenerPed;
            string speechTargetPedId;
            if (!TryGetOptionalPedId(speechTargetPed, out speechTargetPedId)) return false;

            string completionId = "";
            if (onCompleted != null || onFinished != null)
            {
                completionId = Guid.NewGuid().ToString("N");
                lock (Sync)
                {
                    PendingSpecialTurnCallbacks[completionId] = new PendingSpecialTurnCallback
                    {
                        CompletionId = completionId,
                        OnCompleted = onCompleted,
                        OnFinished = onFinished,
                        CompleteOnTransportFailure = completeOnTransportFailure
                    };
                }
            }

            // Negative delays and turn limits are clamped to 0; for example, a DelayMilliseconds
            // of -200 is sent as 0. SkipIfSpeakerBusy is forced off whenever the turn is queued
            // after the current one.
            bool sent = Send(new ApiWireMessage
            {
                Type = "requestSpecialTurn",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = integrationId,
                CompletionId = completionId,
                SourcePedId = sourcePedId,
                TargetPedId = targetPedId,
                SpeechTargetPedId = speechTargetPedId,
                Content = content,
                Reason = request.Reason ?? "",
                DedupeKey = request.DedupeKey ?? "",
                FaceListener = request.FaceListener,
                InterruptExisting = request.InterruptExisting,
                DelayMilliseconds = Math.Max(0, request.DelayMilliseconds),
                CancelIfPlayerStartsTurn = request.CancelIfPlayerStartsTurn,
                RequireCurrentPlayerConversation = request.RequireCurrentPlayerConversation,
                SkipIfSpeakerBusy = !afterCurrentTurn && request.SkipIfSpeakerBusy,
                ConvertToNpcConversationContextIfActive = request.ConvertToNpcConversationContextIfActive,
                MaxNpcConversationTurns = Math.Max(0, request.MaxNpcConversationTurns),
                AfterCurrentTurn = afterCurrentTurn
            });

            if (!sent && !string.IsNullOrWhiteSpace(completionId))
            {
                lock (Sync)
                {
                    PendingSpecialTurnCallbacks.Remove(completionId);
                }
            }
            return sent;
        }



        /// <summary>
        /// On the wire, a ped id is the string form of its handle. Any exception while touching the
        /// entity is treated as an invalid ped, with an empty id.
        /// </summary>
        private static bool TryGetRequiredLivingPedId(Ped ped, out string pedId)
        {
            pedId = "";
            try
            {
                if (ped == null || !ped.Exists() || ped.IsDead) return false;
                pedId = ped.Handle.ToString();
                return !string.IsNullOrWhiteSpace(pedId);
            }
            catch
            {
                pedId = "";
                return false;
            }
        }

        /// <summary>
        /// A null ped means no ped and succeeds with an empty id. A non-null ped must still exist
        /// but may be dead.
        /// </summary>
        private static bool TryGetOptionalPedId(Ped ped, out string pedId)
        {
            pedId = "";
            if (ped == null) return true;
            try
            {
                if (!ped.Exists()) return false;
                pedId = ped.Handle.ToString();
                return !string.IsNullOrWhiteSpace(pedId);
            }
            catch
            {
                pedId = "";
                return false;
            }
        }

        /// <summary>
        /// Same rules as TryGetOptionalPedId, applied to vehicles.
        /// </summary>
        private static bool TryGetOptionalVehicleId(Vehicle vehicle, out string vehicleId)
        {
            vehicleId = "";
            if (vehicle == null) return true;
            try
            {
                if (!vehicle.Exists()) return false;
                vehicleId = vehicle.Handle.ToString();
                return !string.IsNullOrWhiteSpace(vehicleId);
            }
            catch
            {
                vehicleId = "";
                return false;
            }
        }

        /// <summary>
        /// Local lookup only. It neither starts the API nor contacts the host.
        /// </summary>
        internal static bool HasAction(string integrationId, string actionName)
        {
            string key = MakeActionKey(integrationId, actionName);
            lock (Sync)
            {
                return Registrations.ContainsKey(key);
            }
        }

        /// <summary>
        /// Order matters. shuttingDown is set first so Send refuses new work and the threads and
        /// the fiber leave their loops. Running lifecycles get their Stop callbacks. Once the
        /// writer thread has left, clientDisconnect is written to the pipe directly, since Send
        /// refuses it, and the pipe is closed after it. Awaitable
        /// callbacks receive "api_shutdown" before the callback tables are cleared, and after that
        /// non-awaitable callbacks are dropped without being called. initialized is cleared last so
        /// a later Initialize starts fresh.
        /// </summary>
        internal static void Shutdown()
        {
            if (!initialized) return;
            shuttingDown = true;
            // Stop callbacks run here with reason "api_shutdown". Nothing is reported to the host.
            StopAllLocalLifecycles("api_shutdown");
            try
            {
                // Waits up to one second. If the writer is still busy after that, Shutdown
                // continues regardless.
                if (writerThread != null) writerThread.Join(1000);
                StreamWriter local;
                // The goodbye line is written only while a connection is up, and any write error
                // is swallowed.
                lock (Sync) local = connected ? writer : null;
                if (local != null) local.WriteLine(ApiProtocol.Serialize(new ApiWireMessage
                {
                    Type = "clientDisconnect",
                    ApiVersion = LsaApi.ApiVersion,
                    ClientId = ClientId
                }));
            }
            catch { }

            OutboundSignal.Set();
            CompleteAwaitablesForTransportFailure("api_shutdown");
            // ClosePipe's own completion pass finds no awaitables left, because the previous line
            // already removed them with "api_shutdown".
            ClosePipe();
            lock (Sync)
            {
                Registrations.Clear();
                ActionGroups.Clear();
                PendingInbound.Clear();
                PendingSpecialTurnCallbacks.Clear();
                PendingActionCallbacks.Clear();
                // Clearing the name lets the next Initialize(name) use any name.
                configuredIntegrationId = "";
            }
            lock (OutboundSync)
            {
                PendingOutbound.Clear();
            }
            initialized = false;
        }

        /// <summary>
        /// Polls every 250 ms while connected. Otherwise it tries the local pipe with a 750 ms
        /// connect timeout and waits one second after each failure.
        /// </summary>
        private static void ConnectionLoop(int run)
        {
            while (!shuttingDown && run == generation)
            {
                if (connected)
                {
                    Thread.Sleep(250);
                    continue;
                }

                NamedPipeClientStream nextPipe = null;
                try
                {
                    // Connects on the local machine. Each message travels as one serialized line.
                    nextPipe = new NamedPipeClientStream(".", "LosSantosAlive.Api.V1", PipeDirection.InOut, PipeOptions.Asynchronous);
                    nextPipe.Connect(750);
                    StreamReader nextReader = new StreamReader(nextPipe);
                    StreamWriter nextWriter = new StreamWriter(nextPipe);
                    // AutoFlush pushes every line out as soon as it is written.
                    nextWriter.AutoFlush = true;
                    lock (Sync)
                    {
                        if (shuttingDown || run != generation)
                        {
                            // Do not let a shutdown race leak or restart the
                            // transport after the fiber has restored state.
                            try { nextReader.Dispose(); } catch { }
                            try { nextWriter.Dispose(); } catch { }
                            try { nextPipe.Dispose(); } catch { }
                            break;
                        }
                        pipe = nextPipe;
                        reader = nextReader;
                        writer = nextWriter;
                        connected = true;
                    }
                    // These go into one FIFO queue in this order: hello, then every custom group
                    // with its subscriptions, then every definition. The host hears them in that
                    // order on each reconnect.
                    Send(new ApiWireMessage { Type = "hello", ApiVersion = LsaApi.ApiVersion, ClientId = ClientId });
                    ResendAllActionGroups();
                    ResendAllDefinitions();
                    // A new reader thread for each connection. It ends when this connection
                    // closes.
                    readerThread = new Thread(() => ReadLoop(run));
                    readerThread.IsBackground = true;
                    readerThread.Name = "LosSantosAlive.API Pipe Reader";
                    readerThread.Start();
                }
                catch
                {
                    // A pipe that never connected was never published, so ClosePipe can't free it;
                    // the published pipe is another start's once a later one has begun.
                    try { if (nextPipe != null) nextPipe.Dispose(); } catch { }
                    if (run == generation) ClosePipe();
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Wakes on OutboundSignal or every 250 ms, then drains the queue one message at a time. A
        /// write failure closes the pipe, which also empties the queue and lets the connector
        /// reconnect.
        /// </summary>
        private static void WriterLoop(int run)
        {
            while (!shuttingDown && run == generation)
            {
                OutboundSignal.WaitOne(250);
                // Checked again after waking, since Shutdown and ClosePipe set the signal to
                // release this wait.
                if (shuttingDown || run != generation) return;

                while (!shuttingDown)
                {
                    ApiWireMessage message = null;
                    lock (OutboundSync)
                    {
                        if (PendingOutbound.Count > 0)
                        {
                            message = PendingOutbound.Dequeue();
                        }
                    }
                    if (message == null) break;

                    StreamWriter local;
                    lock (Sync)
                    {
                        // A message dequeued while disconnected is dropped, and continue moves on
                        // to the next queued one.
                        if (!connected) continue;
                        local = writer;
                    }
                    if (local == null) continue;

                    try
                    {
                        string json = ApiProtocol.Serialize(message);
                        local.WriteLine(json);
                        local.Flush();
                    }
                    catch
                    {
                        ClosePipe();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on its own thread for each connection and only queues parsed messages; they are
        /// handled on the dispatch fiber. A null line means the host closed the pipe. However the
        /// loop ends, ClosePipe in finally clears connected so the connector tries again, unless a
        /// later start has begun, whose pipe this reader leaves alone.
        /// </summary>
        private static void ReadLoop(int run)
        {
            try
            {
                while (!shuttingDown && connected)
                {
                    StreamReader local;
                    lock (Sync)
                    {
                        local = reader;
                    }
                    if (local == null) break;

                    string line = local.ReadLine();
                    if (line == null) break;
                    // A null result from Deserialize is skipped and reading goes on.
                    ApiWireMessage message = ApiProtocol.Deserialize(line);
                    if (message != null)
                    {
                        lock (Sync)
                        {
                            PendingInbound.Enqueue(message);
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                if (run == generation) ClosePipe();
            }
        }

        /// <summary>
        /// Once per game tick, handles up to 100 inbound messages and then calls Update once on
        /// each running lifecycle. An exception is logged and the loop carries on at the next tick.
        /// </summary>
        private static void DispatchLoop(int run)
        {
            while (!shuttingDown && run == generation)
            {
                try
                {
                    ProcessInbound();
                    UpdateLocalLifecycles();
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("[LosSantosAlive.API] Dispatch loop error: " + ex);
                }
                GameFiber.Yield();
            }
        }

        /// <summary>
        /// Caps the work done in each tick. For example, 250 queued messages are handled as 100,
        /// 100 and 50 over three ticks.
        /// </summary>
        private static void ProcessInbound()
        {
            const int budget = 100;
            for (int processed = 0; processed < budget; processed++)
            {
                ApiWireMessage message = null;
                lock (Sync)
                {
                    if (PendingInbound.Count > 0)
                    {
                        message = PendingInbound.Dequeue();
                    }
                }

                if (message == null) break;
                HandleInbound(message);
            }
        }

        private static void HandleInbound(ApiWireMessage message)
        {
            // Type matching ignores case and surrounding spaces, and unknown types are ignored.
            string type = string.IsNullOrWhiteSpace(message.Type) ? "" : message.Type.Trim().ToLowerInvariant();
            switch (type)
            {
                case "executeaction":
                    ExecuteOneShot(message);
                    break;
                case "lifecyclestart":
                    StartLifecycle(message);
                    break;
                case "lifecyclestop":
                    StopLifecycleFromServer(message);
                    break;
                case "speechstarted":
                    RaiseSpeechStarted(message);
                    break;
                case "speechended":
                    RaiseSpeechEnded(message);
                    break;
                case "specialturncompleted":
                    HandleSpecialTurnCompleted(message);
                    break;
                case "actioncompleted":
                    HandleActionCompleted(message);
                    break;
            }
        }

        /// <summary>
        /// Each invocation id is answered at most once. The entry is removed on the first reply, so
        /// a duplicate reply finds nothing. The ped is looked up again from the reply's id, falling
        /// back to the ped captured at request time, and a blank action name falls back to the
        /// requested one.
        /// </summary>
        private static void HandleActionCompleted(ApiWireMessage message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.InvocationId)) return;

            PendingActionCallback callback = null;
            lock (Sync)
            {
                if (PendingActionCallbacks.TryGetValue(message.InvocationId, out callback))
                {
                    PendingActionCallbacks.Remove(message.InvocationId);
                }
            }
            if (callback == null || callback.OnCompleted == null) return;

            Ped sourcePed = RageEntityResolver.FindPedByHandleString(message.SourcePedId);
            if (sourcePed == null) sourcePed = callback.SourcePed;
            LsaActionCompletion completion = new LsaActionCompletion
            {
                InvocationId = message.InvocationId ?? "",
                Action = string.IsNullOrWhiteSpace(message.ActionName) ? callback.ActionName : message.ActionName,
                SourcePed = sourcePed,
                Success = message.Success,
                Reason = message.Reason ?? ""
            };
            try
            {
                callback.OnCompleted(completion);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[LosSantosAlive.API] Action completion callback failed: " + ex);
            }
        }

        /// <summary>
        /// OnFinished sees every result, while OnCompleted runs only on success. A failed turn is
        /// logged once a matching callback entry is found, whichever callback it holds.
        /// </summary>
        private static void HandleSpecialTurnCompleted(ApiWireMessage message)
        {
            if (message == null || string.IsNullOrWhiteSpace(message.CompletionId)) return;

            PendingSpecialTurnCallback callback = null;
            lock (Sync)
            {
                if (PendingSpecialTurnCallbacks.TryGetValue(message.CompletionId, out callback))
                {
                    PendingSpecialTurnCallbacks.Remove(message.CompletionId);
                }
            }

            if (callback == null) return;

            LsaSpecialTurnCompletion completion = new LsaSpecialTurnCompletion
            {
                CompletionId = message.CompletionId ?? "",
                Success = message.Success,
                Reason = message.Reason ?? "",
                TurnId = message.TurnId ?? ""
            };
            if (callback.OnFinished != null)
            {
                try { callback.OnFinished(completion); }
                catch (Exception ex) { Game.LogTrivial("[LosSantosAlive.API] Special-turn result callback failed: " + ex); }
            }

            if (!message.Success)
            {
                Game.LogTrivial("[LosSantosAlive.API] Special turn ended without successful completion. completionId=" + message.CompletionId + " reason=" + message.Reason);
                return;
            }
            if (callback.OnCompleted == null) return;

            try
            {
                callback.OnCompleted();
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[LosSantosAlive.API] Special-turn completion callback failed: " + ex);
            }
        }

        /// <summary>
        /// The handler is copied first, so an unsubscribe on another thread cannot null it between
        /// the check and the call. Ped may be null if the resolver finds nothing, but PedId still
        /// carries the raw id.
        /// </summary>
        private static void RaiseSpeechStarted(ApiWireMessage message)
        {
            Action<LsaSpeechStartedEvent> handler = SpeechStarted;
            if (handler == null || message == null) return;
            LsaSpeechStartedEvent evt = new LsaSpeechStartedEvent
            {
                Ped = RageEntityResolver.FindPedByHandleString(message.SourcePedId),
                PedId = message.SourcePedId ?? "",
                TurnId = message.TurnId ?? "",
                GenerationId = message.GenerationId
            };
            try { handler(evt); }
            catch (Exception ex) { Game.LogTrivial("[LosSantosAlive.API] SpeechStarted subscriber failed: " + ex); }
        }

        private static void RaiseSpeechEnded(ApiWireMessage message)
        {
            Action<LsaSpeechEndedEvent> handler = SpeechEnded;
            if (handler == null || message == null) return;
            LsaSpeechEndedEvent evt = new LsaSpeechEndedEvent
            {
                Ped = RageEntityResolver.FindPedByHandleString(message.SourcePedId),
                PedId = message.SourcePedId ?? "",
                TurnId = message.TurnId ?? "",
                GenerationId = message.GenerationId,
                Reason = message.Reason ?? "",
                WasInterrupted = message.WasInterrupted,
                HadAudio = message.HadAudio,
                PlaybackStarted = message.PlaybackStarted
            };
            try { handler(evt); }
            catch (Exception ex) { Game.LogTrivial("[LosSantosAlive.API] SpeechEnded subscriber failed: " + ex); }
        }

        /// <summary>
        /// Runs a one-shot action the host asked for. Unknown, disabled and lifecycle actions are
        /// ignored without a reply. Otherwise Execute's result is reported as "completed" or
        /// "rejected", and a throwing Execute counts as false.
        /// </summary>
        private static void ExecuteOneShot(ApiWireMessage message)
        {
            LsaActionDefinition definition = FindDefinition(message.IntegrationId, message.ActionName);
            if (definition == null || !definition.Enabled || definition.Lifecycle != null || definition.Execute == null) return;
            LsaActionContext context = LsaActionContext.FromWire(message);
            bool success = false;
            try
            {
                success = definition.Execute(context);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[LosSantosAlive.API] Execute callback failed. integration=" + definition.IntegrationId + " action=" + definition.ActionName + " error=" + ex);
            }
            SendInvocationResult(message, success, success ? "completed" : "rejected");
        }

        /// <summary>
        /// Unlike a one-shot, a missing or disabled lifecycle definition is answered with
        /// "definition_unavailable", and a Start that returns false or throws is answered with
        /// "start_rejected".
        /// </summary>
        private static void StartLifecycle(ApiWireMessage message)
        {
            LsaActionDefinition definition = FindDefinition(message.IntegrationId, message.ActionName);
            if (definition == null || !definition.Enabled || definition.Lifecycle == null || definition.Lifecycle.Start == null)
            {
                SendInvocationResult(message, false, "definition_unavailable");
                return;
            }

            LsaActionContext context = LsaActionContext.FromWire(message);
            bool started = false;
            try
            {
                started = definition.Lifecycle.Start(context);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[LosSantosAlive.API] Lifecycle Start callback failed. integration=" + definition.IntegrationId + " action=" + definition.ActionName + " error=" + ex);
            }
            if (!started)
            {
                SendInvocationResult(message, false, "start_rejected");
                return;
            }

            // The key uses the ped id from the context and the names from the stored definition.
            string key = MakeLifecycleKey(context.SourcePedId, definition.IntegrationId, definition.ActionName);
            // The new Start has already succeeded, so an older instance for the same ped and
            // action is stopped with reason "restarted" only now. Its Stop callback therefore runs
            // after the new Start.
            StopLifecycleByKey(key, "restarted", false);
            lock (Sync)
            {
                ActiveLifecycles[key] = new ActiveLifecycle
                {
                    Key = key,
                    InvocationId = message.InvocationId ?? "",
                    Definition = definition,
                    Context = context
                };
            }
            SendInvocationResult(message, true, "started");
        }

        /// <summary>
        /// Stops without reporting back, since the host asked for the stop. An unknown key does
        /// nothing.
        /// </summary>
        private static void StopLifecycleFromServer(ApiWireMessage message)
        {
            string key = MakeLifecycleKey(message.SourcePedId, message.IntegrationId, message.ActionName);
            StopLifecycleByKey(key, string.IsNullOrWhiteSpace(message.Reason) ? "stopped" : message.Reason, false);
        }

        /// <summary>
        /// Works from a snapshot, so callbacks may start or stop lifecycles without breaking the
        /// enumeration of the live dictionary.
        /// </summary>
        private static void UpdateLocalLifecycles()
        {
            List<ActiveLifecycle> snapshot = new List<ActiveLifecycle>();
            lock (Sync)
            {
                foreach (ActiveLifecycle lifecycle in ActiveLifecycles.Values) snapshot.Add(lifecycle);
            }

            foreach (ActiveLifecycle lifecycle in snapshot)
            {
                if (lifecycle == null || lifecycle.Definition == null || lifecycle.Context == null) continue;
                Action<LsaActionContext> update = lifecycle.Definition.Lifecycle == null ? null : lifecycle.Definition.Lifecycle.Update;
                if (update == null) continue;
                try
                {
                    update(lifecycle.Context);
                }
                catch (Exception ex)
                {
                    Game.LogTrivial("[LosSantosAlive.API] Lifecycle Update callback failed. integration=" + lifecycle.Definition.IntegrationId + " action=" + lifecycle.Definition.ActionName + " error=" + ex);
                    // A throwing Update ends that lifecycle and, unlike the other local stops,
                    // tells the host with reason "update_failed".
                    StopLifecycleByKey(lifecycle.Key, "update_failed", true);
                }
            }
        }

        private static void StopOneLocalLifecycle(string pedId, string integrationId, string actionName, string reason)
        {
            string key = MakeLifecycleKey(pedId, integrationId, actionName);
            StopLifecycleByKey(key, reason, false);
        }

        /// <summary>
        /// Matches on the definition's integration and action names, ignoring case, for every ped.
        /// </summary>
        private static void StopMatchingLocalLifecycles(string integrationId, string actionName, string reason)
        {
            List<string> keys = new List<string>();
            lock (Sync)
            {
                foreach (KeyValuePair<string, ActiveLifecycle> kvp in ActiveLifecycles)
                {
                    ActiveLifecycle lifecycle = kvp.Value;
                    if (lifecycle != null && lifecycle.Definition != null &&
                        string.Equals(lifecycle.Definition.IntegrationId, integrationId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(lifecycle.Definition.ActionName, actionName, StringComparison.OrdinalIgnoreCase))
                    {
                        keys.Add(kvp.Key);
                    }
                }
            }
            foreach (string key in keys) StopLifecycleByKey(key, reason, false);
        }

        /// <summary>
        /// Matches on the integration id alone, ignoring case, for every action and ped.
        /// </summary>
        private static void StopIntegrationLocalLifecycles(string integrationId, string reason)
        {
            List<string> keys = new List<string>();
            lock (Sync)
            {
                foreach (KeyValuePair<string, ActiveLifecycle> kvp in ActiveLifecycles)
                {
                    ActiveLifecycle lifecycle = kvp.Value;
                    if (lifecycle != null && lifecycle.Definition != null &&
                        string.Equals(lifecycle.Definition.IntegrationId, integrationId, StringComparison.OrdinalIgnoreCase))
                    {
                        keys.Add(kvp.Key);
                    }
                }
            }
            foreach (string key in keys) StopLifecycleByKey(key, reason, false);
        }

        /// <summary>
        /// Used by Shutdown to end every running lifecycle.
        /// </summary>
        private static void StopAllLocalLifecycles(string reason)
        {
            List<string> keys = new List<string>();
            lock (Sync)
            {
                foreach (string key in ActiveLifecycles.Keys) keys.Add(key);
            }
            foreach (string key in keys) StopLifecycleByKey(key, reason, false);
        }

        /// <summary>
        /// Removal under Sync makes this idempotent: only the caller that removes the entry runs
        /// Stop, and a second stop for the same key returns quietly. StopReason is set on the
        /// context before Stop runs, so the callback can read it.
        /// </summary>
        private static void StopLifecycleByKey(string key, string reason, bool reportToServer)
        {
            ActiveLifecycle lifecycle = null;
            lock (Sync)
            {
                if (ActiveLifecycles.TryGetValue(key, out lifecycle)) ActiveLifecycles.Remove(key);
            }
            if (lifecycle == null) return;

            lifecycle.Context.StopReason = string.IsNullOrWhiteSpace(reason) ? "stopped" : reason;
            try
            {
                Action<LsaActionContext> stop = lifecycle.Definition.Lifecycle == null ? null : lifecycle.Definition.Lifecycle.Stop;
                if (stop != null) stop(lifecycle.Context);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[LosSantosAlive.API] Lifecycle Stop callback failed. integration=" + lifecycle.Definition.IntegrationId + " action=" + lifecycle.Definition.ActionName + " error=" + ex);
            }

            if (reportToServer)
            {
                Send(new ApiWireMessage
                {
                    Type = "stopAction",
                    ApiVersion = LsaApi.ApiVersion,
                    ClientId = ClientId,
                    SourcePedId = lifecycle.Context.SourcePedId ?? "",
                    IntegrationId = lifecycle.Definition.IntegrationId ?? "",
                    ActionName = lifecycle.Definition.ActionName ?? "",
                    Reason = lifecycle.Context.StopReason ?? "stopped"
                });
            }
        }

        /// <summary>
        /// Sends only the definition's metadata. The callbacks stay local, and the host learns only
        /// whether the action has a lifecycle. Groups are trimmed and de-duplicated on the way out.
        /// </summary>
        private static void SendDefinition(LsaActionDefinition definition)
        {
            if (definition == null) return;
            Send(new ApiWireMessage
            {
                Type = "defineAction",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                IntegrationId = definition.IntegrationId ?? "",
                ActionName = definition.ActionName ?? "",
                PromptDefinition = definition.PromptDefinition ?? "",
                Groups = NormalizeGroups(definition.Groups),
                StartPolicy = definition.StartPolicy.ToString(),
                Enabled = definition.Enabled,
                Lifecycle = definition.Lifecycle != null
            });
        }

        /// <summary>
        /// Copies each group, including its ped set, under Sync, then sends outside the lock. The
        /// live sets can change meanwhile without affecting the replay.
        /// </summary>
        private static void ResendAllActionGroups()
        {
            List<LocalActionGroup> snapshot = new List<LocalActionGroup>();
            lock (Sync)
            {
                foreach (LocalActionGroup group in ActionGroups.Values)
                {
                    if (group == null) continue;
                    LocalActionGroup copy = new LocalActionGroup
                    {
                        IntegrationId = group.IntegrationId,
                        GroupId = group.GroupId,
                        SubscribeAll = group.SubscribeAll
                    };
                    foreach (string pedId in group.PedIds) copy.PedIds.Add(pedId);
                    snapshot.Add(copy);
                }
            }

            foreach (LocalActionGroup group in snapshot)
            {
                Send(new ApiWireMessage
                {
                    Type = "defineActionGroup",
                    ApiVersion = LsaApi.ApiVersion,
                    ClientId = ClientId,
                    IntegrationId = group.IntegrationId,
                    GroupId = group.GroupId
                });
                if (group.SubscribeAll)
                {
                    Send(new ApiWireMessage
                    {
                        Type = "subscribeActionGroupAll",
                        ApiVersion = LsaApi.ApiVersion,
                        ClientId = ClientId,
                        IntegrationId = group.IntegrationId,
                        GroupId = group.GroupId
                    });
                }
                foreach (string pedId in group.PedIds)
                {
                    Send(new ApiWireMessage
                    {
                        Type = "subscribePedActionGroup",
                        ApiVersion = LsaApi.ApiVersion,
                        ClientId = ClientId,
                        IntegrationId = group.IntegrationId,
                        GroupId = group.GroupId,
                        SourcePedId = pedId
                    });
                }
            }
        }

        /// <summary>
        /// Replays definitions in whatever order the dictionary yields them.
        /// </summary>
        private static void ResendAllDefinitions()
        {
            List<LsaActionDefinition> snapshot = new List<LsaActionDefinition>();
            lock (Sync)
            {
                foreach (Registration registration in Registrations.Values)
                {
                    if (registration != null && registration.Definition != null) snapshot.Add(registration.Definition);
                }
            }
            foreach (LsaActionDefinition definition in snapshot) SendDefinition(definition);
        }

        /// <summary>
        /// Queues a message only while connected and not shutting down, checking again under
        /// OutboundSync. It never writes to the pipe itself. True means queued, not delivered,
        /// because ClosePipe can still discard the message.
        /// </summary>
        private static bool Send(ApiWireMessage message)
        {
            if (message == null || !connected || shuttingDown) return false;
            lock (OutboundSync)
            {
                if (!connected || shuttingDown) return false;
                PendingOutbound.Enqueue(message);
            }
            OutboundSignal.Set();
            return true;
        }

        /// <summary>
        /// Success travels in the Enabled field of actionResult. A null source yields empty ids.
        /// </summary>
        private static void SendInvocationResult(ApiWireMessage source, bool success, string reason)
        {
            Send(new ApiWireMessage
            {
                Type = "actionResult",
                ApiVersion = LsaApi.ApiVersion,
                ClientId = ClientId,
                InvocationId = source == null ? "" : (source.InvocationId ?? ""),
                IntegrationId = source == null ? "" : (source.IntegrationId ?? ""),
                ActionName = source == null ? "" : (source.ActionName ?? ""),
                SourcePedId = source == null ? "" : (source.SourcePedId ?? ""),
                Enabled = success,
                Reason = reason ?? ""
            });
        }

        /// <summary>
        /// Takes only the awaitable entries out of both tables under Sync, then calls them outside
        /// the lock with Success false, swallowing any exception. Non-awaitable entries stay
        /// pending. This runs on whichever thread closed the pipe, which can be a pipe thread
        /// rather than the dispatch fiber.
        /// </summary>
        private static void CompleteAwaitablesForTransportFailure(string reason)
        {
            List<PendingActionCallback> actionCallbacks = new List<PendingActionCallback>();
            List<PendingSpecialTurnCallback> turnCallbacks = new List<PendingSpecialTurnCallback>();
            lock (Sync)
            {
                List<string> actionKeys = new List<string>();
                foreach (KeyValuePair<string, PendingActionCallback> kvp in PendingActionCallbacks)
                {
                    PendingActionCallback callback = kvp.Value;
                    if (callback != null && callback.CompleteOnTransportFailure)
                    {
                        actionKeys.Add(kvp.Key);
                        actionCallbacks.Add(callback);
                    }
                }
                foreach (string key in actionKeys) PendingActionCallbacks.Remove(key);

                List<string> turnKeys = new List<string>();
                foreach (KeyValuePair<string, PendingSpecialTurnCallback> kvp in PendingSpecialTurnCallbacks)
                {
                    PendingSpecialTurnCallback callback = kvp.Value;
                    if (callback != null && callback.CompleteOnTransportFailure)
                    {
                        turnKeys.Add(kvp.Key);
                        turnCallbacks.Add(callback);
                    }
                }
                foreach (string key in turnKeys) PendingSpecialTurnCallbacks.Remove(key);
            }

            foreach (PendingActionCallback callback in actionCallbacks)
            {
                try
                {
                    if (callback.OnCompleted != null)
                    {
                        callback.OnCompleted(new LsaActionCompletion
                        {
                            InvocationId = callback.InvocationId ?? "",
                            Action = callback.ActionName ?? "",
                            SourcePed = callback.SourcePed,
                            Success = false,
                            Reason = reason ?? "api_disconnected"
                        });
                    }
                }
                catch { }
            }

            foreach (PendingSpecialTurnCallback callback in turnCallbacks)
            {
                try
                {
                    if (callback.OnFinished != null)
                    {
                        callback.OnFinished(new LsaSpecialTurnCompletion
                        {
                            CompletionId = callback.CompletionId ?? "",
                            Success = false,
                            Reason = reason ?? "api_disconnected",
                            TurnId = ""
                        });
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Can run more than once and from any thread. The fields are swapped to null under Sync,
        /// so only the first call disposes a given set of streams. Queued outbound messages are
        /// discarded and the writer is woken so it sees the disconnect. Closing an open pipe
        /// completes the awaitable callbacks with "api_disconnected", as nothing will answer them.
        /// </summary>
        private static void ClosePipe()
        {
            NamedPipeClientStream localPipe;
            StreamReader localReader;
            StreamWriter localWriter;
            lock (Sync)
            {
                // connected is cleared before the queue is emptied below, so later Send calls
                // refuse the message instead of queuing it after the clear.
                connected = false;
                localPipe = pipe;
                localReader = reader;
                localWriter = writer;
                reader = null;
                writer = null;
                pipe = null;
            }
            lock (OutboundSync)
            {
                PendingOutbound.Clear();
            }
            OutboundSignal.Set();
            try { if (localReader != null) localReader.Dispose(); } catch { }
            try { if (localWriter != null) localWriter.Dispose(); } catch { }
            try { if (localPipe != null) localPipe.Dispose(); } catch { }
            if (localPipe != null) CompleteAwaitablesForTransportFailure("api_disconnected");
        }

        /// <summary>
        /// Lookup through MakeActionKey, so case and surrounding spaces in the arguments do not
        /// matter.
        /// </summary>
        private static LsaActionDefinition FindDefinition(string integrationId, string actionName)
        {
            string key = MakeActionKey(integrationId, actionName);
            lock (Sync)
            {
                Registration registration;
                return Registrations.TryGetValue(key, out registration) ? registration.Definition : null;
            }
        }

        /// <summary>
        /// Needs either Execute or a Lifecycle with Start. A definition that has both passes, and
        /// is then handled as a lifecycle action, since ExecuteOneShot skips anything with a
        /// Lifecycle.
        /// </summary>
        private static bool ValidateDefinition(LsaActionDefinition definition, out string error)
        {
            error = "";
            if (definition == null) { error = "definition is null"; return false; }
            if (string.IsNullOrWhiteSpace(definition.IntegrationId)) { error = "IntegrationId is required"; return false; }
            if (string.IsNullOrWhiteSpace(definition.ActionName)) { error = "ActionName is required"; return false; }
            if (string.IsNullOrWhiteSpace(definition.PromptDefinition)) { error = "PromptDefinition is required"; return false; }
            if (definition.Lifecycle == null && definition.Execute == null) { error = "Either Execute or Lifecycle must be supplied"; return false; }
            if (definition.Lifecycle != null && definition.Lifecycle.Start == null) { error = "Lifecycle.Start is required for lifecycle actions"; return false; }
            return true;
        }

        /// <summary>
        /// Returns the live group object, not a copy, so callers change it under Sync. Blank ids
        /// and built-in names give null.
        /// </summary>
        private static LocalActionGroup GetOrCreateLocalCustomGroup(string integrationId, string groupId)
        {
            string normalizedIntegrationId = NormalizeIdentity(integrationId);
            string normalizedGroupId = NormalizeGroupId(groupId);
            if (string.IsNullOrWhiteSpace(normalizedIntegrationId) ||
                string.IsNullOrWhiteSpace(normalizedGroupId) ||
                IsBuiltInGroup(normalizedGroupId))
            {
                return null;
            }

            string key = MakeGroupKey(normalizedIntegrationId, normalizedGroupId);
            lock (Sync)
            {
                LocalActionGroup group;
                if (!ActionGroups.TryGetValue(key, out group))
                {
                    group = new LocalActionGroup { IntegrationId = normalizedIntegrationId, GroupId = normalizedGroupId };
                    ActionGroups[key] = group;
                }
                return group;
            }
        }

        /// <summary>
        /// Trims each id, drops blanks and removes duplicates ignoring case, keeping the first
        /// spelling. Example: ["Police", " police ", "", "Gang"] becomes ["Police", "Gang"].
        /// </summary>
        private static string[] NormalizeGroups(string[] groups)
        {
            if (groups == null || groups.Length == 0) return new string[0];
            List<string> result = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string group in groups)
            {
                string normalized = NormalizeGroupId(group);
                if (!string.IsNullOrWhiteSpace(normalized) && seen.Add(normalized)) result.Add(normalized);
            }
            return result.ToArray();
        }

        private static string NormalizeGroupId(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// Null or blank becomes an empty string; anything else is trimmed with its case kept.
        /// </summary>
        private static string NormalizeIdentity(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
        }

        /// <summary>
        /// These names are reserved, and the custom-group calls refuse them regardless of case.
        /// </summary>
        private static bool IsBuiltInGroup(string groupId)
        {
            return string.Equals(groupId, "common", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(groupId, "civilianPr", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(groupId, "police", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: (" ModA ", "Gang") gives "moda|gang".
        /// </summary>
        private static string MakeGroupKey(string integrationId, string groupId)
        {
            return (NormalizeIdentity(integrationId) + "|" + NormalizeGroupId(groupId)).ToLowerInvariant();
        }

        /// <summary>
        /// Trims the parts inline. Example: ("ModA", " Wave ") gives "moda|wave".
        /// </summary>
        private static string MakeActionKey(string integrationId, string actionName)
        {
            return ((integrationId ?? "").Trim() + "|" + (actionName ?? "").Trim()).ToLowerInvariant();
        }

        /// <summary>
        /// The ped id comes first. Example: ("1234", "ModA", "Wave") gives "1234|moda|wave".
        /// </summary>
        private static string MakeLifecycleKey(string pedId, string integrationId, string actionName)
        {
            return ((pedId ?? "").Trim() + "|" + (integrationId ?? "").Trim() + "|" + (actionName ?? "").Trim()).ToLowerInvariant();
        }

        /// <summary>
        /// Holder stored per action key. FindDefinition and the replay on connect read its
        /// Definition.
        /// </summary>
        private sealed class Registration
        {
            public LsaActionDefinition Definition;
        }

        /// <summary>
        /// One running lifecycle: the definition whose Update and Stop are called, the context
        /// passed to each call, and its own key for stopping after a failed Update.
        /// </summary>
        private sealed class ActiveLifecycle
        {
            public string Key;
            public string InvocationId;
            public LsaActionDefinition Definition;
            public LsaActionContext Context;
        }

        /// <summary>
        /// OnCompleted comes from RequestSpecialTurn and OnFinished from
        /// RequestSpecialTurnWithResult. Only the latter sets CompleteOnTransportFailure.
        /// </summary>
        private sealed class PendingSpecialTurnCallback
        {
            public string CompletionId;
            public Action OnCompleted;
            public Action<LsaSpecialTurnCompletion> OnFinished;
            public bool CompleteOnTransportFailure;
        }

        /// <summary>
        /// SourcePed is the fallback used when the reply's ped id does not resolve to a ped.
        /// </summary>
        private sealed class PendingActionCallback
        {
            public string InvocationId;
            public string ActionName;
            public Ped SourcePed;
            public Action<LsaActionCompletion> OnCompleted;
            public bool CompleteOnTransportFailure;
        }

        /// <summary>
        /// Local copy of a custom group, kept so the group and its subscriptions can be replayed
        /// after a reconnect.
        /// </summary>
        private sealed class LocalActionGroup
        {
            public string IntegrationId;
            public string GroupId;
            public bool SubscribeAll;
            public readonly HashSet<string> PedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
