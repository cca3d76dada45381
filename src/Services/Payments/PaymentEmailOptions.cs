namespace RangeDesk.Services.Payments;

public class PaymentEmailOptions
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 993;
    /// <summary>
    /// true uses implicit TLS (SslOnConnect, the usual port 993). false uses STARTTLS on the given
    /// Port.
    /// </summary>
    public bool UseSsl { get; set; } = true;
    public string User { get; set; } = "";
    public string Password { get; set; } = "";
    /// <summary>
    /// The delay is counted from the end of one pass to the start of the next.
    /// </summary>
    public int CheckIntervalSeconds { get; set; } = 120;

    /// <summary>
    /// E-mailová adresa, od které smí přijít platební potvrzení. Pokud je null/empty,
    /// kontrola odesílatele se přeskočí.
    /// </summary>
    public string? SenderFilter { get; set; }
}
