// The player's side of the game, through the game's start in stubs/: hosts a session, or with
// --client joins a host in this process, then reads lines from standard input until they end.
using System;
using System.Linq;
using OrbitalPawnshop;
using Unity.Netcode;

bool client = args.Contains("--client");
using GameSession session = client ? GameSession.Join(typeof(Plugin).Assembly) : GameSession.StartHost(typeof(Plugin).Assembly);
Console.WriteLine(client ? "Joined the host's ship as a client." : "Hosting a ship.");

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] w = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    try
    {
        switch (w.Length > 0 ? w[0] : "")
        {
            case ":scrap":
            case ":outside":
                session.Place<GrabbableObject>(int.Parse(w[1]), w[2], w[0] == ":scrap");
                break;
            case ":land":
            case ":orbit":
                session.Round.inShipPhase = w[0] == ":orbit";
                break;
            case ":leave":
                session.WalkAway();
                break;
            case ":set":
                session.SetConfig(w[1], w.Length > 2 ? w[2] : "");
                break;
            case ":status":
                Console.WriteLine($"Credits: ${session.Terminal.groupCredits}. Quota fulfilled: ${session.TimeOfDay.quotaFulfilled} of ${session.TimeOfDay.profitQuota}.");
                break;
            default:
                session.Type(line);
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Can't do '{line}': {ex.Message}");
    }
    session.Tick();
}
while (NetworkManager.HasQueuedMessages) session.Tick();
