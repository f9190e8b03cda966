// Stand-in for RAGE Plugin Hook (namespace Rage), the host that loads game plugins and which needs
// the game itself. It holds only what LosSantosAlive.API, its example and its tests call: peds and
// vehicles with handles in a world that lists them, fibers on threads, and a log on standard output.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Rage
{
    public abstract class Entity
    {
        private static int _nextHandle = 1000;
        private bool _exists = true;

        protected Entity()
        {
            Handle = (uint)Interlocked.Increment(ref _nextHandle);
            World.Add(this);
        }

        public uint Handle { get; }

        public bool Exists() => _exists;

        /// <summary>Removes the entity from the world; its handle no longer resolves.</summary>
        public void Delete()
        {
            _exists = false;
            World.Remove(this);
        }
    }

    public sealed class Ped : Entity
    {
        public bool IsDead { get; private set; }

        public void Kill() => IsDead = true;
    }

    public sealed class Vehicle : Entity
    {
    }

    public static class World
    {
        private static readonly List<Entity> Entities = new List<Entity>();

        internal static void Add(Entity entity) { lock (Entities) Entities.Add(entity); }

        internal static void Remove(Entity entity) { lock (Entities) Entities.Remove(entity); }

        public static Ped[] GetAllPeds() { lock (Entities) return Entities.OfType<Ped>().ToArray(); }

        public static Vehicle[] GetAllVehicles() { lock (Entities) return Entities.OfType<Vehicle>().ToArray(); }
    }

    /// <summary>A fiber is a background thread here; one game tick is 16 ms.</summary>
    public sealed class GameFiber
    {
        private readonly Thread _thread;

        private GameFiber(Action action, string name)
        {
            Name = name;
            _thread = new Thread(() => action()) { IsBackground = true, Name = name };
        }

        public string Name { get; }

        public bool IsAlive => _thread.IsAlive;

        public static GameFiber StartNew(Action action, string name = null)
        {
            var fiber = new GameFiber(action, name ?? "GameFiber");
            fiber._thread.Start();
            return fiber;
        }

        public static void Yield() => Thread.Sleep(16);
    }

    public static class Game
    {
        public static void LogTrivial(string text)
        {
            Console.Out.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + text);
            Console.Out.Flush();
        }
    }
}
