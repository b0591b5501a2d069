/*
 * Feeds ReleaseChannelOptions.Validate into the options framework's startup validation, reporting
 * a thrown InvalidOperationException as a failed result instead of an exception.
 */
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>Startup validation for <see cref="ReleaseChannelOptions"/>.</summary>
internal sealed class ReleaseChannelOptionsValidator : IValidateOptions<ReleaseChannelOptions>
{
    public ValidateOptionsResult Validate(string? name, ReleaseChannelOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            options.Validate();
            return ValidateOptionsResult.Success;
        }
        catch (InvalidOperationException ex)
        {
            return ValidateOptionsResult.Fail(ex.Message);
        }
    }
}
