/*
 * A registered event handler takes each animation sync request and sends it, with its position,
 * rotation and both network ids, to every player.
 */
using CitizenFX.Core;
using System.Threading.Tasks;
using static CitizenFX.Core.Native.API;

namespace Tackle_server
{
    public class Server : BaseScript
    {
        public Server()
        {
            EventHandlers["KiloTackle::SyncAnimation"] += SyncAnimation;
        }

        private async Task SyncAnimation(int netId, float x, float y, float z, float rotX, float rotY, float rotZ, int copNetId)
        {
            foreach (Player player in Players)
            {
                // The player who raised the event gets it too, because the loop skips no one.
                TriggerClientEvent(player, "KiloTackle::TriggerAnimation", netId, x, y, z, rotX, rotY, rotZ, copNetId);
            }
        }
    }
}
