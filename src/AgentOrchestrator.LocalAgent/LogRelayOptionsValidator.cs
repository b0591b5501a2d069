/*
 * Connects the options type's own throwing Validate check to the options framework's startup
 * validation, turning an InvalidOperationException into a failed result that carries its message.
 */
using Microsoft.Extensions.Options;

namespace AgentOrchestrator.LocalAgent;

/// <summary>Startup validation for <see cref="LogRelayOptions"/>.</summary>
internal sealed class LogRelayOptionsValidator : IValidateOptions<LogRelayOptions>
{
    public ValidateOptionsResult Validate(string? name, LogRelayOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            options.Validate();
            return ValidateOptionsResult.Success;
        }
        catch (InvalidOperationException ex)
        {
            // Other exception types are not caught here and escape unchanged.
            return ValidateOptionsResult.Fail(ex.Message);
        }
    }
}
