/*
 * Composes an email body string from a view name, a model and an optional preheader.
 */
using System.Threading.Tasks;

namespace RangeDesk.Services.Email
{
    public interface IEmailComposer
    {
        Task<string> ComposeAsync<TModel>(string viewName, TModel model, string preheader = null);
    }
}
