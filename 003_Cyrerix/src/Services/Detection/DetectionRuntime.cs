using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;
using SessionOptions = Microsoft.ML.OnnxRuntime.SessionOptions;

namespace Cyrerix.Services.Detection;

/// <summary>The ONNX Runtime configuration Cyrerix applies: session options, provider choice and the native library.</summary>
public static class DetectionRuntime
{
    public const string CpuProviderName = "CPUExecutionProvider";
    public const string CudaProviderName = "CUDAExecutionProvider";
    public const string DmlProviderName = "DmlExecutionProvider";

    /// <summary>The library name ONNX Runtime's imports ask for.</summary>
    public const string NativeLibraryName = "onnxruntime";

    private static readonly Lock NativeLock = new();

    /// <summary>
    /// Whether ONNX Runtime's loader has been replaced this run, and the folder it will load
    /// from.
    /// </summary>
    private static bool _nativeConfigured;
    /// <summary>
    /// Set only after the resolver is installed, and cleared by LoadChecked when the load or
    /// version check fails.
    /// </summary>
    private static string? _nativeFolder;
    private static string? _nativeProblem;

    /// <summary>The library's handle once resolved this run.</summary>
    private static nint? _resolved;

    /// <summary>Accepts the provider names case-insensitively; <c>DML</c> is a common shorthand for DirectML. Blank means Auto.</summary>
    public static bool TryParseProvider(string? value, out DetectionProvider provider)
    {
        provider = DetectionProvider.Auto;
        if (string.IsNullOrWhiteSpace(value))
            return true;
        switch (value.Trim().ToUpperInvariant())
        {
            case "AUTO": provider = DetectionProvider.Auto; return true;
            case "CPU": provider = DetectionProvider.Cpu; return true;
            case "CUDA": provider = DetectionProvider.Cuda; return true;
            case "DIRECTML" or "DML": provider = DetectionProvider.DirectML; return true;
            default: return false;
        }
    }

    /// <summary>The ONNX Runtime execution provider a detection provider maps to; null for Auto, 
    /// which picks one of the others.</summary>
    public static string? OrtName(DetectionProvider provider) => provider switch
    {
        DetectionProvider.Cpu => CpuProviderName,
        DetectionProvider.Cuda => CudaProviderName,
        DetectionProvider.DirectML => DmlProviderName,
        _ => null,
    };

    /// <summary>The provider's display name.</summary>
    public static string DisplayName(DetectionProvider provider) => provider switch
    {
        DetectionProvider.Cuda => "CUDA",
        DetectionProvider.DirectML => "DirectML",
        DetectionProvider.Cpu => "CPU",
        _ => "Auto",
    };

    /// <summary>
    /// The providers to try in order, most preferred first, and the reason when a requested
    /// accelerator is not available. Auto goes CUDA → DirectML → CPU; an asked-for
    /// accelerator is followed only by the CPU. <paramref name="available"/> is what the
    /// loaded runtime supports.
    /// </summary>
    public static IReadOnlyList<DetectionProvider> Plan(
        DetectionProvider requested,
        IReadOnlyCollection<string> available,
        bool isWindows,
        out string? reason)
    {
        reason = null;
        var cuda = available.Contains(CudaProviderName);
        // DirectML counts only on Windows even if the runtime lists it.
        var directML = isWindows && available.Contains(DmlProviderName);
        var runtime = string.Join(", ", available);
        switch (requested)
        {
            case DetectionProvider.Cpu:
                return [DetectionProvider.Cpu];
            case DetectionProvider.Cuda:
                if (cuda)
                    return [DetectionProvider.Cuda, DetectionProvider.Cpu];
                reason = "CUDA was requested, but the ONNX Runtime in use offers only " + runtime
                    + ". Set Detection:NativeLibraryPath to the folder of a CUDA build of ONNX Runtime.";
                return [DetectionProvider.Cpu];
            case DetectionProvider.DirectML:
                if (!isWindows)
                {
                    reason = "DirectML exists on Windows only.";
                    return [DetectionProvider.Cpu];
                }
                if (directML)
                    return [DetectionProvider.DirectML, DetectionProvider.Cpu];
                reason = "DirectML was requested, but the ONNX Runtime in use offers only " + runtime
                    + ". Set Detection:NativeLibraryPath to the folder of a DirectML build of ONNX Runtime.";
                return [DetectionProvider.Cpu];
            default:
                // Auto never reports a reason: missing accelerators silently drop out and the CPU
                // always ends the list.
                var order = new List<DetectionProvider>(3);
                if (cuda) order.Add(DetectionProvider.Cuda);
                if (directML) order.Add(DetectionProvider.DirectML);
                order.Add(DetectionProvider.Cpu);
                return order;
        }
    }

    /// <summary>The configured intra-op thread count, or half the cores (4 at most) on automatic.</summary>
    public static int IntraOpThreads(int configured, int processorCount) =>
        configured > 0 ? configured : Math.Clamp(processorCount / 2, 1, 4);

