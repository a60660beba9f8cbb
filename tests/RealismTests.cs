/*
 * Integration tests showing that each realism mod's state crosses between players as compatibility
 * packets. They also check that callbacks with side effects run only for the player who owns the
 * vessel or writes global state. Most tests start with BobFlies, where the peer takes the update
 * lock on Probe before this game joins, so this game begins as a follower. State is then pushed
 * with Peer.Send and awaited with Until, which advances game frames. The last test uses
 * FlyBesideBob instead and checks the exchange of IVA poses in both directions.
 */
using System;
using System.Linq;
using KerbalTogether.Core;
using LmpClient.Systems.Lock;
using Xunit;

namespace KerbalTogether.Tests
{
    public sealed class RealismTests : Session
    {
        /// <summary>
        /// The vessel id the peer locks, and the key the tests look up in Kerbalism's vessel
        /// database.
        /// </summary>
        static readonly Guid Probe = Guid.Parse("9667d176-fab5-99da-68ee-2530ea43ddc3");

        /// <summary>Bob leads and flies Probe; then this game flies Probe too.</summary>
        Peer BobFlies(string modules)
        {
            Host();
            var bob = new Peer(Port, "Bob");
            // The lock is taken before Join, so the update lock already belongs to Bob when this
            // game arrives.
            bob.Lock(Probe);
            Join();
            Game.Act("flight Probe " + modules);
            // The peer's epoch reaching 2 means it has heard a second CapabilityAccept, which
            // happens after this game has negotiated.
            Until(() => LockSystem.LockQuery.GetUpdateLockOwner(Probe) == "Bob" && bob.Epoch == 2);
            return bob;
        }

        [Fact]
        public void CallbacksRunOnlyWhereThisPlayerOwnsOrLeads()
        {
            var bob = BobFlies("ModuleFuelTanks ModuleEnginesRF");
            var tanks = Module<RealFuels.Tanks.ModuleFuelTanks>(); var engine = Module<RealFuels.ModuleEnginesRF>();
            var center = Scenario<RP0.SpaceCenterManagement>(); var crew = Scenario<RP0.CrewHandler>();
            double storm = KERBALISM.Storm.elapsed, supplies = KERBALISM.DB.vessels[Probe].supplies;
            // As a follower, setting utilization to 50 must not resize the tanks, and the
            // following three seconds must leave all six values untouched.
            Game.Act("set ModuleFuelTanks utilization 50");
            Run(3);
            Assert.Equal(1000, tanks.totalVolume); Assert.Equal(1, engine.ullageSet.stability);
            Assert.Equal(0, center.buildProgress); Assert.Equal(0, crew.trainingProgress);
            Assert.Equal(storm, KERBALISM.Storm.elapsed); Assert.Equal(supplies, KERBALISM.DB.vessels[Probe].supplies);
            // Closing the peer's connection leaves this game alone. The wait lasts until it is
            // both the global writer and the owner of Probe.
            bob.Dispose();
            Until(() => GenericCompatibilityLayer.IsGlobalWriter && GenericCompatibilityLayer.OwnsVessel(Probe));
            Run(1);
            // Now that this game owns the vessel, the earlier 50 percent utilization takes effect
            // and halves the volume from 1000 to 500, and every owner-only callback advances.
            Assert.Equal(500, tanks.totalVolume); Assert.True(engine.ullageSet.stability < 1);
            Assert.True(center.buildProgress > 0); Assert.True(crew.trainingProgress > 0);
            Assert.True(KERBALISM.Storm.elapsed > storm); Assert.True(KERBALISM.DB.vessels[Probe].supplies < supplies);
        }

