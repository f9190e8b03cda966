/*
 * Drives the static LsaApi client against the agent's end of the pipe that ConnectedTest opens,
 * then reads back the messages the agent received. The base constructor has already initialized
 * the client as "Tests" and waited for its hello, so calls go straight onto the pipe. The tests
 * cover the replay after a reconnect, name handling, and the input checks each call makes before
 * it sends anything.
 */
using System;
using System.Linq;
using LosSantosAlive.API.Models;
using Rage;
using Xunit;

namespace LosSantosAlive.API.Tests
{
    public class SessionTests : ConnectedTest
    {
        /// <summary>
        /// Groups mixes a padded name, a variant in other case and an empty entry. The definition
        /// is sent with just "Crew", so entries are trimmed, blanks are dropped and duplicates that
        /// differ only in case are merged.
        /// </summary>
        static LsaActionDefinition Wave(string name = "Wave") => new LsaActionDefinition
        {
            ActionName = name, PromptDefinition = "Wave at someone.", Groups = new[] { " Crew", "crew", "" }, Execute = _ => true
        };

        [Fact]
        public void ReplaysGroupsThenDefinitionsAfterEveryHello()
        {
            var ped = new Ped();
            Assert.True(LsaApi.DefineAction(Wave()));
            Assert.True(LsaApi.SubscribePedToActionGroup(ped, "Crew"));
            // No start policy was set, yet the definition goes out with "Immediate".
            var defined = Agent.Next("defineAction");
            Assert.Equal("Tests", defined["integrationId"]);
            Assert.Equal(new object[] { "Crew" }, defined["groups"]);
            Assert.Equal("Immediate", defined["startPolicy"]);
            // Empties the queue of everything sent so far, so that the replay below is read on its
            // own.
            Agent.Drain();

            // Closing the pipe makes the client reconnect and send a new hello. The replay then
            // sends a defineActionGroup that was never called directly, then the ped subscription,
            // then the action, in that order.
            Agent.Drop();
            Assert.Equal("hello", Agent.Next("hello")["type"]);
            var replay = Agent.Drain().Select(m => (string)m["type"]).ToArray();
            Assert.Equal(new[] { "defineActionGroup", "subscribePedActionGroup", "defineAction" }, replay);
        }

        [Fact]
        public void KeepsOneNameUntilShutdown()
        {
            // A second Initialize with the same name, padded and in other case, is accepted. A
            // different name throws until Shutdown, and a blank name throws ArgumentException.
            Assert.Equal("Tests", LsaApi.IntegrationName);
            LsaApi.Initialize(" tests ");
            Assert.Throws<InvalidOperationException>(() => LsaApi.Initialize("Other"));
            Assert.Throws<ArgumentException>(() => LsaApi.Initialize(" "));
        }

        [Fact]
        public void DefinitionsNeedANamePromptAndCallback()
        {
            // A blank name, an empty prompt, a null callback, and a definition with a Lifecycle
            // but no Execute are each refused, and none of them registers an action.
            Assert.False(LsaApi.DefineAction(" ", "prompt", _ => true));
            Assert.False(LsaApi.DefineAction("Wave", "", _ => true));
            Assert.False(LsaApi.DefineAction("Wave", "prompt", null));
            Assert.False(LsaApi.DefineAction(new LsaActionDefinition { ActionName = "Watch", PromptDefinition = "p", Lifecycle = new LsaActionLifecycle() }));
            Assert.False(LsaApi.HasAction("Wave"));

            Assert.True(LsaApi.DefineAction(Wave()));
            Assert.True(LsaApi.DefineAction(Wave("Nod")));
            // Action names match after trimming and without regard to case.
            Assert.True(LsaApi.HasAction(" wave "));
            Assert.True(LsaApi.ClearAction("Wave"));
            Assert.Equal("Wave", Agent.Next("clearAction")["actionName"]);
            Assert.False(LsaApi.ClearAction("Wave"));
            // Only "Nod" remains, so ClearActions returns 1 and still sends a clearActions
            // message.
            Assert.Equal(1, LsaApi.ClearActions());
            Assert.Equal("clearActions", Agent.Next("clearActions")["type"]);
        }

        [Fact]
        public void OnlyCustomGroupsCanBeDefinedAndSubscribed()
        {
            Ped ped = new Ped(), gone = new Ped();
            gone.Delete();
            // The group names "Police" and "common" are refused. A deleted ped and a null ped are
            // refused for subscriptions.
            Assert.False(LsaApi.DefineActionGroup("Police"));
            Assert.False(LsaApi.SubscribeAllToActionGroup("common"));
            Assert.False(LsaApi.SubscribePedToActionGroup(gone, "Crew"));
            Assert.False(LsaApi.SubscribePedToActionGroup((Ped)null, "Crew"));

            // The group id is trimmed before it is sent. A ped is sent by its Handle as a string,
            // and unsubscribing accepts that same string id.
            Assert.True(LsaApi.DefineActionGroup(" Crew "));
            Assert.Equal("Crew", Agent.Next("defineActionGroup")["groupId"]);
            Assert.True(LsaApi.SubscribeAllToActionGroup("Crew"));
            Agent.Next("subscribeActionGroupAll");
            Assert.True(LsaApi.UnsubscribeAllFromActionGroup("Crew"));
            Agent.Next("unsubscribeActionGroupAll");
            Assert.True(LsaApi.SubscribePedToActionGroup(ped, "Crew"));
            Assert.Equal(ped.Handle.ToString(), Agent.Next("subscribePedActionGroup")["sourcePedId"]);
            Assert.True(LsaApi.UnsubscribePedFromActionGroup(ped.Handle.ToString(), "Crew"));
            Agent.Next("unsubscribePedActionGroup");
            // Clearing matches "crew" without regard to case. Clearing a group that is already
            // gone returns false.
            Assert.True(LsaApi.ClearActionGroup("crew"));
            Agent.Next("clearActionGroup");
            Assert.False(LsaApi.ClearActionGroup("Crew"));
        }

        [Fact]
        public void ContextCallsNeedALivingPedAndContent()
        {
            Ped ped = new Ped(), dead = new Ped();
            dead.Kill();
            // A dead ped, blank content or an empty key each make the call fail.
            Assert.False(LsaApi.InjectContextUpdate(dead, "Saw a crash."));
            Assert.False(LsaApi.InjectContextUpdate(ped, "  "));
            Assert.False(LsaApi.SetPromptContext(ped, "", "content"));

            // Content and key are trimmed before sending, and refreshSession is sent as a JSON
            // boolean.
            Assert.True(LsaApi.InjectContextUpdate(ped, " Saw a crash. "));
            Assert.Equal("Saw a crash.", Agent.Next("injectContextUpdate")["content"]);
            Assert.True(LsaApi.SetPromptContext(ped, " mood ", "Tired.", refreshSession: true));
            var set = Agent.Next("setPromptContext");
            Assert.Equal("mood", set["key"]);
            Assert.Equal(true, set["refreshSession"]);
            Assert.True(LsaApi.ClearPromptContext(ped, "mood"));
            Assert.Equal("mood", Agent.Next("clearPromptContext")["key"]);
            Assert.True(LsaApi.ClearPromptContexts(ped));
            Assert.Equal(ped.Handle.ToString(), Agent.Next("clearPromptContexts")["sourcePedId"]);
        }
    }
}
