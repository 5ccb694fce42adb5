/*
 * Fetches the product catalog's categories through the shared API client and turns the JSON reply
 * into immutable records. GetCategoriesAsync sends one GET request. On a non-success status it
 * throws ProductCatalogException, using a message taken from the body's "detail" field when one
 * can be found. Otherwise it walks each category and then each product, using small static helpers
 * that return null, empty lists or all-null records for missing or wrongly typed properties. A
 * body that is not valid JSON gives an empty list rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZaltaTro.Core.Content
{
    /// <summary>
    /// HTTPS client for the companion's
    /// GET /api/product-catalog/categories endpoint.
    /// </summary>
    public class ProductCatalogClient : IProductCatalogClient
    {
        /// <summary>
        /// All requests from this class go through this client.
        /// </summary>
        private readonly FenvoRixApiClient _api;

        public ProductCatalogClient(FenvoRixApiClient api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns the categories in the order the backend sends them.
        /// An unparseable or missing category list yields an empty result.
        /// </summary>
        public async Task<IReadOnlyList<ProductCategory>> GetCategoriesAsync()
        {
            var request = new HttpRequestMessage(
                HttpMethod.Get, "/api/product-catalog/categories");
            var response = await _api.SendAsync(request);
            // The body is read before the status check so that the error path can pull a detail
            // message out of it.
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // For example, a 503 reply with no usable detail gives the message "Failed to
                // fetch product categories (503)".
                var fallback = $"Failed to fetch product categories ({(int)response.StatusCode})";
                throw new ProductCatalogException((int)response.StatusCode,
                    ExtractDetailMessage(body, fallback));
            }

            try
            {
                // A JsonException raised while parsing is caught at the end of this method and
                // turned into an empty result.
                var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // If there is no "categories" property, or it is not an array, the result is empty
                // instead of an error.
                if (!root.TryGetProperty("categories", out var cats)
                    || cats.ValueKind != JsonValueKind.Array)
                {
                    return Array.Empty<ProductCategory>();
                }

                var output = new List<ProductCategory>();
                foreach (var c in cats.EnumerateArray())
                {
                    // Entries that are not objects are skipped without notice, so the output can
                    // be shorter than the JSON array.
                    if (c.ValueKind != JsonValueKind.Object) continue;
                    var products = new List<ProductCatalogItem>();
                    if (c.TryGetProperty("products", out var prodArr)
                        && prodArr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var p in prodArr.EnumerateArray())
                        {
                            if (p.ValueKind != JsonValueKind.Object) continue;
                            // Only Model and Title are turned into empty strings when missing. The
                            // other string fields stay null when they are absent or not strings.
                            products.Add(new ProductCatalogItem(
                                Model: TryGetString(p, "model") ?? string.Empty,
                                Title: TryGetString(p, "title") ?? string.Empty,
                                Description: TryGetString(p, "description"),
                                ImageUrl: TryGetString(p, "image_url"),
                                Tags: TryGetStringArray(p, "tags"),
                                ProductPageUrl: TryGetString(p, "product_page_url"),
                                Documents: ParseDocuments(p),
                                LastUpdated: TryGetString(p, "last_updated")));
                        }
                    }

                    // A category is still added when it has no products, or when "products" has
                    // the wrong type. Its Products list is then empty.
                    output.Add(new ProductCategory(
                        Id: TryGetString(c, "id") ?? string.Empty,
                        Name: TryGetString(c, "name") ?? string.Empty,
                        Slug: TryGetString(c, "slug"),
                        Description: TryGetString(c, "description"),
                        Products: products,
                        LastSynced: TryGetString(c, "last_synced"),
                        Error: TryGetString(c, "error")));
                }

                return output;
            }
            catch (JsonException)
            {
                // A success reply with a body that is not JSON cannot be told apart from an empty
                // catalog by the caller.
                return Array.Empty<ProductCategory>();
            }
        }

        private static ProductCatalogDocuments ParseDocuments(JsonElement product)
        {
            if (!product.TryGetProperty("documents", out var d)
                || d.ValueKind != JsonValueKind.Object)
            {
                // When "documents" is missing, a record with all five fields null is returned
                // instead of null, so callers can always read Documents.
                return new ProductCatalogDocuments(null, null, null, null, null);
            }
            return new ProductCatalogDocuments(
                Qig: TryGetString(d, "qig"),
                SpecSheet: TryGetString(d, "spec_sheet"),
                UserGuide: TryGetString(d, "user_guide"),
                Software: TryGetString(d, "software"),
                Datasheet: TryGetString(d, "datasheet"));
        }

        private static IReadOnlyList<string> TryGetStringArray(
            JsonElement obj, string propertyName)
        {
            if (!obj.TryGetProperty(propertyName, out var arr)
                || arr.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<string>();
            }
            var list = new List<string>();
            foreach (var item in arr.EnumerateArray())
            {
                // Items that are not strings are dropped. For example, ["a", 1, null, "b"] gives
                // ["a", "b"].
                if (item.ValueKind == JsonValueKind.String)
                {
                    var s = item.GetString();
                    if (s is not null) list.Add(s);
                }
            }
            return list;
        }

        /// <summary>
        /// Any kind other than a JSON string, including numbers, gives null. For example, "id": 5
        /// leads to an empty Id at the call site.
        /// </summary>
        private static string? TryGetString(JsonElement obj, string propertyName)
            => obj.TryGetProperty(propertyName, out var v)
                && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;

        private static string ExtractDetailMessage(string body, string fallback)
        {
            try
            {
                var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("detail", out var d))
                {
                    // Three shapes of "detail" are handled: an object with "message", a plain
                    // string, or an array of objects with "msg" joined by "; ". For example,
                    // [{"msg":"a"},{"msg":"b"},{}] gives "a; b".
                    string? msg = d.ValueKind switch
                    {
                        JsonValueKind.Object when d.TryGetProperty("message", out var m)
                            => m.GetString(),
                        JsonValueKind.String => d.GetString(),
                        JsonValueKind.Array => string.Join("; ", d.EnumerateArray()
                            .Select(item => item.ValueKind == JsonValueKind.Object
                                && item.TryGetProperty("msg", out var msgProp)
                                && msgProp.ValueKind == JsonValueKind.String
                                ? msgProp.GetString()
                                : null)
                            .Where(s => !string.IsNullOrEmpty(s))),
                        _ => null,
                    };
                    // An empty result, such as an array whose items have no "msg", falls through
                    // to the fallback message.
                    if (!string.IsNullOrEmpty(msg)) return msg;
                }
            }
            catch (JsonException) { /* fall through */ }
            // Also reached when the body is not JSON at all, for example an empty body.
            return fallback;
        }
    }

    /// <summary>
    /// One category row from /api/product-catalog/categories.
    /// </summary>
    public record ProductCategory(
        string Id,
        string Name,
        string? Slug,
        string? Description,
        IReadOnlyList<ProductCatalogItem> Products,
        string? LastSynced,
        string? Error);

    /// <summary>
    /// One product row within a category.
    /// </summary>
    public record ProductCatalogItem(
        string Model,
        string Title,
        string? Description,
        string? ImageUrl,
        IReadOnlyList<string> Tags,
        string? ProductPageUrl,
        ProductCatalogDocuments Documents,
        string? LastUpdated);

    /// <summary>
    /// 5 optional document URLs per product.
    /// </summary>
    public record ProductCatalogDocuments(
        string? Qig,
        string? SpecSheet,
        string? UserGuide,
        string? Software,
        string? Datasheet);

    /// <summary>
    /// Carries the HTTP status code so that callers can handle different failures in different
    /// ways.
    /// </summary>
    public class ProductCatalogException : Exception
    {
        public int StatusCode { get; }
        public ProductCatalogException(int statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
