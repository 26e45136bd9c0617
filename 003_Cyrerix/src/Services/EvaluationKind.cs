namespace Cyrerix.Services;

/// <summary>
/// Eight kinds of evaluation input, from SensorReading (0) to Arming (7).
/// </summary>
public enum EvaluationKind
{
    SensorReading = 0,
    PersonEvent = 1,
    PanelEvent = 2,
    CameraImage = 3,
    Tick = 4,
    Detection = 5,
    ScheduleEdge = 6,
    Arming = 7,
}
