// Stand-in of the host program's in-memory logbook: only what the plug-ins and the host window use.
using ZoneFiveSoftware.Common.Data;
using ZoneFiveSoftware.Common.Data.Fitness;

namespace BrareTia.Data
{
    public class EquipmentList : ObservableCollection<IEquipmentItem>, ILogbookEquipment
    {
        public IEquipmentItem Add()
        {
            EquipmentItem item = new EquipmentItem();
            Add(item);
            return item;
        }
    }
}
