// Stand-in of the host program's plug-in API: only the members the plug-ins call.
using System.Collections.Generic;

namespace ZoneFiveSoftware.Common.Visuals.Fitness
{
    public interface IExtendSettingsPages
    {
        IList<ISettingsPage> SettingsPages { get; }
    }
}
