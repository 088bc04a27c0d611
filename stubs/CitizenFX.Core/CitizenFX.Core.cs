// Stand-in for FiveM's CitizenFX.Core runtime and the game world, not the real thing: the members the
// scripts call, on one in-memory world of peds, and Host, through which a test or the example plays FiveM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CitizenFX.Core
{
    public static class Host
    {
        public static string ResourcePath;
        internal static List<Ped> Peds;
        internal static List<Player> Players;
        internal static Runtime Server, Current;
        static int time;
        static List<(int Due, TaskCompletionSource<bool> Done)> timers;

        static Host() => Reset();

        public static void Reset()
        {
            (ResourcePath, time, Server) = (AppContext.BaseDirectory, 0, new Runtime("server"));
            (Peds, Players, timers) = (new List<Ped>(), new List<Player>(), new List<(int, TaskCompletionSource<bool>)>());
        }

        public static Ped AddPed(Vector3 position, float heading)
        {
            Peds.Add(new Ped(Peds.Count + 1) { Position = position, Heading = heading });
            return Peds.Last();
        }

        public static Player Connect(Vector3 position, float heading)
        {
            Players.Add(new Player(Players.Count, AddPed(position, heading)));
            return Players.Last();
        }

        // Creates every BaseScript of the assembly, as FiveM does, on the server or on the player's client.
        public static void Start(Assembly scripts, Player player = null) => Run(player?.Client ?? Server, () =>
        {
            foreach (Type type in scripts.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseScript))))
                Activator.CreateInstance(type);
        });

        public static void PressKey(Player player, string key) => Run(player.Client, () =>
        {
            if (player.Client.KeyMappings.TryGetValue(key, out string command))
                player.Client.Commands[command].DynamicInvoke(0, new List<object>(), command);
        });

        // Runs 10 ms frames: each switches collision back on and resumes the delays that are due.
        public static void Advance(int ms)
        {
            for (int end = time + ms; time < end;)
            {
                time += 10;
                Peds.ForEach(ped => ped.NoCollision.Clear());
                foreach (var timer in timers.Where(t => t.Due <= time).ToList())
                {
                    timers.Remove(timer);
                    timer.Done.SetResult(true);
                }
            }
        }

        internal static Task Delay(int ms)
        {
            var done = new TaskCompletionSource<bool>();
            timers.Add((time + ms, done));
            return done.Task;
        }

        internal static void Log(string text) => Console.WriteLine($"[{time,5} ms {Current.Name}] {text}");

        static void Run(Runtime runtime, Action step) => runtime.Post(_ => step(), null);
    }

    // The server, or one player's client: its scripts, commands and key mappings.
    internal class Runtime : SynchronizationContext
    {
        internal readonly string Name;
        internal Player Player;
        internal readonly List<BaseScript> Scripts = new List<BaseScript>();
        internal readonly Dictionary<string, Delegate> Commands = new Dictionary<string, Delegate>();
        internal readonly Dictionary<string, string> KeyMappings = new Dictionary<string, string>();

        internal Runtime(string name) => Name = name;

        // Runs the step as this runtime, so that the awaits in it resume here.
        public override void Post(SendOrPostCallback step, object state)
        {
            (Runtime outer, SynchronizationContext context) = (Host.Current, Current);
            SetSynchronizationContext(Host.Current = this);
            try { step(state); }
            finally { SetSynchronizationContext(context); Host.Current = outer; }
        }

        // Events arrive as sent.
        internal void Deliver(string eventName, object[] args) => Post(_ =>
        {
            foreach (BaseScript script in Scripts)
                if (script.EventHandlers.TryGetValue(eventName, out EventHandlerEntry entry))
                    entry.Callbacks.ForEach(handler => handler.DynamicInvoke(args));
        }, null);
    }

    public abstract class BaseScript
    {
        protected BaseScript() => Host.Current.Scripts.Add(this);

        public EventHandlerDictionary EventHandlers { get; } = new EventHandlerDictionary();
        public IEnumerable<Player> Players => Host.Players;

        public static Task Delay(int msecs) => Host.Delay(msecs);

        /// <summary>
        /// The event is delivered at once, inside this call, whereas FiveM sends it over the
        /// network and the server handles it later.
        /// </summary>
        public static void TriggerServerEvent(string eventName, params object[] args) => Host.Server.Deliver(eventName, args);

        /// <summary>
        /// The event is delivered at once, inside this call, whereas FiveM sends it over the
        /// network and the client handles it later.
        /// </summary>
        public static void TriggerClientEvent(Player player, string eventName, params object[] args) => player.Client.Deliver(eventName, args);
    }

    public class EventHandlerDictionary : Dictionary<string, EventHandlerEntry>
    {
        public new EventHandlerEntry this[string eventName]
        {
            get => TryGetValue(eventName, out EventHandlerEntry entry) ? entry : base[eventName] = new EventHandlerEntry();
            set => base[eventName] = value;
        }
    }

    public class EventHandlerEntry
    {
        internal readonly List<Delegate> Callbacks = new List<Delegate>();

        public static EventHandlerEntry operator +(EventHandlerEntry entry, Delegate callback)
        {
            entry.Callbacks.Add(callback);
            return entry;
        }
    }

    public class Player
    {
        internal readonly Runtime Client;

        internal Player(int handle, Ped character) => (Handle, Character, Client) = (handle, character, new Runtime("client " + handle) { Player = this });

        public int Handle { get; }
        public Ped Character { get; }
        public float Stamina { get; internal set; } = 100f;
    }

    public static class Debug
    {
        public static void WriteLine(string message) => Host.Log(message);
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) => (X, Y, Z) = (x, y, z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator /(Vector3 v, float f) => new Vector3(v.X / f, v.Y / f, v.Z / f);

        public float DistanceToSquared(Vector3 v) => (X - v.X) * (X - v.X) + (Y - v.Y) * (Y - v.Y) + (Z - v.Z) * (Z - v.Z);

        public override string ToString() => $"({X:0.##}, {Y:0.##}, {Z:0.##})";
    }

    public class Entity
    {
        internal Entity(int handle) => Handle = handle;

        public int Handle { get; }
        public int NetworkId => Handle + 100; // differs from the handle, as in the game
        public Vector3 Position { get; set; }
        public Vector3 Rotation { get; set; }
        public float Heading { get => Rotation.Z; set => Rotation = new Vector3(Rotation.X, Rotation.Y, value); }
        public float Speed { get; set; }
        public bool IsDead { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsInvincible { get; set; }
        public Entity AttachedTo { get; internal set; }
        public Vector3 AttachOffset { get; internal set; }
        public Vector3 AttachRotation { get; internal set; }
        public HashSet<Entity> NoCollision { get; } = new HashSet<Entity>(); // for this frame

        public void Detach()
        {
            AttachedTo = null;
            Host.Log($"ped {Handle} detached");
        }

        public static Entity FromNetworkId(int networkId) => Host.Peds.Find(ped => ped.NetworkId == networkId);
    }

    public class Ped : Entity
    {
        internal Ped(int handle) : base(handle) => Task = new Tasks(this);

        public Tasks Task { get; }
        public bool IsPlayer => Host.Players.Any(player => player.Character == this);
        public bool IsCuffed { get; set; }
        public bool InVehicle { get; set; }
        public bool AlwaysKeepTask { get; set; }
        public bool BlockPermanentEvents { get; set; }
        public string Animation { get; internal set; }
        public int RagdollTime { get; private set; }

        public bool IsInVehicle() => InVehicle;

        public void Ragdoll(int time)
        {
            RagdollTime = time;
            Host.Log($"ped {Handle} ragdolls for {time} ms");
        }
    }

    public class Tasks
    {
        readonly Ped ped;

        internal Tasks(Ped ped) => this.ped = ped;

        public void ClearAll() => ped.Animation = null;
        /// <summary>
        /// Here this does the same as ClearAll, whereas in the game ClearAllImmediately stops the
        /// ped's tasks at once instead of letting them wind down.
        /// </summary>
        public void ClearAllImmediately() => ClearAll();
    }

    public static class Game
    {
        public static Ped PlayerPed => Host.Current.Player.Character;
    }

    public static class World
    {
        public static Ped[] GetAllPeds() => Host.Peds.ToArray();
    }
}

