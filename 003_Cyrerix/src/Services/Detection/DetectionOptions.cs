/*
 * Settings bound from the Detection configuration section; each property keeps the default shown
 * here when its key is absent.
 */
namespace Cyrerix.Services.Detection;

public sealed class DetectionOptions
{
    public const string Section = "Detection";

    public bool Enabled { get; set; } = true;

    public string? ModelPath { get; set; }

    public string ExecutionProvider { get; set; } = "Auto";

    public int MaxBusyPercent { get; set; } = 50;

    public int MinIntervalSeconds { get; set; } = 2;

    public int IntraOpThreads { get; set; }

    public string? NativeLibraryPath { get; set; }
}
