/*
 * Runs one external process on the local machine and reports its lifecycle to an IProcessObserver:
 * OnStartedAsync, then stdout and stderr chunks from two concurrent pump tasks, then one
 * OnCompletedAsync whose notification becomes the returned result. A linked token source combines
 * the caller's token, an optional timeout and observer faults. Its callback records the cause in a
 * shared ProcessRunState and kills the whole process tree. After exit or cancellation, stdin is
 * closed, the pumps are drained with a time bound, and further output is suppressed before the
 * completion is built. A start failure skips all of this and reports StartFailed directly.
 */
namespace AgentOrchestrator.ExecutionPlane.Processes;

using System.ComponentModel;
using System.Diagnostics;
using System.Text;

/// <summary>
/// Local process backend of the Execution Plane. Starts the process directly via
/// <see cref="P:System.Diagnostics.ProcessStartInfo.ArgumentList" /> (never
/// <see cref="P:System.Diagnostics.ProcessStartInfo.Arguments" />), redirects standard input,
/// output and error, and supports caller-token plus internal-timeout cancellation.
/// </summary>
public sealed class LocalProcessExecutor : IProcessExecutor
{
    // BOM-less UTF-8 for deterministic stdin/stdout/stderr encoding across platforms.
    private static readonly Encoding Utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

    // After the process reaches a terminal state a descendant may still hold the write end of our redirected pipes.
    // Bound the wait for the drain tasks, then abandon them.
    private static readonly TimeSpan DrainAbandonTimeout = TimeSpan.FromSeconds(5);

    // Grace period before we stop waiting for the process to exit (also after Kill).
    private static readonly TimeSpan KillGracePeriod = TimeSpan.FromSeconds(5);

    // The first terminal transition wins: natural exit, caller cancellation or timeout.
    // An observer fault overrides a natural exit, but never a cancellation or timeout.
    private sealed class ProcessRunState
    {
        /// <summary>
        /// States form a one-shot machine. Running may move to any other state. Only ObserverFault
        /// can later replace Exited, and nothing replaces Cancelled, TimedOut or ObserverFault.
        /// </summary>
        private const int StateRunning = 0;
        private const int StateExited = 1;
        private const int StateCancelled = 2;
        private const int StateTimedOut = 3;
        private const int StateObserverFault = 4;

        private int _state = StateRunning;
        /// <summary>
        /// This is a flag kept apart from _state, so sealing output after the drain does not change
        /// how the run is classified.
        /// </summary>
        private int _suppressOutput;
        private Exception? _observerFault;

        /// <summary>
        /// ObserverFault is reported as Cancelled. Callers can tell it apart only through
        /// ErrorMessage, which is set for that state alone.
        /// </summary>
        public ProcessCompletionKind? Kind => Volatile.Read(ref _state) switch
        {
            StateRunning => null,
            StateExited => ProcessCompletionKind.Exited,
            StateCancelled => ProcessCompletionKind.Cancelled,
            StateTimedOut => ProcessCompletionKind.TimedOut,
            StateObserverFault => ProcessCompletionKind.Cancelled,
            _ => null,
        };

        public bool IsObserverFault => Volatile.Read(ref _state) == StateObserverFault;

        public string? ErrorMessage => IsObserverFault
            ? Volatile.Read(ref _observerFault) is { } ex
                ? $"Process observer failed ({ex.GetType().Name}): {ex.Message}"
                : "Process observer failed."
            : null;

        public bool SuppressObserverOutput => Volatile.Read(ref _suppressOutput) != 0 || IsObserverFault;

        public void SuppressFurtherOutput() => Interlocked.Exchange(ref _suppressOutput, 1);

        /// <summary>
        /// The compare-exchange from Running does nothing if cancellation or a timeout was recorded
        /// first. Exit after a kill therefore still counts as Cancelled or TimedOut.
        /// </summary>
        public void TrySetNaturalExit() =>
            Interlocked.CompareExchange(ref _state, StateExited, StateRunning);

        public void TrySetCallerCancelled() =>
            Interlocked.CompareExchange(ref _state, StateCancelled, StateRunning);

        public void TrySetTimedOut() =>
            Interlocked.CompareExchange(ref _state, StateTimedOut, StateRunning);

        public void TrySetObserverFault(Exception ex)
        {
            // Only the first exception is kept. A second fault, for example from the other pump,
            // still suppresses output but leaves the message unchanged.
            Interlocked.CompareExchange(ref _observerFault, ex, null);
            SuppressFurtherOutput();
            // This is a retry loop because the state may change between the read and the
            // compare-exchange. If Running turns into Exited in between, the next pass overwrites
            // Exited.
            while (true)
            {
                int current = Volatile.Read(ref _state);
                if (current is StateCancelled or StateTimedOut or StateObserverFault)
                    return;
                if (Interlocked.CompareExchange(ref _state, StateObserverFault, current) == current)
                    return;
            }
        }
    }

