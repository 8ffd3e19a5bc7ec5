using System.Threading;
using System.Threading.Tasks;

namespace Mode.Metrics;

/// <summary>Abstraction for sending a metrics request.</summary>
public interface IMetricsTransport
{
    /// <summary>
    /// Implementations should honour cancellation so callers can abandon slow deliveries.
    /// </summary>
    Task<MetricsResponse> SendAsync(MetricsRequest request, CancellationToken cancellationToken);
}
