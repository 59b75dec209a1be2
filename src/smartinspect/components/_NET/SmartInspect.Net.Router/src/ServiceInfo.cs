namespace Gurock.SmartInspect.Router
{
    /// <summary>What <see cref="ServiceManager" /> registers a service with.</summary>
    public class ServiceInfo
    {
        public string ShortName { get; set; }

        public string DisplayName { get; set; }

        public string ServicePath { get; set; }

        public string ServiceUser { get; set; }
    }
}
