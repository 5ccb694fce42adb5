/*
 * Keeps the credential bundle in one file as JSON encrypted by the injected protector, by default
 * under the machine-wide application data folder. SaveAsync serializes, UTF-8 encodes, protects
 * and writes; LoadAsync reverses those steps, so the same protector must be used for both.
 */
using System.Text;
using System.Text.Json;

namespace ZaltaTro.SyncAgent.Credentials;

public class SyncAgentCredentialStore : ISyncAgentCredentialStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
    };

    private readonly IDataProtector _protector;
    private readonly string _filePath;

    public SyncAgentCredentialStore(IDataProtector protector)
        : this(protector, DefaultFilePath()) { }

    public SyncAgentCredentialStore(IDataProtector protector, string filePath)
    {
        _protector = protector;
        _filePath = filePath;
    }

    private static string DefaultFilePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZaltaTro",
            "sync-agent-credentials.bin");

    public async Task SaveAsync(SyncAgentCredentialBundle bundle, CancellationToken cancellationToken = default)
    {
        // Creating the parent folder lets the first save work on a fresh machine; a bare file name
        // has no directory and skips this.
        var dir = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(bundle, JsonOptions);
        var plaintext = Encoding.UTF8.GetBytes(json);
        var ciphertext = _protector.Protect(plaintext);
        // Any earlier bundle in the file is replaced entirely.
        await File.WriteAllBytesAsync(_filePath, ciphertext, cancellationToken);
    }

    public async Task<SyncAgentCredentialBundle?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file means nothing was saved yet, so null is returned instead of an exception.
        if (!File.Exists(_filePath))
        {
            return null;
        }

        var ciphertext = await File.ReadAllBytesAsync(_filePath, cancellationToken);
        var plaintext = _protector.Unprotect(ciphertext);
        var json = Encoding.UTF8.GetString(plaintext);
        return JsonSerializer.Deserialize<SyncAgentCredentialBundle>(json, JsonOptions);
    }
}
