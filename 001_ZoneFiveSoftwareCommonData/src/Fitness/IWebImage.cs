namespace ZoneFiveSoftware.Common.Data.Fitness
{
    /// <summary>
    /// An image on the web.
    /// </summary>
    public interface IWebImage
    {
        string ReferenceId { get; }
        string Url { get; }
    }
}
