/*
 * Declares tutorial video reads, either all or by one category string.
 */
namespace ZaltaTro.Core.Content;

public interface IVideoCenterClient
{
    Task<IReadOnlyList<TutorialVideo>> GetAllVideosAsync();
    Task<IReadOnlyList<TutorialVideo>> GetVideosByCategoryAsync(string category);
}
