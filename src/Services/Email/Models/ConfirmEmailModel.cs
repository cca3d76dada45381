/*
 * Greeting name and link for both confirmation email views.
 */
namespace RangeDesk.Services.Email.Models;

public class ConfirmEmailModel
{
    public required string UserDisplayName { get; init; }
    public required string CallbackUrl { get; init; }
}
