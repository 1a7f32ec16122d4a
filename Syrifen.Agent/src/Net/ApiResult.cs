namespace Syrifen.Agent.Net;

public readonly record struct ApiResult<T>(
    ApiOutcome Outcome, T? Value, TimeSpan? RetryAfter, int Status, string? Error, string? RequestId = null)
{
    /// <summary>
    /// NoContent (204) counts as success, the same as Ok.
    /// </summary>
    public bool IsOk => Outcome is ApiOutcome.Ok or ApiOutcome.NoContent;
}