    /// <summary>
    /// Session options configured in code: full graph optimization, sequential execution and
    /// one inter-op thread. Spin-waiting is disabled so the pool does not busy-wait between
    /// inferences.
    /// </summary>
    public static SessionOptions BuildOptions(DetectionProvider provider, int intraOpThreads)
    {
        var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            ExecutionMode = ExecutionMode.ORT_SEQUENTIAL,
            IntraOpNumThreads = intraOpThreads,
            InterOpNumThreads = 1,
            EnableCpuMemArena = false,
            LogId = "cyrerix-detection",
            LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR,
        };
        try
        {
            // Spinning keeps idle pool threads busy on the CPU between inferences; "0" turns it
            // off for both pools.
            options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");
            options.AddSessionConfigEntry("session.inter_op.allow_spinning", "0");
            switch (provider)
            {
                case DetectionProvider.Cuda:
                    options.AppendExecutionProvider_CUDA(0);
                    break;
                case DetectionProvider.DirectML:
                    // Memory patterns are disabled before the DirectML provider is added, as that
                    // provider is used here without them.
                    options.EnableMemoryPattern = false;
                    options.AppendExecutionProvider_DML(0);
                    break;
            }
            return options;
        }
        catch
        {
            // The options own native resources; disposing them here avoids leaking them when a
            // provider cannot be appended.
            options.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens the model on the first provider of <see cref="Plan"/> that loads it. An accelerator
    /// that fails to load the model gives way to the next provider, and when one was asked for,
    /// the reason is kept as the fallback reason. The CPU, last in every plan, is not caught.
    /// </summary>
    public static DetectionSession CreateSession(string modelPath, DetectionOptions options, ModelSidecar sidecar, ILogger? logger)
    {
        if (!TryParseProvider(options.ExecutionProvider, out var requested))
        {
            logger?.LogWarning("Detection:ExecutionProvider \"{Value}\" is not Auto, CPU, CUDA or DirectML; Auto is used.", options.ExecutionProvider);
            requested = DetectionProvider.Auto;
        }
        var env = OrtEnv.Instance();
        var plan = Plan(requested, env.GetAvailableProviders(), OperatingSystem.IsWindows(), out var reason);
        var threads = IntraOpThreads(options.IntraOpThreads, Environment.ProcessorCount);
        for (var i = 0; ; i++)
        {
            var provider = plan[i];
            try
            {
                using var sessionOptions = BuildOptions(provider, threads);
                var session = new InferenceSession(modelPath, sessionOptions);
                return new DetectionSession(session, DisplayName(provider), reason, env.GetVersionString(), threads);
            }
            catch (Exception ex) when (i < plan.Count - 1)
            {
                logger?.LogWarning(ex, "{Provider} could not load the detection model {Model}; trying {Next}.",
                    DisplayName(provider), sidecar.ModelId, DisplayName(plan[i + 1]));
                if (requested != DetectionProvider.Auto)
                    reason = $"{DisplayName(provider)} could not load the model: {ex.Message}";
            }
        }
    }

    /// <summary>The native library's file name.</summary>
    public static string NativeFileName() =>
        OperatingSystem.IsWindows() ? "onnxruntime.dll"
        : OperatingSystem.IsMacOS() ? "libonnxruntime.dylib"
        : "libonnxruntime.so";

    /// <summary>
    /// Configures ONNX Runtime's native library from a folder the operator points at, such as
    /// a GPU build that offers the CUDA or DirectML providers. The managed package's own
    /// resolver is disabled and Cyrerix's resolver loads <c>onnxruntime</c> from the folder.
    /// No-op without a folder; Cyrerix keeps running on the bundled CPU library for any
    /// problem found, and says so once.
    /// </summary>
    public static NativeLibraryState ConfigureNativeLibrary(string? folder, ILogger logger)
    {
        if (string.IsNullOrWhiteSpace(folder))
            return new NativeLibraryState(null, null);
        var full = Path.GetFullPath(folder);
        // One lock for setup and resolution, so a resolve cannot run halfway through
        // configuration.
        using var _ = NativeLock.EnterScope();
        if (_nativeConfigured)
        {
            // Asked again: only a different folder is worth a warning.
            if (!string.Equals(_nativeFolder ?? full, full, StringComparison.OrdinalIgnoreCase))
                logger.LogWarning("ONNX Runtime is already set up from {Folder}; Detection:NativeLibraryPath {New} applies after a restart.",
                    _nativeFolder, full);
            return new NativeLibraryState(_nativeFolder, _nativeProblem);
        }
        var library = Path.Combine(full, NativeFileName());
        if (!File.Exists(library))
        {
            var problem = $"Detection:NativeLibraryPath has no {NativeFileName()} ({full}); the bundled CPU runtime is used.";
            logger.LogWarning("{Problem}", problem);
            return new NativeLibraryState(null, problem);
        }
        // Set before the attempt, so even a failed install is not tried again this run.
        _nativeConfigured = true;
        try
        {
            // The package's own resolver would otherwise load its bundled library ahead of ours.
            OrtEnv.DisableDllImportResolver = true;
            NativeLibrary.SetDllImportResolver(typeof(OrtEnv).Assembly,
                (name, _, _) => Resolve(name, full, library, logger));
            _nativeFolder = full;
            logger.LogInformation("ONNX Runtime will be loaded from {Folder} (Detection:NativeLibraryPath).", full);
        }
        catch (InvalidOperationException)
        {
            _nativeProblem = "ONNX Runtime was already loaded in this process, so Detection:NativeLibraryPath applies after a restart.";
            logger.LogWarning("{Problem}", _nativeProblem);
        }
        return new NativeLibraryState(_nativeFolder, _nativeProblem);
    }

    /// <summary>
    /// The resolver behind <c>NativeLibraryPath</c>: answers only <c>onnxruntime</c>, loads it
    /// once and returns the same handle after that.
    /// </summary>
    private static nint Resolve(string name, string folder, string library, ILogger logger)
    {
        // Other library names fall back to the default loading rules.
        if (name != NativeLibraryName)
            return nint.Zero;
        using var _ = NativeLock.EnterScope();
        return _resolved ??= LoadChecked(folder, library, logger);
    }

    /// <summary>Loads the GPU library, refusing one built against a different ONNX Runtime than the managed package.</summary>
    private static nint LoadChecked(string folder, string library, ILogger logger)
    {
        try
        {
            // On Windows a DirectML.dll in the folder is loaded first.
            var directML = Path.Combine(folder, "DirectML.dll");
            // Loaded from the folder first so that the onnxruntime library binds to this copy
            // rather than one found elsewhere.
            if (OperatingSystem.IsWindows() && File.Exists(directML))
                NativeLibrary.Load(directML);
            var handle = NativeLibrary.Load(library);
            var native = NativeVersionOf(handle);
            var managed = ManagedVersion();
            // Only major and minor must match: 1.20.1 against 1.20.0 passes, 1.21.0 against 1.20.0
            // does not.
            if (SameMinor(native, managed))
                return handle;
            // The mismatched library is unloaded and zero returned, so loading falls back to the
            // default rules and the bundled runtime.
            NativeLibrary.Free(handle);
            problem($"{library} is ONNX Runtime {native ?? "of unknown version"}, but Cyrerix needs {MinorOf(managed)}.x. " +
                    "Install the GPU build of the same version. The bundled CPU runtime is used.");
        }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            problem($"Could not load {library}: {ex.Message} The bundled CPU runtime is used.");
        }
        // State now reports no folder, so callers see the fallback to the CPU runtime.
        _nativeFolder = null;
        logger.LogWarning("{Problem}", _nativeProblem);
        return nint.Zero;

        void problem(string value) => _nativeProblem = value;
    }

