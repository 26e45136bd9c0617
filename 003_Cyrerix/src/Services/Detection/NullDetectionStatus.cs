/*
 * Reports the detector's status but no per-camera status: ForSensor always returns null.
 */
namespace Cyrerix.Services.Detection;

public sealed class NullDetectionStatus(IObjectDetector detector) : IDetectionStatus
{
    public DetectorStatus Detector => detector.Status;

    public CameraDetectionStatus? ForSensor(int sensorId) => null;
}