        [Fact]
        public void RealFuelsConfigurationTanksAndUllageArrive()
        {
            using var bob = BobFlies("ModuleEngineConfigs ModuleEnginesRF ModuleFuelTanks");
            var configs = Module<RealFuels.ModuleEngineConfigs>(); var engine = Module<RealFuels.ModuleEnginesRF>(); var tanks = Module<RealFuels.Tanks.ModuleFuelTanks>();
            // The three snapshots target different module slots, so sequences 1, 2 and 3 don't
            // compete with each other.
            bob.Send(CompatibilityKind.SimulationState, configs, 1, Node("", "configuration", "LR87-AJ-5", "techLevel", "2", "activePatchName", ""));
            // Ullage state travels as a child node named Ullage rather than as a top-level value.
            var ullage = new SavedNode { Children = { Node("Ullage", "stability", "0.25") } };
            bob.Send(CompatibilityKind.SimulationState, engine, 2, ullage);
            var tankState = Node("", "type", "Default", "volume", "1000", "totalVolume", "500", "utilization", "50");
            // Each tank travels as its own TANK child, named by its resource, under the tank
            // module's top-level values.
            tankState.Children.Add(Node("TANK", "name", "Kerosene", "amount", "123", "maxAmount", "250"));
            bob.Send(CompatibilityKind.SimulationState, tanks, 3, tankState);
            // Waits until all three snapshots have applied, then checks the fields the wait did
            // not cover.
            Until(() => engine.activeConfiguration == "LR87-AJ-5" && engine.ullageSet.stability == 0.25 && tanks.tanksDict["Kerosene"].amount == 123);
            Assert.Equal(2, configs.techLevel);
            Assert.Equal(50, tanks.utilization); Assert.Equal(250, tanks.tanksDict["Kerosene"].maxAmount);
        }

        [Fact]
        public void RealAntennasTargetIsSetAndCleared()
        {
            using var bob = BobFlies("ModuleRealAntenna");
            var antenna = Module<RealAntennas.ModuleRealAntenna>();
            // The snapshot carries $targetPresent as a value beside a TARGET child that names the
            // target. The later snapshot with False and no child must clear the target.
            var targeted = Node("", "TxPower", "40", "$targetPresent", "True");
            targeted.Children.Add(Node("TARGET", "name", "Moon"));
            bob.Send(CompatibilityKind.SimulationState, antenna, 1, targeted);
            Until(() => antenna.Target?.name == "Moon");
            Assert.Equal(40, antenna.RAAntenna.TxPower);
            bob.Send(CompatibilityKind.SimulationState, antenna, 2, Node("", "TxPower", "40", "$targetPresent", "False"));
            Until(() => antenna.Target == null);
        }

        [Fact]
        public void RP0SpaceCenterOfTheLeaderLoadsAndRelinks()
        {
            using var bob = BobFlies("");
            var center = Scenario<RP0.SpaceCenterManagement>();
            // Epoch and sequence are set equal, so a snapshot built with a smaller argument is
            // older on both counts.
            CompatibilityPacket Snapshot(long epoch, string site) => new CompatibilityPacket { Kind = CompatibilityKind.ScenarioState, ModuleType = "ModStandIns:RP0.SpaceCenterManagement", Epoch = epoch, Sequence = epoch, State = Node("SpaceCenterManagement", "activeKSC", site, "buildProgress", "5", "launchComplexes", "3") };
            bob.Send(Snapshot(2, "Kourou"));
            Until(() => center.ActiveSC == "Kourou");
            Assert.Equal(3, RP0.LCEfficiency.LinkedComplexes); Assert.Equal(5, center.buildProgress);
            // Epoch 1 is older than the applied epoch 2, so after a second the site must still be
            // Kourou.
            bob.Send(Snapshot(1, "Baikonur"));
            Run(1);
            Assert.Equal("Kourou", center.activeKSC);
        }

        [Fact]
        public void KerbalismMergesGlobalDataAndCarriesVesselDatabases()
        {
            var bob = BobFlies("");
            // Local-only data, the UI panel and a kerbal record, must survive the merge of the
            // scenario snapshot below.
            KERBALISM.DB.uiPanel = "crew"; KERBALISM.DB.Kerbal("Valentina Kerman");
            // The snapshot carries only the storm value. The merge keeps the local panel, vessels
            // and kerbals.
            bob.Send(new CompatibilityPacket { Kind = CompatibilityKind.ScenarioState, ModuleType = "ModStandIns:KERBALISM.Kerbalism", Epoch = 2, Sequence = 1, State = Node("Kerbalism", "storm", "500") });
            Until(() => KERBALISM.Storm.elapsed == 500);
            Assert.Equal("crew", KERBALISM.DB.uiPanel); Assert.Contains(Probe, KERBALISM.DB.vessels.Keys); Assert.Contains("Valentina Kerman", KERBALISM.DB.kerbals.Keys);
            // The database packet has a child named by the vessel id and a kerbals child. The test
            // expects "Jebediah___Kerman" to arrive as the kerbal "Jebediah Kerman".
            var database = new SavedNode { Name = "KerbalismVessel", Children = { Node(Probe.ToString(), "supplies", "42"), new SavedNode { Name = "kerbals", Children = { Node("Jebediah___Kerman", "stress", "0.5") } } } };
            bob.Send(new CompatibilityPacket { Kind = CompatibilityKind.VesselModuleState, Vessel = Probe, ModuleType = "KERBALISM:DB", Sequence = 2, State = database });
            Until(() => KERBALISM.DB.vessels[Probe].supplies == 42 && KERBALISM.DB.kerbals["Jebediah Kerman"].stress == 0.5);
            bob.Dispose();
            Until(() => GenericCompatibilityLayer.IsGlobalWriter && GenericCompatibilityLayer.OwnsVessel(Probe));
            // A player who joins after this game becomes the writer receives the vessel database
            // as a VesselModuleState packet with both children. The scenario packet arrives with
            // no children, so vessel data travels only in the database packet.
            using var carol = new Peer(Port, "Carol");
            var sent = carol.Next(p => p.ModuleType == "KERBALISM:DB");
            Assert.Equal(CompatibilityKind.VesselModuleState, sent.Kind);
            Assert.Equal(new[] { Probe.ToString(), "kerbals" }, sent.State.Children.Select(c => c.Name));
            var scenario = carol.Next(p => p.ModuleType == "ModStandIns:KERBALISM.Kerbalism");
            Assert.Empty(scenario.State.Children);
        }

