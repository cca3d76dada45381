/*
 * Checks a reCAPTCHA response token by posting it, together with the secret key from
 * configuration, to Google's siteverify endpoint and reading the JSON reply. The result is true
 * only when the reply's success field is true. A blank token, a missing secret or an unreadable
 * reply all give false.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace RangeDesk.Services.Security
{
    public class GoogleRecaptchaValidator : IRecaptchaValidator
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _config;

        public GoogleRecaptchaValidator(
            IHttpClientFactory httpClientFactory,
            IConfiguration config)
        {
            _httpClientFactory = httpClientFactory;
            _config = config;
        }

        public async Task<bool> IsValidAsync(string token, string remoteIp)
        {
            if (string.IsNullOrWhiteSpace(token))
                return false;

            var secret = _config["GoogleReCaptcha:SecretKey"];
            if (string.IsNullOrWhiteSpace(secret))
                return false;

            var client = _httpClientFactory.CreateClient();

            var response = await client.PostAsync(
                $"https://www.google.com/recaptcha/api/siteverify?secret={secret}&response={token}",
                null);

            var json = await response.Content.ReadAsStringAsync();

            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // GetProperty throws when success is absent, and GetBoolean throws when it isn't a
                // JSON boolean. The catch turns both cases into false.
                var success = root.GetProperty("success").GetBoolean();

                return success;
            }
            catch
            {
                return false;
            }
        }
    }
}
