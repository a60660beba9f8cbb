/*
 * Integration tests of the multiplayer window and the session flow: the menu button, the
 * compatibility catalog, the host and join buttons, negotiation, and how owners publish and
 * followers apply snapshots. ProbeCore and Gimbal are part modules the game discovers, so they
 * show up in the catalog and the snapshot tests. Gimbal's Vector3 field is the case that has no
 * scalar handling. Every test builds on Session's in-process game, host process and Peer helpers.
 */
using System;
using System.IO;
using System.Linq;
using KerbalTogether.Core;
using LmpClient;
using Xunit;

namespace KerbalTogether.Tests
{
    /// <summary>A mod's part module with scalar state.</summary>
    public class ProbeCore : PartModule
    {
        /// <summary>
        /// A persistent int, which the catalog counts as a scalar field.
        /// </summary>
        [KSPField(isPersistant = true)] public int mode;
    }

    /// <summary>A mod's part module with state that is no scalar.</summary>
    public class Gimbal : PartModule
    {
        [KSPField(isPersistant = true)] public float limit;
        /// <summary>
        /// PersistentScalar refuses Vector3, so the catalog lists this field as uncovered.
        /// </summary>
        [KSPField(isPersistant = true)] public UnityEngine.Vector3 trim;
    }

    public sealed class SessionTests : Session
    {
        string Screen => Game.Act("screen");

        [Fact]
        public void MenuButtonTogglesTheWindow()
        {
            Assert.Contains("[Join address]", Screen);
            // The first click hides the main screen's join button, and the second click shows the
            // window.
            Assert.DoesNotContain("[Join address]", Game.Act("click Kerbal Together"));
            var window = Game.Act("click Kerbal Together");
            // Each expected line must end with a newline, including the current status text of
            // both layers.
            foreach (var shown in new[] { "[Prepare mod pack (loaded parts + resources)]", "[Host / pack diagnostics]", "(1) 127.0.0.1", "(2) 8800", "(3) ", "[Join my hosted game]", "Prepare the pack after KSP finishes loading, then host.", GenericCompatibilityLayer.Status, FreeIvaPeerSync.Status })
                Assert.Contains(shown + "\n", window);
        }

        [Fact]
        public void CatalogNamesEachModuleAndItsUncoveredFields()
        {
            var catalog = File.ReadAllLines(Path.Combine(Root, "GameData", "KerbalTogether", "PluginData", "runtime-compatibility.txt"));
            Assert.Contains("KerbalTogether.Tests.ProbeCore: 1 scalar fields; 0 fields need non-scalar handling.", catalog);
            Assert.Contains("KerbalTogether.Tests.Gimbal: 1 scalar fields; 1 fields need non-scalar handling.", catalog);
            Assert.Contains("  Uncovered: trim (UnityEngine.Vector3)", catalog);
            Assert.Contains("RP0.CrewHandler: generic saved-node scenario snapshots + single-writer callbacks (experimental).", catalog);
            Assert.Contains("Generic layer: 7 field schemas, 3 scenario schemas discovered.\n", Screen);
        }

        [Fact]
        public void HostButtonStartsTheHostOrSaysToInstallIt()
        {
            // Without the host executable in the root, the button asks for it to be installed.
            // After the copy, it opens the host.
            Assert.Contains("Install KerbalTogether.Host.exe", Game.Act("click Host / pack diagnostics"));
            foreach (var file in Directory.GetFiles(Installed, "KerbalTogether.Host*")) File.Copy(file, Path.Combine(Root, Path.GetFileName(file)));
            Assert.Contains("Hosting window opened.", Game.Act("click Host / pack diagnostics"));
            var session = Path.Combine(Root, "GameData", "KerbalTogether", "PluginData", "session.xml");
            Until(() => File.Exists(session));
            System.Threading.Thread.Sleep(200);
            // The process id comes from session.xml. The test kills that process itself, because
            // Dispose only kills a host started through Host.
            using var host = System.Diagnostics.Process.GetProcessById(int.Parse(System.Xml.Linq.XDocument.Load(session).Root.Element("ProcessId").Value));
            host.Kill();
        }

        [Fact]
        public void JoinMyHostedGameUsesTheSessionAndThePassword()
        {
            Host("secret");
            Game.Act("type 3 secret");
            Game.Act("click Join my hosted game");
            Until(() => MainSystem.NetworkState == ClientState.Running);
            var session = Path.Combine(Root, "GameData", "KerbalTogether", "PluginData", "session.xml");
            // Replacing every "true" with "false" makes the session read as not hosting, so the
            // button refuses.
            File.WriteAllText(session, File.ReadAllText(session).Replace("true", "false"));
            Assert.Contains("Start hosting first.\n", Game.Act("click Join my hosted game"));
        }

