/*
 * One sign-in per row: the user id, a UTC timestamp defaulting to creation time, the IP address
 * and the user agent.
 */
namespace Cyrerix.Models;

public class SignInRecord
{
    public int Id { get; set; }

    public string UserId { get; set; } = string.Empty;

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    public string IpAddress { get; set; } = string.Empty;

    public string UserAgent { get; set; } = string.Empty;
}
