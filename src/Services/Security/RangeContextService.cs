/*
 * Keeps the range the user is currently working in, stored in the session under one key as a Guid
 * string. A missing or unparsable value reads back as null.
 */
using Microsoft.AspNetCore.Http;

namespace RangeDesk.Services.Security
{
    public class RangeContextService
    {
        private readonly IHttpContextAccessor _http;
        private const string KEY = "CurrentRangeId";

        public RangeContextService(IHttpContextAccessor httpContextAccessor)
        {
            _http = httpContextAccessor;
        }

        public Guid? GetCurrentRangeId()
        {
            var v = _http.HttpContext?.Session.GetString(KEY);

            if (Guid.TryParse(v, out var id))
                return id;

            return null;
        }

        public void SetCurrentRangeId(Guid id)
        {
            var ctx = _http.HttpContext;
            // With no HTTP context, such as outside a request, the value is not stored and nothing
            // signals it.
            if (ctx == null) return;

            ctx.Session.SetString(KEY, id.ToString());
        }

        public void Clear()
        {
            _http.HttpContext?.Session.Remove(KEY);
        }
    }
}
