using System.Threading.Tasks;
using Genetec.Sdk.Workflows;

namespace SDKHelper.Services
{
    /// <summary>
    /// Service interface for prefetching Genetec Security Center entities and updating their properties.
    /// </summary>
    public interface IEntityPrefetchSingletonService
    {
        /// <summary>
        /// Prefetches device entities matching configured model and MAC criteria
        /// and populates their sensor and light configuration properties.
        /// </summary>
        /// <param name="reportManager">The report manager used to prefetch device information.</param>
        /// <remarks>
        /// Logs whether a camera has multiple sensors, whether light exists, and whether light is enabled
        /// where such information is available.
        /// </remarks>
        Task PreloadEntitiesAsync(IReportManager reportManager);
    }
}
