namespace Cyrerix.Services.Detection;

/// <summary>
/// Finds the detection model: <c>Detection:ModelPath</c> when it is set (a <c>.onnx</c> file, or a
/// folder holding one; relative to the data directory), else the <c>models</c> folder of the data
/// directory, else, in development, the <c>models</c> folder of the content root. A model needs
/// its sidecar beside it: the same name with <c>.json</c>.
/// </summary>
public static class ModelLocator
{
    public const string ModelsFolder = "models";

    /// <summary>The model found, or <c>null</c> with <paramref name="problem"/> saying why there is none.</summary>
    public static LocatedModel? Locate(DetectionOptions options, string dataDir, string? developmentRoot, ILogger log,
        out string? problem)
    {
        if (!string.IsNullOrWhiteSpace(options.ModelPath))
        {
            var configured = DataPaths.Resolve(options.ModelPath, dataDir);
            var model = TryAt(configured, "Detection:ModelPath", log, out problem);
            if (model is not null || problem is not null)
                return model;
            return Missing($"Detection:ModelPath ({configured}) holds no .onnx model with its .json sidecar.", out problem);
        }

        var searched = new List<string> { Path.Combine(dataDir, ModelsFolder) };
        if (developmentRoot is not null)
            searched.Add(Path.Combine(developmentRoot, ModelsFolder));
        foreach (var folder in searched)
        {
            if (TryAt(folder, folder == searched[0] ? "data directory" : "development", log, out problem) is { } found)
                return found;
            // A model that is there but broken is reported rather than passed over.
            if (problem is not null)
                return null;
        }

        return Missing($"No detection model was found: put an RF-DETR .onnx model and its .json sidecar in {searched[0]}, or set Detection:ModelPath.",
            out problem);
    }

    private static LocatedModel? Missing(string why, out string? problem)
    {
        problem = why;
        return null;
    }

    /// <summary>
    /// The model at a file, or the first (by name) in a folder that has a sidecar. <paramref name="problem"/>
    /// is set only when a model is there but its sidecar cannot be read.
    /// </summary>
    private static LocatedModel? TryAt(string path, string source, ILogger log, out string? problem)
    {
        problem = null;
        IEnumerable<string> candidates = File.Exists(path) ? [path]
            : Directory.Exists(path) ? Directory.GetFiles(path, "*.onnx").Order(StringComparer.Ordinal)
            : [];
        foreach (var model in candidates)
        {
            var sidecar = Path.ChangeExtension(model, ".json");
            if (!File.Exists(sidecar))
            {
                log.LogDebug("Detection model {Model} has no sidecar {Sidecar}; skipped.", model, sidecar);
                continue;
            }
            try
            {
                return new LocatedModel(model, ModelSidecar.Read(sidecar, model), source);
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                problem = ex.Message;
                return null;
            }
        }
        return null;
    }
}
