namespace Cyrerix.Services.Detection;

/// <summary>
/// Detection execution backends: Auto, CPU, CUDA or DirectML.
/// </summary>
public enum DetectionProvider
{
    Auto = 0,
    Cpu = 1,
    Cuda = 2,
    DirectML = 3,
}
