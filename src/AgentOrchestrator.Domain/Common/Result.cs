using System.Diagnostics.CodeAnalysis;

namespace AgentOrchestrator.Domain.Common;

/// <summary>
/// Outcome of an operation that returns no value: success, or failure with its error.
/// </summary>
public class Result
{
    protected Result(DomainError? error)
    {
        Error = error;
    }

    public DomainError? Error { get; }

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess => Error is null;

    [MemberNotNullWhen(true, nameof(Error))]
    public bool IsFailure => Error is not null;

    public static Result Success() => new(null);

    public static Result Failure(DomainError error) => new(error ?? throw new ArgumentNullException(nameof(error)));

    public static Result<T> Success<T>(T value) => new(value, null);

    public static Result<T> Failure<T>(DomainError error) => new(default, error ?? throw new ArgumentNullException(nameof(error)));
}

/// <summary>
/// Outcome of an operation that returns a value on success.
/// </summary>
public sealed class Result<T> : Result
{
    internal Result(T? value, DomainError? error)
        : base(error)
    {
        Value = value;
    }

    public T? Value { get; }
}
