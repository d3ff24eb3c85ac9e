using System;
using System.IO;
using TowTunerExample;
using UnityEngine;
using Xunit;

// The engine stand-in is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test starts a fresh level through the example's host. The plug-in is loaded once, as
    /// BepInEx would, on the settings that the prototype left behind.
    /// </summary>
    static class World
    {
        internal const string Config = "BepInEx/config/modder.repotowtuner.cfg";

        static World()
        {
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText(Config, "[Vehicle]\nDefaultSpeedLimit = 20\nDefaultBoostEnabled = false\n\n[Migration]\nDashboardDefaults = 0\n");
        }

        internal static Host Start() => new Host();

        /// <summary>Runs the example's commands and returns what was printed.</summary>
        internal static string Run(this Host host, params string[] commands)
        {
            StringWriter output = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(output);
            try { foreach (string command in commands) host.Command(command); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        internal static float Speed(this Host host)
        {
            Vector3 v = host.Scooter.rb.velocity; return new Vector3(v.x, 0f, v.z).magnitude;
        }
    }
}
