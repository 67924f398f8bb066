using System;
using System.Diagnostics;
using System.Threading;
using Example;
using Photon.Pun;
using UnityEngine;

// dotnet run --project example -- [--config DIR] [--host PORT | --join PORT] [--frames N]
string configDirectory = "config";
int hostPort = 0, joinPort = 0, frames = 100000;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--config": configDirectory = args[i + 1]; break;
        case "--host": hostPort = int.Parse(args[i + 1]); break;
        case "--join": joinPort = int.Parse(args[i + 1]); break;
        case "--frames": frames = int.Parse(args[i + 1]); break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}

var host = new Host(configDirectory, true);
var clock = Stopwatch.StartNew();
int frame = 0;

// A room paces frames to the clock, so both processes keep time; single player runs at once.
void Step()
{
    host.Step();
    frame++;
    if (PhotonNetwork.InRoom)
    {
        int ahead = (int)(frame * Engine.FrameSeconds * 1000f - clock.ElapsedMilliseconds);
        if (ahead > 0)
        {
            Thread.Sleep(ahead);
        }
    }
}

if (hostPort > 0)
{
    PhotonNetwork.HostLocalRoom(hostPort);
    Console.WriteLine("[room] hosting on 127.0.0.1:" + hostPort + ", waiting for a player");
    while (PhotonNetwork.PlayerList.Length < 2)
    {
        Step();
    }
}
else if (joinPort > 0)
{
    PhotonNetwork.JoinLocalRoom(joinPort);
    Console.WriteLine("[room] joined 127.0.0.1:" + joinPort);
}

host.StartRun(1);
while (frame < frames && !host.LevelAfterBossBegun)
{
    Step();
}

// The master's last level change reaches the client a moment later.
for (int i = 0; i < 30 && hostPort > 0; i++)
{
    Step();
}

return 0;
