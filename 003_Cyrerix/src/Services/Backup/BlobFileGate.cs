using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Cyrerix.Services.Backup;

/// <summary>
/// The lock between <c>blobs.db</c> and its copier: a machine-wide named mutex derived from the file's
/// path, held while the image store is copied.
/// </summary>
public sealed class BlobFileGate : IDisposable
{
    private readonly Mutex _mutex;

    private BlobFileGate(Mutex mutex) => _mutex = mutex;

    /// <summary>
    /// The name of the mutex for <paramref name="blobFile"/>: a hash of its full, lower-cased path, so
    /// every process that opens the same file finds the same mutex.
    /// </summary>
    /// <param name="blobFile">Full path of <c>blobs.db</c>.</param>
    public static string MutexName(string blobFile)
        => "Global\\" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(blobFile).ToLower()))) + ".Mutex";

    /// <summary>
    /// Take the volume lock, waiting at most <paramref name="timeout"/> for a run already in progress.
    /// Null means the lock could not be taken with the privileges this process has (a server that runs
    /// as another account); the caller then asks for <see cref="DataDirectoryLock"/> instead.
    /// </summary>
    /// <exception cref="TimeoutException">The lock was not free within <paramref name="timeout"/>.</exception>
    public static BlobFileGate? Acquire(string blobFile, TimeSpan timeout)
    {
        Mutex mutex;
        try
        {
            // The mutex is not owned on creation; ownership is taken by the wait below. An
            // existing mutex this account may not open throws UnauthorizedAccessException, which
            // maps to null.
            mutex = new Mutex(false, MutexName(blobFile));
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
        try
        {
            // The wait is bounded by timeout, so a stuck holder fails the run instead of blocking
            // it forever.
            if (!mutex.WaitOne(timeout))
            {
                // The handle is disposed before throwing, so a timeout leaks nothing.
                mutex.Dispose();
                throw new TimeoutException($"The image store was busy for more than {timeout.TotalSeconds:0} s.");
            }
        }
        catch (AbandonedMutexException)
        {
            // The previous holder died without releasing; the mutex now belongs to this thread.
        }
        // Reached after either a normal wait or an abandoned one; in both cases this thread owns
        // the mutex.
        return new BlobFileGate(mutex);
    }

    /// <summary>Release the volume lock.</summary>
    public void Dispose()
    {
        // ReleaseMutex must run on the thread that acquired the mutex, so Dispose belongs on that
        // same thread.
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
