using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cyrerix.Services.Detection;

/// <summary>
/// The JSON file beside an RF-DETR <c>.onnx</c> model (same name, <c>.json</c>): the model's id, its
/// input and output names, the input size, the normalisation and the class table. Anything left
/// out takes the RF-DETR export's defaults.
/// </summary>
public sealed class ModelSidecar
{
    [JsonPropertyName("modelId")]
    public string ModelId { get; set; } = "";

    [JsonPropertyName("inputName")]
    public string InputName { get; set; } = "input";

    /// <summary>Used only when the model's own input size is dynamic; 0 when not given.</summary>
    [JsonPropertyName("inputWidth")]
    public int InputWidth { get; set; }

    [JsonPropertyName("inputHeight")]
    public int InputHeight { get; set; }

    [JsonPropertyName("outputs")]
    public OutputNames Outputs { get; set; } = new();

    /// <summary>Per-channel mean (R, G, B) on the 0–1 scale; ImageNet's by default.</summary>
    [JsonPropertyName("mean")]
    public float[] Mean { get; set; } = [0.485f, 0.456f, 0.406f];

    [JsonPropertyName("std")]
    public float[] Std { get; set; } = [0.229f, 0.224f, 0.225f];

    /// <summary>The model's class ids (columns of the logits) to their names, e.g. <c>{"1": "person"}</c>.</summary>
    [JsonPropertyName("classes")]
    public Dictionary<int, string> ClassTable { get; set; } = new();

    /// <summary>The distinct class names, in class id order.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> ClassNames => ClassTable.OrderBy(c => c.Key).Select(c => c.Value).Distinct().ToList();

    public sealed class OutputNames
    {
        [JsonPropertyName("boxes")]
        public string Boxes { get; set; } = "dets";

        [JsonPropertyName("logits")]
        public string Logits { get; set; } = "labels";
    }

    /// <summary>
    /// Reads a sidecar file; a missing model id becomes the model file's name. Throws
    /// <see cref="InvalidDataException"/> when the file is not a usable sidecar.
    /// </summary>
    public static ModelSidecar Read(string path, string modelPath)
    {
        ModelSidecar? sidecar;
        try
        {
            sidecar = JsonSerializer.Deserialize<ModelSidecar>(File.ReadAllText(path),
                new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The sidecar {path} is not valid JSON: {ex.Message}", ex);
        }
        if (sidecar is null)
            throw new InvalidDataException($"The sidecar {path} is empty.");
        if (sidecar.ClassTable.Count == 0)
            throw new InvalidDataException($"The sidecar {path} lists no classes.");
        if (string.IsNullOrWhiteSpace(sidecar.ModelId))
            sidecar.ModelId = Path.GetFileNameWithoutExtension(modelPath);
        return sidecar;
    }
}
