// Stand-in for the RealismOverhaul mod, not RealismOverhaul: the adjustable centre-of-mass shifter that Kerbal Together names.
namespace RealismOverhaul
{
    public class AdjustableCoMShifter : PartModule
    {
        [KSPField(isPersistant = true)] public bool IsDescentMode;
        /// <summary>How far the part's centre of mass sits from its origin, in metres.</summary>
        public float CoMOffset;
        bool appliedMode;

        void Update() { if (IsDescentMode != appliedMode) DescentModeChanged(IsDescentMode); }
        public void DescentModeChanged(bool descent) { appliedMode = descent; CoMOffset = descent ? -0.5f : 0; }
    }
}
