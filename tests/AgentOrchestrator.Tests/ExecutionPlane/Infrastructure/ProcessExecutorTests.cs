using AgentOrchestrator.ExecutionPlane.Processes;

namespace AgentOrchestrator.Tests.ExecutionPlane.Infrastructure;

public class ProcessExecutorTests
{
    private static readonly LocalProcessExecutor Executor = new();

    private static ProcessDefinition Shell(string script, TimeSpan? timeout = null) =>
        new("/bin/sh", ["-c", script], Path.GetTempPath(), Timeout: timeout);

    [Fact]
    public async Task RunAsync_hands_each_stream_to_its_callback()
    {
        string stdout = "", stderr = "";
        var result = await Executor.RunAsync(
            Shell("echo out; echo err >&2; exit 3"),
            onStdoutAsync: (chunk, _) => { stdout += chunk.Text; return Task.CompletedTask; },
            onStderrAsync: (chunk, _) => { stderr += chunk.Text; return Task.CompletedTask; });

        Assert.Equal((ProcessCompletionKind.Exited, 3), (result.Completion, result.ExitCode!.Value));
        Assert.Equal(("out\n", "err\n"), (stdout, stderr));
    }

    [Fact]
    public async Task A_throwing_callback_cancels_the_run_and_a_timeout_times_it_out()
    {
        var faulted = await Executor.RunAsync(
            Shell("echo out; sleep 30"),
            onStdoutAsync: (_, _) => throw new InvalidOperationException("boom"),
            onStderrAsync: (_, _) => Task.CompletedTask);
        var timedOut = await Executor.ExecuteAsync(Shell("sleep 30", TimeSpan.FromMilliseconds(200)), NullProcessObserver.Instance);
        var missing = await Executor.ExecuteAsync(new("/no/such/program", [], ""), NullProcessObserver.Instance);

        Assert.Equal(ProcessCompletionKind.Cancelled, faulted.Completion);
        Assert.StartsWith("Process observer failed (InvalidOperationException): boom", faulted.ErrorMessage);
        Assert.Equal(ProcessCompletionKind.TimedOut, timedOut.Completion);
        Assert.True(timedOut.Duration < TimeSpan.FromSeconds(10));
        Assert.Equal(ProcessCompletionKind.StartFailed, missing.Completion);
    }
}
