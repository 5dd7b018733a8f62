// Stand-in of the host program's plug-in API: the chart namespace is imported by plug-ins, nothing of it used.
namespace ZoneFiveSoftware.Common.Visuals.Chart
{
    /// <summary>
    /// The chart controls are not part of the stand-in; this type only makes the namespace exist.
    /// </summary>
    public static class NamespaceMarker
    {
    }
}
