using System.Runtime.InteropServices;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Advanced;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;

namespace Cyrerix.Services.Detection;

/// <summary>
/// Fills an RF-DETR input tensor from a JPEG: decode to RGB, resample to the model's input size,
/// normalise per the sidecar and emit NCHW.
///
/// Resampling is bilinear with pixel-centre alignment (center = (i + 0.5)·in/out − 0.5) and edge
/// replication, table-driven so the hot loop is one read → normalise → three CHW writes.
/// </summary>
public sealed class RfDetrPreprocessor
{
    // -- configuration ---------------------------------------------------

    /// <summary>Upper bound on a frame's pixel count.</summary>
    public const long MaxPixels = 24_000_000;

    // -- cached decoder configuration (process-wide, immutable) ------------

    private static readonly Configuration JpegOnly = new(new JpegConfigurationModule()) { MaxDegreeOfParallelism = 1 };

    // -- per-axis lookup + scratch (sized once, refreshed only on a new source width) -----

    private readonly int[] _x0, _x1;
    /// <summary>
    /// scale and offset fold (pixel/255 − mean)/std into one multiply-add: value·1/(255·std) −
    /// mean/std.
    /// </summary>
    private readonly float[] _dx, _scale = new float[3], _offset = new float[3];
    /// <summary>
    /// −1 matches no real width, so the first frame always builds the horizontal table.
    /// </summary>
    private int _axisSourceWidth = -1;

    // -- construction ----------------------------------------------------

