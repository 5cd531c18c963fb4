using System.Threading;
using System.Threading.Tasks;

namespace AlvaTo.Service.BehaviorEngine;

/// <summary>
/// Common lifecycle surface for consent-sensitive capture pipelines
/// (camera analysis, mic analysis).
/// </summary>
public enum ConsentPipelineKind
{
    CameraAnalysis,
    MicAnalysis,
}

/// <summary>
/// Each implementation reports one ConsentPipelineKind, which tells the camera and mic pipelines
/// apart.
/// </summary>
public interface IConsentSensitivePipeline
{
    ConsentPipelineKind Kind { get; }
    Task StartAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}
