// Plays FiveM's part on the stand-in runtime (stubs/CitizenFX.Core): starts the resource's scripts as
// FiveM would, places two players and an AI ped, and has the first player run and press the tackle key.
using CitizenFX.Core;

Host.Start(typeof(Tackle_server.Server).Assembly);
Player tackler = Host.Connect(new Vector3(0, 0, 0), 0);
Player victim = Host.Connect(new Vector3(20, 1, 0), 180);
foreach (Player player in new[] { tackler, victim })
    Host.Start(typeof(KiloImmersiveTackle.Tackle).Assembly, player);
Host.AddPed(new Vector3(0, 1.5f, 0), 180);

System.Console.WriteLine("Player 0 runs at 6 m/s and presses h beside the AI ped (ped 3).");
tackler.Character.Speed = 6;
Host.PressKey(tackler, "h");
Host.Advance(4000);

System.Console.WriteLine("Player 0 runs on and presses h beside player 1 (ped 2).");
tackler.Character.Position = new Vector3(20, 0, 0);
Host.PressKey(tackler, "h");
Host.Advance(4000);
