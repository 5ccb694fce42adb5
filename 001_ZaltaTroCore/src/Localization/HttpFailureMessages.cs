/*
 * Maps an HttpRequestException to a locale key by its status code, then renders that key through
 * LocaleCatalog, putting the numeric code into the server and rejection messages.
 */
using System.Net;
using System.Net.Http;

namespace ZaltaTro.Core.Localization
{
    public static class HttpFailureMessages
    {
        /// <summary>
        /// A null StatusCode means no HTTP response arrived, so it maps to the offline key. Any
        /// code of 500 or above maps to serverError, and other codes, such as 404, map to
        /// requestRejectedError.
        /// </summary>
        public static string LocaleKeyFor(HttpRequestException ex) => ex.StatusCode switch
        {
            null => "common.offlineError",
            HttpStatusCode.Unauthorized => "common.sessionExpiredError",
            HttpStatusCode.Forbidden => "common.forbiddenError",
            >= HttpStatusCode.InternalServerError => "common.serverError",
            _ => "common.requestRejectedError",
        };

        public static string Describe(LocaleCatalog locale, HttpRequestException ex)
        {
            var key = LocaleKeyFor(ex);
            var message = locale.Get(key);
            // Only the two generic keys get the status formatted in, so a 503 yields the
            // serverError text formatted with 503.
            return ex.StatusCode is HttpStatusCode status
                   && key is "common.serverError" or "common.requestRejectedError"
                ? string.Format(message, (int)status)
                : message;
        }
    }
}
