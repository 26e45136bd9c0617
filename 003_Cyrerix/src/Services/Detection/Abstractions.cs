/*
 * Reports the detector's overall status and, where present, one sensor's camera detection status.
 */
namespace Cyrerix.Services.Detection;

public interface IDetectionStatus
{
    DetectorStatus Detector { get; }

    CameraDetectionStatus? ForSensor(int sensorId);
}