namespace CitizenFX.Core.Native
{
    public static class API
    {
        static readonly HashSet<string> loaded = new HashSet<string>();

        static Ped Ped(int handle) => Host.Peds.Find(ped => ped.Handle == handle);

        /// <summary>
        /// This always gives this fixed name, while FiveM gives the name of the resource the
        /// calling script belongs to.
        /// </summary>
        public static string GetCurrentResourceName() => "KiloImmersiveTackle";

        /// <summary>
        /// resourceName is ignored here and the file is read from Host.ResourcePath; FiveM reads it
        /// from the named resource's folder.
        /// </summary>
        public static string LoadResourceFile(string resourceName, string fileName)
        {
            string path = Path.Combine(Host.ResourcePath, fileName);
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>
        /// restricted is ignored here, so anyone can run the command, while FiveM limits restricted
        /// commands to players with permission.
        /// </summary>
        public static void RegisterCommand(string commandName, Delegate handler, bool restricted) => Host.Current.Commands[commandName] = handler;

        public static void RegisterKeyMapping(string commandName, string description, string inputMapper, string key)
        {
            Host.Current.KeyMappings[key] = commandName;
            Host.Log($"key {key} ({inputMapper}) runs {commandName}: {description}");
        }

        public static float GetEntitySpeed(int entity) => Ped(entity).Speed;

        /// <summary>
        /// Loading completes at once here, while in the game a dictionary or set can take several
        /// frames before HasAnimDictLoaded or HasAnimSetLoaded reports it loaded.
        /// </summary>
        public static void RequestAnimDict(string animDict) => loaded.Add(animDict);
        public static bool HasAnimDictLoaded(string animDict) => loaded.Contains(animDict);
        public static void RequestAnimSet(string animSet) => loaded.Add(animSet);
        public static bool HasAnimSetLoaded(string animSet) => loaded.Contains(animSet);

        public static void SetEntityNoCollisionEntity(int entity, int other, bool thisFrameOnly) => Ped(entity).NoCollision.Add(Ped(other));

        /// <summary>
        /// This only records the dictionary and name, while the game also places and turns the ped
        /// by the given position and rotation and applies the blend, duration and flags.
        /// </summary>
        public static void TaskPlayAnimAdvanced(int ped, string animDict, string animName, float posX, float posY, float posZ,
            float rotX, float rotY, float rotZ, float blendIn, float blendOut, int duration, int flags, float startTime, int p14, int p15)
        {
            Ped(ped).Animation = $"{animDict}/{animName}";
            Host.Log($"ped {ped} plays {animDict}/{animName} for {duration} ms");
        }

        /// <summary>
        /// This only records parent, offset and rotation, and the child's Position stays unchanged,
        /// while the game pins the child to the given bone and moves it with the parent.
        /// </summary>
        public static void AttachEntityToEntity(int entity, int parent, int bone, float x, float y, float z,
            float rotX, float rotY, float rotZ, bool p9, bool softPinning, bool collision, bool isPed, int vertex, bool fixedRot)
        {
            Ped child = Ped(entity);
            (child.AttachedTo, child.AttachOffset, child.AttachRotation) = (Ped(parent), new Vector3(x, y, z), new Vector3(rotX, rotY, rotZ));
            Host.Log($"ped {entity} attached to ped {parent} at {child.AttachOffset}, rotation {child.AttachRotation}");
        }

        public static int NetworkGetPlayerIndexFromPed(int ped) => Host.Players.FindIndex(player => player.Character.Handle == ped);

        public static int PlayerId() => Host.Current.Player.Handle;

        public static void SetPlayerStamina(int player, float stamina)
        {
            Host.Players[player].Stamina = stamina;
            Host.Log($"player {player} stamina set to {stamina}");
        }
    }
}
