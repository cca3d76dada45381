/*
 * Positional record carrying an attachment's file name, content type and raw bytes.
 */
namespace RangeDesk.Services.Email;

public record EmailAttachment(string FileName, string ContentType, byte[] Content);
