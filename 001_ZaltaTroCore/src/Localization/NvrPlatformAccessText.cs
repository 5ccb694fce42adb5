/*
 * Fills a localized format string with the host as {0} and the port as {1} from a base URL, by
 * default ServerEndpoint.BaseUrl.
 */
using System.Globalization;

namespace ZaltaTro.Core.Localization
{
    public static class NvrPlatformAccessText
    {
        public static string Build(string localizedFormat) =>
            Build(localizedFormat, ServerEndpoint.BaseUrl);

        public static string Build(string localizedFormat, string baseUrl)
        {
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri))
            {
                return localizedFormat;
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                localizedFormat,
                uri.Host,
                uri.Port);
        }
    }
}
