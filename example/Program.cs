using System;
using Photon.Pun;
using TowTunerExample;

// The start: BepInEx loads the plug-in, the game builds its level, then each line on standard
// input is a command (see README.md) that runs frames and prints the status line.
Host host = new Host();
Console.WriteLine($"Scooter view id {host.Scooter.GetComponent<PhotonView>().ViewID}, cart view id {host.Cart.GetComponent<PhotonView>().ViewID}");
for (string line = Console.ReadLine(); line != null; line = Console.ReadLine()) host.Command(line.Trim());
