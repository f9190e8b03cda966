/*
 * Tests GamepadCapture by feeding it pad states through a text file. Each frame is written to the
 * file named by LSA_XINPUT_STATE and held for 150 ms. Capture returns the first combo reported
 * within two seconds, or null if none came.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using LsaInstaller.Services;
using Xunit;

namespace LsaInstaller.Tests
{
    // Runs on stubs/xinput, which reads the pads from the file named by LSA_XINPUT_STATE.
    public class GamepadTests
    {
        /// <summary>
        /// Both tests share this file, and each sets the environment variable to it before
        /// capturing.
        /// </summary>
        static readonly string State = Path.Combine(Temp.Folder(), "pads.txt");

        static string Capture(params string[] frames)
        {
            var pressed = new BlockingCollection<string>();
            using (var capture = new GamepadCapture(pressed.Add))
            {
                Assert.Equal(true, capture.Start());
                foreach (string frame in frames)
                {
                    File.WriteAllText(State, frame);
                    // The 150 ms pause lets the capture read each frame before the next one
                    // overwrites it.
                    System.Threading.Thread.Sleep(150);
                }
                return pressed.TryTake(out string combo, TimeSpan.FromSeconds(2)) ? combo : null;
            }
        }

        [Fact]
        public void ReportsALonePressOnReleaseAndAPairAtOnce()
        {
            Environment.SetEnvironmentVariable("LSA_XINPUT_STATE", State);
            File.WriteAllText(State, "");
            Assert.Equal("B", Capture("8192", "0"));
            // Holding A, then pressing RB, on the second pad.
            Assert.Equal("A+RB", Capture("0\n4096", "0\n4608"));
            // A trigger counts once it is past the threshold.
            Assert.Equal("LT", Capture("0 31 0", "0"));
            // The second number on the line is the trigger value: 31 is reported as LT, and 30 is
            // not.
            Assert.Null(Capture("0 30 0", "0"));
        }

        [Fact]
        public void IgnoresAButtonHeldBeforeCaptureUntilItIsReleased()
        {
            Environment.SetEnvironmentVariable("LSA_XINPUT_STATE", State);
            // The file already holds the button when Start runs, so that press is not reported
            // until a release has been seen.
            File.WriteAllText(State, "16");
            Assert.Null(Capture("16"));
            File.WriteAllText(State, "16");
            Assert.Equal("Start", Capture("0", "16", "0"));
        }
    }
}