    public RfDetrPreprocessor(int width, int height, IReadOnlyList<float> mean, IReadOnlyList<float> std)
    {
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width), "The input size must be positive.");
        if (mean.Count != 3 || std.Count != 3)
            throw new ArgumentException("Mean and std need three values (R, G, B).", nameof(mean));

        Width = width;
        Height = height;
        for (var i = 0; i < 3; i++)
        {
            if (!(std[i] > 0f)) throw new ArgumentException("Std values must be positive.", nameof(std));
            // For example, std 0.229 and mean 0.485 give scale ≈ 0.01712 and offset ≈ −2.118, so
            // pixel 0 maps to −2.118.
            _scale[i] = 1f / (255f * std[i]);
            _offset[i] = -mean[i] / std[i];
        }
        _x0 = new int[width];
        _x1 = new int[width];
        _dx = new float[width];
    }

    public int Width { get; }
    public int Height { get; }
    public int TensorLength => 3 * Width * Height;

    // Wraps an array-backed buffer without copying; anything else is copied into a fresh array.
    private static MemoryStream AsStream(ReadOnlyMemory<byte> bytes) =>
        MemoryMarshal.TryGetArray(bytes, out var seg) && seg.Array is { } a
            ? new MemoryStream(a, seg.Offset, seg.Count, writable: false)
            : new MemoryStream(bytes.ToArray(), writable: false);

    /// <summary>Decodes the JPEG and fills <paramref name="tensor"/> (CHW floats, length <see cref="TensorLength"/>); returns the frame's size.</summary>
    public (int Width, int Height) Fill(ReadOnlyMemory<byte> jpeg, float[] tensor)
    {
        if (tensor.Length < TensorLength) throw new ArgumentException("The tensor is too small for the model's input size.", nameof(tensor));

        // The JPEG-only configuration with parallelism 1 keeps decoding on the inference thread
        // and rejects other formats.
        var decoder = new JpegDecoder();
        // An array-backed buffer is read in place; any other memory is copied once into a new
        // array.
        using var stream = AsStream(jpeg);
        var info = decoder.Identify(JpegOnly, stream, CancellationToken.None);
        var w = info.Width;
        var h = info.Height;
        if (w < 1 || h < 1) throw new InvalidDataException("The JPEG has no decodable dimensions.");
        // The size is checked on the header, before anything is allocated for the pixels.
        if (w * (long)h > MaxPixels)
            throw new InvalidDataException($"The JPEG is {w}×{h}, more than the supported {MaxPixels:N0} pixels per frame.");

        // Identify consumed the header, so the stream is rewound before the full decode.
        stream.Position = 0;
        using var image = decoder.Decode<Rgb24>(JpegOnly, stream, CancellationToken.None);
        // A decode that disagrees with the header would make the returned size wrong for scaling
        // the boxes, so it is rejected.
        if (image.Width != w || image.Height != h)
            throw new InvalidDataException(
                $"The JPEG decoded to {image.Width}×{image.Height} but its header said {w}×{h}.");

        Resample(image, tensor);
        return (w, h);
    }

    internal void Resample(Image<Rgb24> image, float[] chw)
    {
        var w = image.Width;
        var srcH = image.Height;
        var outW = Width;
        var outH = Height;

        // The horizontal table depends only on the source width, so it is rebuilt only when that changes.
        if (_axisSourceWidth != w)
        {
            Axis(w, outW, _x0, _x1, _dx);
            _axisSourceWidth = w;
        }

        var x0 = _x0;
        var x1 = _x1;
        var dx = _dx;                      // per-output-pixel horizontal fractions, precomputed
        var plane = outW * outH;           // one CHW channel
        var s0 = _scale[0];
        var s1 = _scale[1];
        var s2 = _scale[2];
        var o0 = _offset[0];
        var o1 = _offset[1];
        var o2 = _offset[2];
        var rowScale = (float)srcH / outH;

        // Contiguous RGB rows with the horizontal fractions precomputed; each output pixel blends the
        // two sampled rows and writes its normalised channels to their planes.
        image.ProcessPixelRows(accessor =>
        {
            for (var y = 0; y < outH; y++)
            {
                // For example, source 1080 rows onto 560 outputs: rowScale ≈ 1.929, output row 0
                // samples 0.464, so fracY ≈ 0.46 between rows 0 and 1.
                var fy = Math.Clamp((y + 0.5f) * rowScale - 0.5f, 0f, srcH - 1f);
                var y0 = (int)fy;
                // On the last source row both taps are the same row, which replicates the edge.
                var y1 = Math.Min(y0 + 1, srcH - 1);
                var fracY = fy - y0;
                var row0 = accessor.GetRowSpan(y0);
                var row1 = accessor.GetRowSpan(y1);
                var offset = y * outW;
                for (var x = 0; x < outW; x++)
                {
                    var fracX = dx[x];
                    var p00 = row0[x0[x]];
                    var p01 = row0[x1[x]];
                    var p10 = row1[x0[x]];
                    var p11 = row1[x1[x]];
                    var r = ((1 - fracY) * ((1 - fracX) * p00.R + fracX * p01.R)) + (fracY * ((1 - fracX) * p10.R + fracX * p11.R));
                    var g = ((1 - fracY) * ((1 - fracX) * p00.G + fracX * p01.G)) + (fracY * ((1 - fracX) * p10.G + fracX * p11.G));
                    var b = ((1 - fracY) * ((1 - fracX) * p00.B + fracX * p01.B)) + (fracY * ((1 - fracX) * p10.B + fracX * p11.B));
                    // Channels go to separate planes in R, G, B order, matching the NCHW layout
                    // [1, 3, H, W].
                    chw[offset + x] = (r * s0) + o0;
                    chw[plane + offset + x] = (g * s1) + o1;
                    chw[2 * plane + offset + x] = (b * s2) + o2;
                }
            }
        });
    }

    /// <summary>Pixel-centre mapping with edge replication: output i samples source (i + 0.5)·(in/out) − 0.5.</summary>
    private static void Axis(int inSize, int outSize, int[] i0, int[] i1, float[] frac)
    {
        var scale = (float)inSize / outSize;
        for (var i = 0; i < outSize; i++)
        {
            // The clamp replicates edges: with downscaling the first sample is pulled up to 0 and
            // the last one down to inSize − 1.
            var p = Math.Clamp((i + 0.5f) * scale - 0.5f, 0f, inSize - 1f);
            var j = (int)p;
            i0[i] = j;
            i1[i] = Math.Min(j + 1, inSize - 1);
            frac[i] = p - j;
        }
    }
}