    /// <summary>
    /// A native function that takes nothing and returns a pointer: <c>OrtGetApiBase</c>, and
    /// the API base's version-string function.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate nint GetVersionStringFn();

    /// <summary>The native library's version, read through <c>OrtGetApiBase</c>; null when it cannot be read.</summary>
    private static string? NativeVersionOf(nint library)
    {
        if (!NativeLibrary.TryGetExport(library, "OrtGetApiBase", out var export))
            return null;
        var apiBase = Marshal.GetDelegateForFunctionPointer<GetVersionStringFn>(export).Invoke();
        if (apiBase == nint.Zero)
            return null;
        // The version-string function pointer is the API base's second field, one pointer size in.
        var pointer = Marshal.ReadIntPtr(apiBase, IntPtr.Size);
        if (pointer == nint.Zero)
            return null;
        return Marshal.PtrToStringUTF8(Marshal.GetDelegateForFunctionPointer<GetVersionStringFn>(pointer).Invoke());
    }

    /// <summary>Whether two versions share the same major and minor.</summary>
    internal static bool SameMinor(string? a, string? b) =>
        a is not null && b is not null && MinorOf(a) == MinorOf(b);

    /// <summary>
    /// Example: "1.20.1-rc+abc" becomes "1.20".
    /// </summary>
    private static string MinorOf(string version) => string.Join('.', CoreVersion(version).Split('.').Take(2));

    /// <summary>
    /// The version of the managed ONNX Runtime package: its informational version, else its
    /// assembly version.
    /// </summary>
    public static string ManagedVersion()
    {
        var assembly = typeof(OrtEnv).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // With neither attribute the empty string gives an empty core version.
        return CoreVersion(informational ?? assembly.GetName().Version?.ToString() ?? "");
    }

    /// <summary>Strips <c>+</c> and <c>-</c> suffixes and keeps at most three parts.</summary>
    internal static string CoreVersion(string version)
    {
        var core = version.Split('+', '-')[0];
        var parts = core.Split('.');
        return parts.Length < 3 ? core : string.Join('.', parts.Take(3));
    }

    /// <summary>The folder ONNX Runtime loads from, and any problem found.</summary>
    public sealed record NativeLibraryState(string? Folder, string? Problem);
}
