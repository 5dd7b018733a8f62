// Stand-in of the host program: its display options.
using BrareTia.Data;
using ZoneFiveSoftware.Common.Data.Fitness;
using ZoneFiveSoftware.Common.Visuals.Fitness;

namespace BrareTia
{
    public class DisplayOptions : IDisplayOptions
    {
        public DisplayOptions()
        {
            // Grade zones in percent; ascent and descent are summed over the zones wholly above / below zero.
            ZoneCategory climb = new ZoneCategory("Climb");
            climb.AddZone("Steep descent", -1000, -8);
            climb.AddZone("Descent", -8, -2);
            climb.AddZone("Flat", -2, 2);
            climb.AddZone("Climb", 2, 8);
            climb.AddZone("Steep climb", 8, 1000);
            selectedClimbZone = climb;
        }

        public IZoneCategory SelectedClimbZone
        {
            get { return selectedClimbZone; }
        }

        private IZoneCategory selectedClimbZone;
    }
}
