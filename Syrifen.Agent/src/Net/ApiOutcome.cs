/*
 * Lists the outcome kinds an API call can be classed as.
 */
namespace Syrifen.Agent.Net
{
    public enum ApiOutcome
    {
        Ok,
        NoContent,
        Unauthorized,
        Gone,
        Throttled,
        BadRequest,
        NotFound,
        NotConfigured,
        Failed,
    }
}
