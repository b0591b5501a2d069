using System.IO.Compression;
using System.Formats.Tar;

namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Unpacks a node release archive — a <c>.zip</c> or a <c>.tar.gz</c> — and finds the binary inside it.
/// </summary>
public static class ReleaseArchiveExtractor
{
    /// <summary>
    /// The file name the host expects to find at the root of an unpacked release archive on
    /// <paramref name="isWindows"/>.
    /// </summary>
    public static string BinaryFileName(bool isWindows) => isWindows ? "ao-local-agent.exe" : "ao-local-agent";

    /// <summary>
    /// Extracts <paramref name="archivePath"/> into <paramref name="destinationDirectory"/> and returns the path to
    /// the host binary once found.
    /// </summary>
    public static string Extract(string archivePath, string destinationDirectory, bool isWindows)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        // This creates any missing parent directories and does nothing if the directory already
        // exists.
        Directory.CreateDirectory(destinationDirectory);

        // Any path not ending in .zip, compared case-insensitively, is read as a gzip-compressed
        // tar.
        if (archivePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            // overwriteFiles lets a second extraction into the same directory replace the files
            // from an earlier one.
            ZipFile.ExtractToDirectory(archivePath, destinationDirectory, overwriteFiles: true);
        }
        else
        {
            using var source = File.OpenRead(archivePath);
            // The using declarations dispose in reverse order, so the gzip stream closes before
            // the file stream it reads.
            using var decompressed = new GZipStream(source, CompressionMode.Decompress);
            TarFile.ExtractToDirectory(decompressed, destinationDirectory, overwriteFiles: true);
        }

        // Only the directory root is checked. A binary inside a subfolder still ends in
        // FileNotFoundException.
        var binaryName = BinaryFileName(isWindows);
        var found = Path.Combine(destinationDirectory, binaryName);
        if (!File.Exists(found))
            throw new FileNotFoundException(
                $"The archive did not contain the expected '{binaryName}'.",
                found);
        return found;
    }
}
