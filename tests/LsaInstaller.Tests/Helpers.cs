/*
 * Shared plumbing for the tests: temporary folders and files, a fake game folder, and a JSON
 * round-trip that shows results as the page sees them. Wrappers start the built programs under
 * Mono. Server waits for its first output line before use. Window sends numbered JSON commands on
 * standard input and reads lines until the answer with the same id comes back. Parallel runs are
 * turned off because the tests share environment variables, registry keys and the pad state file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using LsaInstaller.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LsaInstaller.Tests
{
    /// <summary>
    /// Validate accepts these fake installs as Legacy with only GTA5.exe and an x64 folder. Any
    /// extra files are created empty at paths relative to the game folder.
    /// </summary>
    internal static class TestGame
    {
        /// <summary>A new folder that passes as a Legacy GTA V install.</summary>
        public static string New(params string[] files)
        {
            string game = Temp.Folder();
            Directory.CreateDirectory(Path.Combine(game, "x64"));
            File.WriteAllText(Path.Combine(game, "GTA5.exe"), "");
            foreach (string file in files) Temp.Write(Path.Combine(game, file), "");
            return game;
        }
    }

    /// <summary>
    /// Serialising and then deserialising without a type yields Dictionary&lt;string, object&gt;,
    /// object[] and plain numbers, the shapes the assertions index into.
    /// </summary>
    internal static class Json
    {
        /// <summary>A service's answer as the page reads it.</summary>
        public static Dictionary<string, object> Of(object answer) =>
            (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(new JavaScriptSerializer().Serialize(answer));
    }

    internal static class Temp
    {
        public static string Folder()
        {
            // A GUID in the name keeps each call's folder apart from every other.
            string folder = Path.Combine(Path.GetTempPath(), "lsa-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string path, string text)
        {
            // Missing parent folders are created first, so callers can write deep paths in one
            // call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }

    /// <summary>A program of this build started under Mono, such as a server stand-in or the installer window.</summary>
    internal class ChildProgram : IDisposable
    {
        protected readonly Process Process;

        public ChildProgram(string exe, string arguments, string environmentName = null, string environmentValue = null)
        {
            // The exe is taken from the test output folder and run through mono with stdin and
            // stdout piped, so the tests can talk to it line by line.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // At most one variable is added on top of the inherited environment.
            if (environmentName != null) start.EnvironmentVariables[environmentName] = environmentValue;
            Process = System.Diagnostics.Process.Start(start);
        }

        public string ReadLine() => Process.StandardOutput.ReadLine();

        public void Dispose()
        {
            // Kill can throw if the process exits in between; that is swallowed so the handle is
            // still released.
            try { if (!Process.HasExited) Process.Kill(); } catch { }
            Process.Dispose();
        }
    }

    internal sealed class Server : ChildProgram
    {
        public Server(string exe, int port, string keys = "") : base(exe, port + " " + keys)
        {
            Url = "http://127.0.0.1:" + port;
            // Blocks until the server prints a line, so requests made right after construction
            // find it listening.
            ReadLine(); // its first line says it is listening
        }

        public string Url { get; }

        public static Server Pro() => new Server("ProServer.exe", LoopbackSignIn.FreePort());
    }

    /// <summary>The installer's window, driven as its page would: one message a line in, one answer a line out.</summary>
    internal sealed class Window : ChildProgram
    {
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private int _nextId;

        public Window(string exe, string arguments = "", string environmentName = null, string environmentValue = null)
            : base(exe, arguments, environmentName, environmentValue) { }

        /// <summary>Sends a command and returns its answer: {id, ok, result} or {id, ok, error}.</summary>
        public Dictionary<string, object> Ask(string cmd, object args = null)
        {
            // Ids start at 1 and rise, leaving 0 for Close's message.
            int id = ++_nextId;
            Process.StandardInput.WriteLine(_json.Serialize(new { id, cmd, args }));
            Process.StandardInput.Flush();
            var read = Process.StandardOutput.ReadLineAsync();
            // Gives up when no line arrives within 60 seconds or the output ends. Each skipped
            // line restarts the wait.
            while (read.Wait(TimeSpan.FromSeconds(60)) && read.Result != null)
            {
                var message = _json.Deserialize<Dictionary<string, object>>(read.Result);
                // JavaScriptSerializer reads a small whole number as int, which lets Equals match
                // it against the boxed id; lines without a matching id are passed over.
                if (message.TryGetValue("id", out object answered) && Equals(answered, id)) return message;
                read = Process.StandardOutput.ReadLineAsync();
            }
            throw new TimeoutException("No answer to " + cmd);
        }

        public static Dictionary<string, object> Result(Dictionary<string, object> answer)
        {
            // Fails the test with the window's error text when ok is false; the result is null if
            // it is not an object.
            Assert.True((bool)answer["ok"], answer.TryGetValue("error", out object error) ? error as string : "");
            return answer["result"] as Dictionary<string, object>;
        }

        /// <summary>Asks the window to close and returns the program's exit code.</summary>
        public int Close()
        {
            // Written by hand with id 0, which Ask never uses; no answer is read, only the exit.
            Process.StandardInput.WriteLine("{\"id\":0,\"cmd\":\"close\"}");
            Process.StandardInput.Flush();
            Assert.True(Process.WaitForExit(30000), "the window didn't close");
            return Process.ExitCode;
        }
    }
}
