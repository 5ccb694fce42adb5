/*
 * Covers the signed-in user's profile: reading it and its auth configuration, editing, changing
 * the password, binding a phone by one-time code, linking or unlinking Google, uploading an avatar
 * and approving a QR login session.
 */
namespace ZaltaTro.Core.Admin;

public interface IProfileClient
{
    Task<UserProfile> GetProfileAsync();
    Task<ProfileAuthConfig> GetAuthConfigAsync();
    Task UpdateProfileAsync(ProfileUpdate update);
    Task ChangePasswordAsync(string currentPassword, string newPassword);
    Task SendPhoneOtpAsync(string countryCode, string phone);
    /// <summary>
    /// Takes the same country code and phone given to SendPhoneOtpAsync, plus the code that was
    /// sent.
    /// </summary>
    Task VerifyPhoneAsync(string countryCode, string phone, string code);
    Task UnbindPhoneAsync();
    Task LinkGoogleAsync(string idToken, string currentPassword);
    /// <summary>
    /// Unlinking, like linking, requires the current password.
    /// </summary>
    Task UnlinkGoogleAsync(string currentPassword);
    Task UploadAvatarAsync(byte[] imageBytes, string fileName);
    Task ApproveQrLoginAsync(string sessionId);
}
