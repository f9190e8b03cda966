using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Web.Script.Serialization;
using LosSantosAlive.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LosSantosAlive.API.Tests
{
    /// <summary>The agent's end of the pipe, serving one plugin connection after another.</summary>
    internal sealed class FakeAgent : IDisposable
    {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private readonly BlockingCollection<Dictionary<string, object>> _received = new BlockingCollection<Dictionary<string, object>>();
        private readonly object _gate = new object();
        private readonly Thread _thread;
        private bool _stopped;
        private NamedPipeServerStream _pipe;
        private StreamWriter _writer;

        public FakeAgent()
        {
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                try
                {
                    NamedPipeServerStream pipe;
                    lock (_gate)
                    {
                        if (_stopped) return;
                        pipe = _pipe = new NamedPipeServerStream("LosSantosAlive.Api.V1", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    }
                    using (pipe)
                    {
                        pipe.WaitForConnection();
                        _writer = new StreamWriter(pipe) { AutoFlush = true };
                        var reader = new StreamReader(pipe);
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            _received.Add((Dictionary<string, object>)_json.DeserializeObject(line));
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>The next message of this type, passing over any other.</summary>
        public Dictionary<string, object> Next(string type)
        {
            while (_received.TryTake(out var message, TimeSpan.FromSeconds(10)))
                if ((string)message["type"] == type) return message;
            throw new TimeoutException("No " + type + " message");
        }

        /// <summary>Every message of the next half second.</summary>
        public List<Dictionary<string, object>> Drain()
        {
            var messages = new List<Dictionary<string, object>>();
            while (_received.TryTake(out var message, TimeSpan.FromMilliseconds(500))) messages.Add(message);
            return messages;
        }

        public void Send(object message) => _writer.WriteLine(_json.Serialize(message));

        /// <summary>Closes the plugin's connection, as an agent that restarts would.</summary>
        public void Drop() => _pipe.Dispose();

        public void Dispose()
        {
            lock (_gate)
            {
                _stopped = true;
                try { _pipe?.Dispose(); } catch { }
            }
            _thread.Join(5000);
        }
    }

    /// <summary>A connected plugin named "Tests"; the client is static, so each test starts and stops it.</summary>
    public abstract class ConnectedTest : IDisposable
    {
        internal readonly FakeAgent Agent = new FakeAgent();

        protected ConnectedTest()
        {
            LsaApi.Initialize("Tests");
            Agent.Next("hello");
            for (int i = 0; i < 200 && !LsaApi.IsAvailable; i++) Thread.Sleep(10);
        }

        public void Dispose()
        {
            // The next test starts the client again at once, so the loops of this start must leave
            // the next one's connection alone.
            LsaApi.Shutdown();
            Agent.Dispose();
        }

        /// <summary>Waits for a condition set on the API's fiber.</summary>
        protected static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10);
            Assert.True(condition());
        }
    }
}
