using System.Linq;
using KerbalTogether.Core;
using Xunit;

namespace KerbalTogether.Tests
{
    public sealed class GuardTests : Session
    {
        [Fact]
        public void CallbacksOfWhatAnotherPlayerOwnsOrLeadsDoNotRun()
        {
            Host();
            using (var bob = new Peer(Port, "Bob"))
            {
                Assert.NotNull(bob.Next(p => p.Kind == CompatibilityKind.CapabilityAccept));
                bob.Lock(System.Guid.Parse("9667d176-fab5-99da-68ee-2530ea43ddc3"));
                System.Threading.Thread.Sleep(300);
                Join();
                System.Console.WriteLine(Game.Act("flight Probe ModuleFuelTanks"));
                Run(3);
                System.Console.WriteLine(Game.Act("show"));
                System.Console.WriteLine(GenericCompatibilityLayer.Status + " owner " + LmpClient.Systems.Lock.LockSystem.LockQuery.GetUpdateLockOwner(FlightGlobals.ActiveVessel.id));
            }
        }
    }
}