        [Fact]
        public void JoinAddressNeedsAPortAndConnects()
        {
            Host();
            // 65536 is one above the largest port, so Join refuses it.
            Game.Act("type 2 65536");
            Assert.Contains("Port must be 1–65535.\n", Game.Act("click Join address"));
            // A bracketed address literal is accepted as the address.
            Game.Act("type 1 [127.0.0.1]");
            Join();
            Assert.Equal(ClientState.Running, MainSystem.NetworkState);
        }

        [Fact]
        public void NegotiationActivatesTheLayerAndAnotherWorldIsRefused()
        {
            Host();
            // Bob's profile names a mod this game lacks. Joining then fails with a status naming
            // Bob, the connection drops, and the layer stays off. After Bob leaves, this game
            // joins alone and writes global state.
            using (var bob = new Peer(Port, "Bob", Node("WorldProfile", "Unknown.Mod", "1.0")))
            {
                Assert.NotNull(bob.Next(p => p.Kind == CompatibilityKind.CapabilityAccept));
                Game.Act("type 2 " + Port); Game.Act("click Join address");
                Until(() => GenericCompatibilityLayer.Status.Contains("differ from Bob's"));
                Until(() => MainSystem.NetworkState == ClientState.Disconnected);
                Assert.False(GenericCompatibilityLayer.Active);
            }
            Join();
            Assert.Contains("Layer active: 7 part schemas; realism adapters automatic; global writer Alice; other scenarios opt-in.\n", Screen);
        }

        [Fact]
        public void OwnerPublishesChangedFieldsAndHoldsUnchangedOnes()
        {
            using var bob = FlyBesideBob("ProbeCore");
            Game.Act("set ProbeCore mode 4");
            // The owner publishes the change with its own name as Owner.
            var sent = bob.Next(p => p.Kind == CompatibilityKind.SimulationState && StateTree.Value(p.State, "mode") == "4");
            Assert.Equal("Alice", sent.Owner);
            // The unchanged slot is not sent again for about nine seconds, but it is sent again
            // within the next four.
            Assert.Null(bob.Next(p => p.Key == sent.Key, 9));
            Assert.NotNull(bob.Next(p => p.Key == sent.Key, 4));
        }

        [Fact]
        public void OwnersSnapshotsApplyAndOthersAreDropped()
        {
            Host();
            using var bob = new Peer(Port, "Bob");
            // Bob reaches epoch 1 alone. Carol joins next and Bob takes the lock. Once this game
            // joins, all three are at epoch 3 with Bob owning the vessel.
            Until(() => bob.Epoch == 1);
            using var carol = new Peer(Port, "Carol");
            bob.Lock(Guid.Parse("9667d176-fab5-99da-68ee-2530ea43ddc3"));
            Join();
            Game.Act("flight Probe ProbeCore");
            var core = Module<ProbeCore>();
            Until(() => GenericCompatibilityLayer.OwnsVessel(core.vessel.id) == false && LmpClient.Systems.Lock.LockSystem.LockQuery.GetUpdateLockOwner(core.vessel.id) == "Bob" && bob.Epoch == 3 && carol.Epoch == 3);
            bob.Send(CompatibilityKind.SimulationState, core, 1, Node("", "mode", "7"));
            Until(() => core.mode == 7);
            // Carol does not own the vessel, and Bob's repeated sequence 1 is no longer fresh, so
            // both snapshots are dropped and mode stays 7.
            carol.Send(CompatibilityKind.SimulationState, core, 2, Node("", "mode", "9"));
            bob.Send(CompatibilityKind.SimulationState, core, 1, Node("", "mode", "8"));
            Run(2);
            Assert.Equal(7, core.mode);
            var crew = Scenario<RP0.CrewHandler>();
            bob.Send(new CompatibilityPacket { Kind = CompatibilityKind.ScenarioState, ModuleType = "ModStandIns:RP0.CrewHandler", Epoch = 3, Sequence = 2, State = Node("", "trainingProgress", "42") });
            Until(() => crew.trainingProgress == 42);
            // Carol's newer sequence is still dropped, because she is not the global writer.
            carol.Send(new CompatibilityPacket { Kind = CompatibilityKind.ScenarioState, ModuleType = "ModStandIns:RP0.CrewHandler", Epoch = 3, Sequence = 3, State = Node("", "trainingProgress", "99") });
            Run(2);
            Assert.Equal(42, crew.trainingProgress);
        }

        [Fact]
        public void LunaStoppingResetsTheSession()
        {
            Host(); Join();
            using var bob = new Peer(Port, "Bob");
            Until(() => bob.Epoch == 2);
            Assert.True(GenericCompatibilityLayer.IsGlobalWriter);
            // After the disconnect, the layer goes inactive and the host renegotiates Bob to epoch
            // 3. When this game rejoins, Bob, who stayed, is the global writer.
            LmpClient.Network.NetworkConnection.Disconnect("test");
            Until(() => !GenericCompatibilityLayer.Active && bob.Epoch == 3);
            Join();
            Assert.False(GenericCompatibilityLayer.IsGlobalWriter);
            Assert.Contains("global writer Bob", GenericCompatibilityLayer.Status);
        }
    }
}