    public async Task<ProcessExecutionResult> ExecuteAsync(
        ProcessDefinition definition,
        IProcessObserver observer,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(observer);

        // A null or empty working directory falls back to the host's current directory. That
        // resolved path is also what OnStartedAsync receives.
        var workingDirectory = string.IsNullOrEmpty(definition.WorkingDirectory)
            ? Environment.CurrentDirectory
            : definition.WorkingDirectory;

        var startInfo = CreateStartInfo(definition, workingDirectory);

        // The timer starts here, before Process.Start, so start-up time counts against the
        // timeout.
        using var timeoutCts = CreateTimeoutCts(definition.Timeout);

        var startTime = DateTimeOffset.UtcNow;

        // This token fires when the caller cancels, when the timeout elapses, or when
        // SafeCancelAsync cancels it directly after an observer fault.
        using var linkedCts = timeoutCts is null
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        using var process = new Process();
        process.StartInfo = startInfo;

        try
        {
            // A false return or any thrown start error ends as StartFailed with no exit code and
            // no run state. OnStartedAsync is never called in that case.
            if (!process.Start())
            {
                return await CompleteWithoutProcessAsync(
                    observer,
                    ProcessCompletionKind.StartFailed,
                    startTime,
                    "Process.Start did not spawn a process (unsupported StartInfo?).",
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception startEx)
        {
            return await CompleteWithoutProcessAsync(
                observer,
                ProcessCompletionKind.StartFailed,
                startTime,
                $"Process could not be started: {startEx.Message}",
                CancellationToken.None).ConfigureAwait(false);
        }

        // The run state is shared by the cancellation callback, both pumps, the OnStartedAsync
        // handler and FinalizeAsync. Every transition goes through atomic operations.
        var run = new ProcessRunState();

        // Classifies the cancellation (caller vs. timeout) and kills the process tree.
        using var callbackRegistration = linkedCts.Token.Register(
            static state =>
            {
                var (process, run, external, timeout) = (ValueTuple<
                    Process, ProcessRunState, CancellationToken, CancellationTokenSource?>)state!;
                // The caller's token is checked first. With a 30 s timeout, a caller cancelling at
                // 10 s gives Cancelled. If both have fired, Cancelled still wins. The last branch
                // covers a direct cancel after an observer fault, where the fault state is already
                // set and the call changes nothing.
                if (external.IsCancellationRequested)
                    run.TrySetCallerCancelled();
                else if (timeout?.IsCancellationRequested == true)
                    run.TrySetTimedOut();
                else
                    run.TrySetCallerCancelled();
                try
                {
                    // HasExited and Kill can race with a natural exit or with disposal. Any
                    // exception is swallowed, because the state has already been recorded.
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
                catch (Exception)
                {
                    // Disposed or already exited.
                }
            },
            (process, run, cancellationToken, timeoutCts));

        try
        {
            // OnStartedAsync is awaited before the pumps start, so a slow observer delays reading
            // and the child may block on a full pipe. A cancellation exception is ignored because
            // the callback has already classified it.
            await observer.OnStartedAsync(new ProcessStartedNotification(TryGetId(process), startTime, definition.Executable, workingDirectory), linkedCts.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (linkedCts.IsCancellationRequested)
        {
        }
        catch (Exception observerException)
        {
            // A throwing OnStartedAsync does not abort the method. The run is marked faulted and
            // the linked token is cancelled, which kills the process, but the pumps and
            // finalization still run.
            run.TrySetObserverFault(observerException);
            await SafeCancelAsync(linkedCts).ConfigureAwait(false);
        }

        var stdoutTask = PumpStreamAsync(process.StandardOutput, isError: false, observer, run, linkedCts);
        var stderrTask = PumpStreamAsync(process.StandardError, isError: true, observer, run, linkedCts);
        // Stdin is written concurrently with the pumps. Writing it first while the child fills its
        // output pipes could stall both sides.
        var stdinTask = WriteStandardInputAsync(process, definition.StandardInput, linkedCts.Token);

        try
        {
            await process.WaitForExitAsync(linkedCts.Token).ConfigureAwait(false);
            // This only takes effect if nothing else has claimed the state. A process killed by
            // the callback still reports Cancelled or TimedOut.
            run.TrySetNaturalExit();
        }
        catch (OperationCanceledException)
        {
            // This kills the process again in case the callback's kill failed or was skipped, then
            // waits up to KillGracePeriod for the exit.
            await TerminateProcessAsync(process).ConfigureAwait(false);
        }

        // The stdin writer swallows cancellation and pipe errors, so this await completes normally
        // in those cases.
        await stdinTask.ConfigureAwait(false);
        await DrainAndSealAsync(run, process, stdoutTask, stderrTask).ConfigureAwait(false);
        return await FinalizeAsync(observer, run, startTime, process).ConfigureAwait(false);
    }

    private static async Task DrainAndSealAsync(
        ProcessRunState run,
        Process process,
        Task stdoutTask,
        Task stderrTask)
    {
        await DrainPumpsAsync(stdoutTask, stderrTask).ConfigureAwait(false);
        // Sealing happens after the bounded drain. An abandoned pump that later reads data
        // discards it instead of calling the observer once completion is reported.
        run.SuppressFurtherOutput();
        // If the process is still running here, the method waits at most another KillGracePeriod.
        // FinalizeAsync then reads an exit code only if the process has exited by then.
        await WaitForExitIgnoreCancelAsync(process).ConfigureAwait(false);
    }

    // Observes the fault of an abandoned pump so it does not surface as an unobserved task exception.
    private static void ObserveAbandonedPump(Task? pump)
    {
        if (pump is null || pump.IsCompleted)
            return;

        // The continuation reads t.Exception, which marks a fault as observed. The option flags
        // make it run only when the task faults.
        _ = pump.ContinueWith(
            t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static ProcessStartInfo CreateStartInfo(ProcessDefinition definition, string workingDirectory)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = definition.Executable,
            WorkingDirectory = workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = Utf8,
            StandardOutputEncoding = Utf8,
            StandardErrorEncoding = Utf8,
        };

        // Each argument is passed as a separate element, so the runtime quotes it and no shell
        // parsing is involved.
        foreach (var argument in definition.Arguments)
            startInfo.ArgumentList.Add(argument);

        if (definition.EnvironmentVariables is not null)
        {
            // These entries add to or override the environment the child inherits from the current
            // process.
            foreach (var (name, value) in definition.EnvironmentVariables)
                startInfo.Environment[name] = value;
        }

        return startInfo;
    }

    private static CancellationTokenSource? CreateTimeoutCts(TimeSpan? timeout)
    {
        // A null, zero or negative timeout disables the timer. TimeSpan.Zero means no limit, not
        // an immediate timeout.
        if (timeout is not { } value || value <= TimeSpan.Zero)
            return null;

        var cts = new CancellationTokenSource();
        cts.CancelAfter(value);
        return cts;
    }

    private static Task SafeCancelAsync(CancellationTokenSource cts)
    {
        try
        {
            // Cancel runs registered callbacks synchronously, so the kill callback has run before
            // this returns. A source that is already disposed is ignored.
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        return Task.CompletedTask;
    }

    // Writes the configured standard input, then closes the stream so the child sees EOF.
    private static async Task WriteStandardInputAsync(
        Process process,
        string? standardInput,
        CancellationToken cancellationToken)
    {
        try
        {
            if (standardInput is not null)
            {
                // With null input nothing is written, but the finally block still closes stdin, so
                // a child that reads stdin gets EOF immediately.
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken).ConfigureAwait(false);
                await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancelled mid-write.
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // Child exited before consuming all of its stdin — normal for short-lived or non-reading children.
        }
        finally
        {
            try { process.StandardInput.Close(); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        }
    }

    // Pumps output chunks to the observer until EOF. An observer fault suppresses further output and
    // cancels the run.
    private static async Task PumpStreamAsync(
        StreamReader reader,
        bool isError,
        IProcessObserver observer,
        ProcessRunState run,
        CancellationTokenSource linkedCts)
    {
        // Each chunk holds at most 1024 characters, so 2500 characters of output arrive as at
        // least three chunks, for example 1024, 1024 and 452.
        var buffer = new char[1024];
        while (true)
        {
            int read;
            try
            {
                // The read takes no token. A pump ends only on EOF or a pipe error, which is why
                // DrainPumpsAsync bounds the wait instead of cancelling.
                read = await reader.ReadAsync(buffer.AsMemory(0, buffer.Length)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                break; // process exited / pipe closed — normal termination
            }

            if (read == 0)
                break;

            // Once output is suppressed, keep draining the pipe but discard the text.
            if (!run.SuppressObserverOutput)
            {
                var chunk = new ProcessOutputChunk(new string(buffer, 0, read), DateTimeOffset.UtcNow);
                try
                {
                    if (isError)
                        await observer.OnStderrAsync(chunk, CancellationToken.None).ConfigureAwait(false);
                    else
                        await observer.OnStdoutAsync(chunk, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception observerException)
                {
                    // The loop keeps reading after a fault, so the pipe is still emptied until EOF
                    // while SuppressObserverOutput discards the text.
                    run.TrySetObserverFault(observerException);
                    await SafeCancelAsync(linkedCts).ConfigureAwait(false);
                }
            }
        }
    }

    // Waits for both pumps, but no longer than DrainAbandonTimeout; a descendant may still hold the
    // write end of the pipes, in which case the pumps are abandoned.
    private static async Task DrainPumpsAsync(Task stdoutTask, Task stderrTask)
    {
        var all = Task.WhenAll(stdoutTask, stderrTask);
        try
        {
            // A pump fault that is not an IO or disposal error, or that is unrelated to the
            // observer, propagates out of this await. Only the timeout is caught.
            await all.WaitAsync(DrainAbandonTimeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            ObserveAbandonedPump(all);
        }
    }

    // Builds the completion from the run state, notifies the observer and folds an OnCompletedAsync
    // failure into the error message.
    private static async Task<ProcessExecutionResult> FinalizeAsync(
        IProcessObserver observer,
        ProcessRunState run,
        DateTimeOffset startTime,
        Process process)
    {
        var endTime = DateTimeOffset.UtcNow;
        // If no transition was recorded, the enum's default value is used.
        var kind = run.Kind.GetValueOrDefault();
        int? exitCode = null;
        var errorMessage = run.ErrorMessage;

        // An exit code is read whenever the process has exited, so a killed process also gets one
        // even though its kind is Cancelled or TimedOut.
        if (process.HasExited)
        {
            try
            {
                exitCode = process.ExitCode;
            }
            catch (InvalidOperationException ex)
            {
                // With ??=, an existing observer-fault message takes precedence over this one.
                errorMessage ??= ex.Message;
            }
        }

        // The defaults apply only when no earlier message exists. A faulted run keeps its observer
        // message although its kind is Cancelled.
        if (kind == ProcessCompletionKind.TimedOut)
            errorMessage ??= "Process timed out.";
        else if (kind == ProcessCompletionKind.Cancelled)
            errorMessage ??= "Process was cancelled.";

        var notification = new ProcessCompletedNotification(kind, exitCode, startTime, endTime, errorMessage);
        try
        {
            await observer.OnCompletedAsync(notification, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception completedEx)
        {
            // A failure in OnCompletedAsync is appended rather than replacing the message. The
            // observer has already seen the notification without it, so only the returned result
            // carries the combined text.
            errorMessage = string.IsNullOrEmpty(errorMessage)
                ? $"Process observer OnCompletedAsync failed: {completedEx.Message}"
                : $"{errorMessage} OnCompletedAsync failed: {completedEx.Message}";
            notification = notification with { ErrorMessage = errorMessage };
        }

        return ProcessExecutionResult.FromNotification(notification);
    }

    // Reports a completion when no process could be run; an OnCompletedAsync failure is folded into
    // the error message.
    private static async Task<ProcessExecutionResult> CompleteWithoutProcessAsync(
        IProcessObserver observer,
        ProcessCompletionKind kind,
        DateTimeOffset startTime,
        string errorMessage,
        CancellationToken cancellationToken)
    {
        // StartTime is taken before the start attempt, so Duration here measures only the failed
        // start attempt and the observer's exception path.
        var completion = DateTimeOffset.UtcNow;
        var notification = new ProcessCompletedNotification(
            kind,
            null,
            startTime,
            completion,
            errorMessage);
        try
        {
            await observer.OnCompletedAsync(notification, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception completedEx)
        {
            notification = notification with
            {
                ErrorMessage = $"{errorMessage} OnCompletedAsync failed: {completedEx.Message}",
            };
        }

        return ProcessExecutionResult.FromNotification(notification);
    }

    private static async Task TerminateProcessAsync(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or Win32Exception)
        {
        }

        await WaitForExitIgnoreCancelAsync(process).ConfigureAwait(false);
    }

    private static async Task WaitForExitIgnoreCancelAsync(Process process)
    {
        // The wait is bounded by KillGracePeriod and a timeout is swallowed, so this can return
        // while the process is still running.
        if (process.HasExited)
            return;

        try
        {
            await process.WaitForExitAsync().WaitAsync(KillGracePeriod).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Id throws InvalidOperationException when no process is associated, and the notification then
    /// carries null.
    /// </summary>
    private static int? TryGetId(Process process)
    {
        try
        {
            return process.Id;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
