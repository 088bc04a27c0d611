/*
 * Client-side tackle for the local player. Startup reads config.json and binds a key to a command.
 * When the key is pressed while the player is moving fast enough, the nearest eligible ped is
 * found and the animation dictionary is loaded. Both peds then play paired clips while the victim
 * is attached to the player, and after a fixed wait the victim is detached and ragdolled. When the
 * victim is another player, the server relays the attachment to that player's client, which runs
 * SyncedAnim. The config, waspersistent and nocollisionPeds are shared between these steps.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using static CitizenFX.Core.Native.API;
using System.Collections.Generic;

namespace KiloImmersiveTackle
{
    public class Tackle : BaseScript
    {
        /// <summary>
        /// tackleLib is the dictionary that TacklePed and SyncedAnim pass together with the clip
        /// names below.
        /// </summary>
        private string tackleLib = "missmic2ig_11",
            tackleAnim = "mic_2_ig_11_intro_goon",
            tackleVictimAnim = "mic_2_ig_11_intro_p_one",
            tackleHoldSet = "mic_2_ig_11_winning_goon",
            tackleHoldSetVictim = "mic_2_ig_11_losing_p_one",
            getup = "mic_2_ig_11_a_goon";
        /// <summary>
        /// Replaced by GetConfig at startup and may then be null, so every read uses ?. and a
        /// fallback value.
        /// </summary>
        private JObject config = new JObject();
        /// <summary>
        /// Holds the victim's IsPersistent from before the tackle, so TacklePed can put it back
        /// when the tackle ends or is refused.
        /// </summary>
        private bool waspersistent = false;

        /// <summary>
        /// A ped's presence here keeps its RemoveCollisionForPed loop running, and removing it ends
        /// that loop.
        /// </summary>
        private List<Ped> nocollisionPeds = new List<Ped>();
        
        /// <summary>
        /// Startup is not awaited. The handler's parameter order must match the relay: victim
        /// netId, offset x y z, rotation x y z, then tackler netId.
        /// </summary>
        public Tackle()
        {
            Startup();

            EventHandlers["KiloTackle::TriggerAnimation"] += new Func<int, float, float, float, float,
                                                                    float, float, int, Task>(SyncedAnim);
        }
        /// <summary>
        /// Any exception while reading or parsing is logged and yields null, which callers have to
        /// handle.
        /// </summary>
        private JObject GetConfig()
        {
            JObject jObj = null;
            try
            {
                // Load json from config.json
                string jsonString = LoadResourceFile(GetCurrentResourceName(), "config.json");

                // Parses into a JObject.
                jObj = JObject.Parse(jsonString);
            }
            catch(Exception ex)
            {
                Debug.WriteLine($"[Kilo's Immersive Tackle] Error Occured while loading config.json! Err: {ex.Message}");
            }
            return jObj;
        }
        /// <summary>
        /// Makes the victim keep its task and ignore permanent events, so the world's reactions
        /// don't cut into the tackle clip.
        /// </summary>
        private async Task KeepTask(Ped ped)
        {
            ped.AlwaysKeepTask = true;
            ped.BlockPermanentEvents = true;
        }
        private async Task Startup()
        {
            config = GetConfig();

            RegisterCommand("-KiloTackle", new Action<int, List<object>, string>((source, args, raw) =>
            {
                float speed = GetEntitySpeed(Game.PlayerPed.Handle);
                // Entity speed is in metres per second, so standing or walking at 3 or less does
                // nothing.
                if (speed > 3f)
                {
                    // Process tackle since we are running and our hotkey was pressed.
                    ProcessTackle();
                }
            }), false);

            // If the config is null or the key is absent or empty, "h" is the default binding.
            string defaultkey = (string)config?["DefaultTackleKey"];
            if (string.IsNullOrEmpty(defaultkey)) defaultkey = "h";
            RegisterKeyMapping("-KiloTackle", "Tackle", "keyboard", defaultkey);
        }
        private async Task ProcessTackle()
        {
            Ped targetPed = GetClosestPed(Game.PlayerPed);
            // With no ped in range this returns before persistence is touched.
            if (targetPed == null) return;
            waspersistent = targetPed.IsPersistent;
            // Forced persistent so the game keeps the victim for the whole tackle, and TacklePed
            // restores the old value afterwards.
            targetPed.IsPersistent = true;

            await RequestAnimDict(tackleLib);

            //Process the tackling.
            await TacklePed(targetPed);
        }
        private async Task RequestAnimDict(string dict)
        {
            // Polls every 100 ms and returns only once the dictionary has loaded, so the clips can
            // play.
            API.RequestAnimDict(dict);
            while (!HasAnimDictLoaded(dict))
                await Delay(100);
        }
        private async Task RequestAnimSet(string set)
        {
            API.RequestAnimSet(set);
            while (!HasAnimSetLoaded(set))
                await Delay(100);
        }
        /// <summary>
        /// The squared distance is compared with buffer, so buffer is a squared value: a buffer of
        /// 4 waits until the entity is within 2 units.
        /// </summary>
        private async Task WaitUntilEntityIsAtPos(Entity ent, Vector3 pos, float buffer)
        {
            while (ent.Position.DistanceToSquared(pos) > buffer)
                await Delay(100);
        }
        private async Task RemoveCollisionForPed(Ped ped)
        {
            nocollisionPeds.Add(ped);
            while (nocollisionPeds.Contains(ped))
            {
                // Collision is disabled in both directions and renewed every frame by Delay(0) for
                // as long as the ped is listed.
                SetEntityNoCollisionEntity(Game.PlayerPed.Handle, ped.Handle, true);
                SetEntityNoCollisionEntity(ped.Handle, Game.PlayerPed.Handle, true);
                await Delay(0);
            }
        }
        private async Task TacklePed(Ped ped)
        {
            // Check if tackle on player is enabled
            if (!(bool)(config?["EnableOnPlayers"] ?? true) && ped.IsPlayer) { ped.IsPersistent = waspersistent; return; }

            // Check if tackle on ai is enabled
            if (!(bool)(config?["EnableOnAI"] ?? true) && !ped.IsPlayer) { ped.IsPersistent = waspersistent; return; }

            // Invincible only while attached; it is cleared at the end before the ragdoll.
            ped.IsInvincible = true;
            // The attach offset is relative to the tackler, whose own forward is always (0, 1, 0).
            Vector3 vec = new Vector3(0f, 1f, 0f);
            // One fifth of the forward unit vector gives (0, 0.2, 0), so the victim attaches just
            // in front of the tackler.
            Vector3 off = vec / 5;
            float newz;
            // The branch is chosen by the victim's yaw but applied to the player's. For example,
            // victim 90 and player 45 give newz 225, facing back at the tackler.
            if (ped.Rotation.Z > 180)
                newz = Game.PlayerPed.Rotation.Z - 180;
            else newz = Game.PlayerPed.Rotation.Z + 180;

            // Not awaited on purpose: the loop runs alongside the tackle, turning collision off
            // both ways every frame until the end of the tackle removes the ped from the list.
            RemoveCollisionForPed(ped);

            // Clears the tackler's tasks so the tackle clip is not queued behind a running one.
            Game.PlayerPed.Task.ClearAll();
            ped.Heading = newz;

            KeepTask(ped);
            if (ped.IsPlayer && (bool)(config?["KnockWindOutOfPlayerWhenKnocked"] ?? true))
            {
                // Only another player's client can move that player's ped, so the server relays
                // the same offsets and rotation to it, where SyncedAnim runs.
                TriggerServerEvent("KiloTackle::SyncAnimation", ped.NetworkId, off.X, off.Y, off.Z, // Entity NetworkId and Offsets
                                    Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, newz - Game.PlayerPed.Rotation.Z, // Rotations relative to the tackler
                                    Game.PlayerPed.NetworkId); // Other Entity Networkid
            }

            // Start the animations 
            ped.Task.ClearAllImmediately();
            await Delay(100);
            // The victim clip starts first, then the tackler's. Both last 3500 ms, close to the
            // 100 + 3400 ms wait that follows.
            TaskPlayAnimAdvanced(ped.Handle, tackleLib, tackleVictimAnim, ped.Position.X, ped.Position.Y, ped.Position.Z,
                ped.Rotation.X, ped.Rotation.Y, ped.Rotation.Z, 8f, 8f, 3500, 1, 0.08f, 0, 0);
            TaskPlayAnimAdvanced(Game.PlayerPed.Handle, tackleLib, tackleAnim, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y,
                Game.PlayerPed.Position.Z, Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, Game.PlayerPed.Rotation.Z,
                8f, 8f, 3500, 1, 0.08f, 0, 0);

            // Attach the ped's
            await Delay(100);
            // The relative yaw newz minus the player's yaw is ±180, or 180 in the earlier example
            // (225 − 45). The attach waits until both clips have started.
            AttachEntityToEntity(ped.Handle, Game.PlayerPed.Handle, -1, off.X, off.Y, off.Z,
                Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, newz - Game.PlayerPed.Rotation.Z, false, false, false, true,
                1, false);
            
            // Effects of tackle
            await Delay(3400);
            if (ped.IsPlayer && (bool)(config?["KnockWindOutOfPlayerWhenKnocked"] ?? true))
            {
                // The player index is derived from the victim's ped, so the stamina call targets
                // that player rather than the tackler.
                int index = NetworkGetPlayerIndexFromPed(ped.Handle);
                SetPlayerStamina(index, 0.1f);
            }

            ped.IsInvincible = false;

            ped.Detach();
            // Detaching must come before the 6000 ms ragdoll so the victim falls free of the
            // tackler.
            ped.Ragdoll(6000);
            TaskPlayAnimAdvanced(Game.PlayerPed.Handle, tackleLib, getup, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y,
                Game.PlayerPed.Position.Z, Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, Game.PlayerPed.Rotation.Z,
                8f, 8f, 3000, 1, 0.6f, 0, 0);
            // Ends the collision loop. Persistence is only cleared if the ped was not persistent
            // before, and the shared flag is reset for the next tackle.
            nocollisionPeds.Remove(ped);
            if (!waspersistent)
                ped.IsPersistent = false;
            waspersistent = false;
        }
        private async Task SyncedAnim(int netId, float x, float y, float z, float rotX, float rotY, float rotZ, int otherNetId)
        {
            // Every client receiving the event checks this, and only the victim's own client acts.
            // It mirrors TacklePed's timing: 100 ms, clip, 100 ms, attach to the tackler with the
            // relayed offsets and yaw, 3400 ms, then stamina, detach and ragdoll.
            if (Game.PlayerPed.NetworkId == netId)
            {
                Ped other = (Ped)Entity.FromNetworkId(otherNetId);
                Game.PlayerPed.Task.ClearAllImmediately();
                // Start the animations 
                await Delay(100);
                TaskPlayAnimAdvanced(Game.PlayerPed.Handle, tackleLib, tackleVictimAnim, Game.PlayerPed.Position.X, Game.PlayerPed.Position.Y, Game.PlayerPed.Position.Z,
                    Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, Game.PlayerPed.Rotation.Z, 8f, 8f, 3500, 1, 0.08f, 0, 0);
                // Attach the ped's
                await Delay(100);
                AttachEntityToEntity(Game.PlayerPed.Handle, other.Handle, -1, x, y, z,
                    Game.PlayerPed.Rotation.X, Game.PlayerPed.Rotation.Y, rotZ, false, false, false, true,
                    1, false);

                // Effects of tackle
                await Delay(3400);
                SetPlayerStamina(PlayerId(), 0.1f);
                Game.PlayerPed.Detach();
                Game.PlayerPed.Ragdoll(6000);
            }
        }
        /// <summary>
        /// Takes the sines of the heading plus two fixed angle offsets, converted from degrees to
        /// radians, and scales them by a fixed distance to get x and y offsets from perpPosition. Z
        /// is left unchanged.
        /// </summary>
        private static Vector3 GetCopFromBackAnimStartPosition(Vector3 perpPosition, float perpHeading)
        {
            float angleOffset = 68.20297f;
            float angle = perpHeading + angleOffset;
            double sinFirst = Math.Sin(angle * 0.017453292519943295);
            angleOffset = -21.802f;
            angle = perpHeading + angleOffset;
            double sinSecond = Math.Sin(angle * 0.017453292519943295);
            float distance = 3.5385f;
            float offsetX = (float)(distance * sinFirst);
            float offsetY = (float)(distance * sinSecond);
            return perpPosition + new Vector3(offsetX, offsetY, 0);
        }
        /// <summary>
        /// Dead, cuffed and in-vehicle peds are skipped, as is the local player, matched by
        /// NetworkId. The squared-distance limit of 5 means a radius of about 2.24 units.
        /// </summary>
        private Ped GetClosestPed(Ped ped)
        {
            Ped closest = null;
            foreach (Ped candidate in World.GetAllPeds())
            {
                if (candidate == null)
                {
                    continue;
                }
                if (candidate.IsDead)
                {
                    continue;
                }
                if (candidate.IsCuffed)
                {
                    continue;
                }
                if (candidate.IsInVehicle())
                {
                    continue;
                }
                if (candidate.NetworkId == Game.PlayerPed.NetworkId)
                {
                    continue;
                }
                if (candidate.Position.DistanceToSquared(Game.PlayerPed.Position) > 5f)
                {
                    continue;
                }
                // The first candidate in range seeds closest, so the comparison below can only
                // replace it with a nearer ped.
                if (closest == null) closest = candidate;
                if (candidate.Position.DistanceToSquared(Game.PlayerPed.Position) < 
                        closest.Position.DistanceToSquared(Game.PlayerPed.Position)) closest = candidate;
            }
            return closest;
        }
    }
}
