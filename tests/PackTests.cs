/*
 * Copies the installed game tree into a fresh temporary game root for each test. It then runs the
 * game as a child process, feeds it scripted commands on standard input, and checks the mod
 * control file that the pack button writes. The constructor copy must finish before Play runs.
 * Dispose deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;
using Xunit;

namespace KerbalTogether.Tests
{
    /// <summary>The installed game, started as a player starts it, in a KSP root of its own.</summary>
    public sealed class PackTests : IDisposable
    {
        /// <summary>
        /// A separate root for each test instance keeps edits, such as deleting a mod folder, away
        /// from the installed copy and away from other tests.
        /// </summary>
        readonly string root = Directory.CreateTempSubdirectory("ksp").FullName;

        public PackTests()
        {
            foreach (var file in Directory.GetFiles(Session.Installed, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(root, Path.GetRelativePath(Session.Installed, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(file, target);
            }
        }

        string Play(string actions)
        {
            // Runs the copied game assembly through dotnet as the player Alice, with standard
            // input and output redirected.
            using var game = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(root, "KspGame.dll"), "-player", "Alice" }) { RedirectStandardInput = true, RedirectStandardOutput = true });
            // Appends quit and closes input, so the game exits and ReadToEnd can return all of its
            // output.
            game.StandardInput.Write(actions + "\nquit\n"); game.StandardInput.Close();
            return game.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void PrepareWritesTheModControlFileOrAsksForLuna()
        {
            Assert.Contains("Pack prepared using loaded parts/resources.", Play("click Prepare mod pack (loaded parts + resources)"));
            // Maps each Plugin element's Path attribute to its Sha256 attribute. ToDictionary
            // throws on a duplicate path.
            var plugins = XDocument.Load(Path.Combine(root, "LMPModControl.xml")).Root.Elements("Plugin").ToDictionary(e => e.Attribute("Path").Value, e => e.Attribute("Sha256").Value);
            Assert.Equal(new[] { "KerbalTogether/Plugins/0Harmony.dll", "KerbalTogether/Plugins/KerbalTogether.dll", "LunaMultiplayer/Plugins/LmpClient.dll", "ModStandIns/Plugins/ModStandIns.dll" }, plugins.Keys);
            // The recorded hash must be the uppercase hex SHA-256 of the plugin file as it sits in
            // this root.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, "GameData", "KerbalTogether", "Plugins", "KerbalTogether.dll")))), plugins["KerbalTogether/Plugins/KerbalTogether.dll"]);
            // Removing the multiplayer mod's folder makes the same button refuse and ask for the
            // mods to be installed.
            Directory.Delete(Path.Combine(root, "GameData", "LunaMultiplayer"), true);
            Assert.Contains("Install Luna Multiplayer 0.29.2 and Harmony through CKAN, then restart KSP.", Play("click Prepare mod pack (loaded parts + resources)"));
        }

        public void Dispose() => Directory.Delete(root, true);
    }
}
