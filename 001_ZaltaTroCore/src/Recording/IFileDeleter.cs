/*
 * Deletes a file by path through one void method with no result.
 */
namespace ZaltaTro.Core.Recording;

public interface IFileDeleter
{
    void Delete(string path);
}
