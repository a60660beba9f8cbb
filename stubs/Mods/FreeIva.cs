// Stand-in for the FreeIVA mod, not FreeIVA: leaving the seat inside a part, as Kerbal Together and the game stand-in reach it.
namespace FreeIva
{
    public static class FreeIva
    {
        /// <summary>The part whose interior the unbuckled kerbal is in.</summary>
        public static Part CurrentPart { get; set; }
    }

    public class KerbalIva
    {
        public bool WearingHelmet;
        public float targetCrouchFraction;
    }

    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class KerbalIvaAddon : UnityEngine.MonoBehaviour
    {
        public static KerbalIvaAddon Instance { get; private set; }
        public ProtoCrewMember ActiveKerbal;
        public bool buckled = true;
        public KerbalIva KerbalIva = new KerbalIva();

        void Awake() => Instance = this;
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>The kerbal the IVA camera views leaves its seat.</summary>
        public void Unbuckle()
        {
            var kerbal = CameraManager.Instance?.IVACameraActiveKerbal;
            if (kerbal == null) return;
            ActiveKerbal = kerbal.protoCrewMember; FreeIva.CurrentPart = kerbal.InPart; buckled = false;
        }

        public void ReturnToSeat() { ActiveKerbal = null; FreeIva.CurrentPart = null; buckled = true; }
    }
}
