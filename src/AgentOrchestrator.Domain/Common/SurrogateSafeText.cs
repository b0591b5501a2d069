namespace AgentOrchestrator.Domain.Common;

public static class SurrogateSafeText
{
    /// <summary>
    /// Keeps at most <paramref name="maxLength"/> UTF-16 units without splitting a surrogate pair,
    /// so the result may end one unit short.
    /// </summary>
    public static string Truncate(string value, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(maxLength);

        if (value.Length <= maxLength)
        {
            return value;
        }

        var length = maxLength;
        if (length > 0 && char.IsHighSurrogate(value[length - 1]))
        {
            length--;
        }

        return value[..length];
    }
}
