/*
 * Declares one nullable read of the product category list.
 */
namespace ZaltaTro.Core.Content;

public interface IProductCatalogClient
{
    Task<IReadOnlyList<ProductCategory>?> GetCategoriesAsync();
}
