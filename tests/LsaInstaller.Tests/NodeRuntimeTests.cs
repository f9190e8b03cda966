/*
 * Checks NodeRuntime's download failure and its adoption of an existing node.exe. With https_proxy
 * pointed at a listener that accepts but never replies, EnsureAsync must fail with an
 * InstallerException that tells the user what to do. TryAdopt must then refuse a bogus file and
 * null but accept the pinned node.exe from LSA_TEST_NODE_EXE. After that, EnsureAsync returns the
 * cached copy.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    public class NodeRuntimeTests
    {
        [Fact]
        public void GivesUpOnSilentMirrorsThenAdoptsOnlyThePinnedBuild()
        {
            // Every download here goes through a proxy that takes the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port);
            Assert.Equal("v22.12.0", NodeRuntime.Version);
            // Any cached exe is removed so EnsureAsync has to try a download.
            if (File.Exists(NodeRuntime.CachedExe)) File.Delete(NodeRuntime.CachedExe);
            var ensure = NodeRuntime.EnsureAsync();
            var first = silent.AcceptTcpClientAsync();
            // Waiting for the first connection shows the download went through the proxy before
            // the variable is cleared.
            Assert.True(first.Wait(10000));
            Environment.SetEnvironmentVariable("https_proxy", null);

            // Each mirror gives up waiting for an answer, and the message says what to do.
            var failed = Assert.ThrowsAny<AggregateException>(() => ensure.Wait(TimeSpan.FromSeconds(90))).GetBaseException();
            first.Result.Close();
            silent.Stop();
            Assert.IsType<InstallerException>(failed);
            Assert.StartsWith("Couldn't download Node.js, which LSA's voice server runs on. Check your internet connection and click Install again.", failed.Message);

            string other = Temp.Write(Path.Combine(Temp.Folder(), "node.exe"), "not node");
            Assert.False(NodeRuntime.TryAdopt(other));
            Assert.False(NodeRuntime.TryAdopt(null));

            string node = Environment.GetEnvironmentVariable("LSA_TEST_NODE_EXE");
            Assert.True(File.Exists(node), "test.sh provides node.exe of the pinned build in LSA_TEST_NODE_EXE");
            Assert.True(NodeRuntime.TryAdopt(node));
            // The cached exe has the same size as the adopted file.
            Assert.Equal(new FileInfo(node).Length, new FileInfo(NodeRuntime.CachedExe).Length);
            Assert.Equal(NodeRuntime.CachedExe, NodeRuntime.EnsureAsync().Result);
        }
    }
}
