/*
 * Holds a recipient, subject and HTML body, all required at initialisation.
 */
namespace RangeDesk.Services.Email;

public class ComposedEmail
{
    public required string To { get; init; }
    public required string Subject { get; init; }
    public required string HtmlBody { get; init; }
}
