namespace AgentOrchestrator.LocalAgent;

/// <summary>
/// Swaps the running agent executable for a newly published one in place.
///
/// Windows refuses to overwrite or delete a *running* executable, but it will let it be renamed —
/// the loaded image keeps running from whatever it had already mapped, and the original
/// path is then free to take the new file.
///
/// <para>
/// Unix has no locking here at all: the new binary simply replaces the old one; the running
/// process keeps its already-mapped segments, and the next launch resolves to the new content.
/// </para>
/// </summary>
public static class LocalAgentBinarySwap
{
    /// <summary>
    /// Replaces the executable as atomically as the platform allows.
    /// <para>
    /// The new file is copied beside the target first — same directory, so it is guaranteed the
    /// same volume — and only then does the rename happen. A bare copy onto the target, by
    /// contrast, could leave a half-written executable there, so the live path is only ever
    /// replaced through a rename. Removing the scratch copy is best-effort cleanup rather than
    /// part of the guarantee, so it never masks the real result.
    /// </para>
    /// </summary>
    public static void Swap(string currentExecutablePath, string newBinarySourcePath, bool isWindows)
    {
        // Both paths are checked up front, so a blank argument fails before anything on disk is
        // touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(currentExecutablePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(newBinarySourcePath);

        if (!File.Exists(newBinarySourcePath))
        {
            throw new FileNotFoundException("The extracted update did not contain the expected binary.", newBinarySourcePath);
        }

        // The fixed ".staged" and ".old" suffixes mean one swap per executable path at a time; a
        // concurrent swap would share the same scratch files.
        string stagedPath = currentExecutablePath + ".staged";
        File.Copy(newBinarySourcePath, stagedPath, overwrite: true);

        try
        {
            if (isWindows)
            {
                string oldPath = currentExecutablePath + ".old";
                // Only one backup is kept: the ".old" file from a previous swap is deleted before
                // the current binary is renamed over to that name.
                if (File.Exists(oldPath)) File.Delete(oldPath);
                // On a first install there is nothing to rename away, and the rollback below must
                // not try to restore a file that never existed.
                bool hadExisting = File.Exists(currentExecutablePath);
                if (hadExisting) File.Move(currentExecutablePath, oldPath);
                try
                {
                    File.Move(stagedPath, currentExecutablePath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The replacement itself failed (a lock, a privilege mismatch).
                    // Put the original back rather than leave no binary at the agent's path at all.
                    if (hadExisting && !File.Exists(currentExecutablePath) && File.Exists(oldPath))
                    {
                        File.Move(oldPath, currentExecutablePath);
                    }

                    throw;
                }
            }
            else
            {
                // Here the rename overwrites the live file in one step, so there is no ".old"
                // backup and no rollback branch.
                File.Move(stagedPath, currentExecutablePath, overwrite: true);
                // A file created by the copy need not carry execute bits, so they are added after
                // the move, keeping whatever read and write bits it already had.
                MakeExecutable(currentExecutablePath);
            }
        }
        finally
        {
            // After a successful move the staged file no longer exists, so this cleanup only runs
            // after a failure.
            if (File.Exists(stagedPath))
            {
                try { File.Delete(stagedPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* leftover scratch, harmless */ }
            }
        }
    }

    private static void MakeExecutable(string path)
    {
        if (OperatingSystem.IsWindows()) return;
        UnixFileMode modes = File.GetUnixFileMode(path);
        File.SetUnixFileMode(path, modes | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
    }
}