        [Fact]
        public void RealismOverhaulDescentModeReachesTheShifter()
        {
            using var bob = BobFlies("AdjustableCoMShifter");
            var shifter = Module<RealismOverhaul.AdjustableCoMShifter>();
            // Only IsDescentMode is sent. The shifter's Update sees it differ from the mode it
            // last applied and sets CoMOffset to -0.5.
            bob.Send(CompatibilityKind.SimulationState, shifter, 1, Node("", "IsDescentMode", "True"));
            Until(() => shifter.CoMOffset == -0.5f);
        }

        [Fact]
        public void FreeIvaPosesComeAndGoAndARejectReturnsTheKerbalToItsSeat()
        {
            using var bob = FlyBesideBob("");
            // Matches Iva packets whose state reads as a pose with the given Active flag.
            bool Pose(CompatibilityPacket packet, bool active) => packet.Kind == CompatibilityKind.Iva && IvaPose.TryRead(packet, out var pose) && pose.Active == active;
            Game.Act("iva Jebediah Kerman");
            // An active pose goes out unreliably. The inactive pose sent on reseating goes out
            // reliably.
            Assert.NotNull(bob.Next(p => Pose(p, true))); Assert.False(bob.Reliable);
            Game.Act("seat");
            Assert.NotNull(bob.Next(p => Pose(p, false))); Assert.True(bob.Reliable);
            var cabin = FlightGlobals.ActiveVessel.parts[0];
            // Sends the peer's pose for Jebediah in the active vessel's first part.
            void Walk(long sequence, bool active) => bob.Send(new CompatibilityPacket { Kind = CompatibilityKind.Iva, Vessel = Probe, Part = cabin.flightID, Sequence = sequence, State = new IvaPose { Active = active, Kerbal = "Jebediah Kerman", Qw = 1 }.Save() });
            Walk(1, true);
            Until(() => Game.Act("show").Contains("INTERIOR Jebediah Kerman, KerbalTogether IVA Bob"));
            // After 3.5 seconds without a pose, the peer's figure must be gone from the interior.
            Run(3.5f);
            Assert.DoesNotContain("KerbalTogether IVA Bob", Game.Act("show"));
            // Sequence 2 is newer than the last seen 1, so it is accepted after expiry. An
            // inactive pose removes the figure at once.
            Walk(2, true);
            Until(() => Game.Act("show").Contains("KerbalTogether IVA Bob"));
            Walk(3, false);
            Run(1);
            Assert.DoesNotContain("KerbalTogether IVA Bob", Game.Act("show"));
            Walk(4, true);
            Run(1);
            // The peer is walking as Jebediah, so this game's IVA request is rejected. The kerbal
            // stays buckled with no active kerbal, and no active pose is sent within two seconds.
            Game.Act("iva Jebediah Kerman");
            Until(() => GenericCompatibilityLayer.Status == "Jebediah Kerman is already walking around in Bob's IVA.");
            var addon = FreeIva.KerbalIvaAddon.Instance;
            Assert.True(addon.buckled); Assert.Null(addon.ActiveKerbal);
            Assert.Null(bob.Next(p => Pose(p, true), 2));
        }
    }
}
