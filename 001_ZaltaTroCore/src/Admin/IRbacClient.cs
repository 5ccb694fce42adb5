/*
 * Lists users in scope and changes one user's role by user id and role string.
 */
namespace ZaltaTro.Core.Admin;

public interface IRbacClient
{
    Task<IReadOnlyList<ScopedUser>> ListScopedUsersAsync();
    Task UpdateUserRoleAsync(int userId, string role);
}
