using System;
using System.Threading;
using LosSantosAlive.API;
using Rage;

namespace LsaExample
{
    // The host's part, done by RAGE Plugin Hook in the game: peds in the world, the plugin's entry
    // called on a fiber, and the plugin unloaded at the end.
    internal static class Host
    {
        private static void Main()
        {
            var officer = new Ped();
            var witness = new Ped();
            Game.LogTrivial("Host: peds " + officer.Handle + " (officer) and " + witness.Handle + " (witness)");
            GameFiber.StartNew(ExamplePlugin.Main, "Example Plugin");

            Game.LogTrivial("Host: press Enter to unload the plugin.");
            if (Console.ReadLine() == null) Thread.Sleep(10000);
            LsaApi.Shutdown();
            Game.LogTrivial("Host: plugin unloaded.");
        }
    }
}
