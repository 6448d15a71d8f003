/*
 * Finds the 32-byte licence encryption key and returns it as Base64. It checks an embedded
 * resource first, then an environment variable, then DPAPI-protected files, and the first source
 * that exists wins. StoreProtectedKey writes the machine-scope file that the lookup reads.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StudentExamStudio.Services;

public sealed class LicenseEncryptionProvider
{
    public const string KeyEnvironmentVariable = "SYVEBEX_LICENSE_ENCRYPTION_KEY";
    private const string EmbeddedKeyResource = "Syvebex.Licensing.Key";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Syvebex.Licensing.EncryptionKey.v1");

    /// <summary>
    /// A source that exists but holds a bad key throws; the lookup does not move on to the next
    /// source.
    /// </summary>
    public string GetRequiredKey()
    {
        using var stream = typeof(LicenseEncryptionProvider).Assembly.GetManifestResourceStream(EmbeddedKeyResource);
        if (stream is not null)
        {
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            var embedded = memory.ToArray();
            if (embedded.Length != 32)
                throw new CryptographicException("The embedded license encryption key is invalid.");

            return Convert.ToBase64String(embedded);
        }

        var value = Environment.GetEnvironmentVariable(KeyEnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(value))
            return Validate(value.Trim());

        // Only the first existing file is read: the one beside the app comes before the
        // machine-wide one, and a failed unprotect throws.
        foreach (var path in GetProtectedKeyPaths())
        {
            if (!File.Exists(path)) continue;
            var protectedBytes = Convert.FromBase64String(File.ReadAllText(path).Trim());
            var data = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine);
            return Validate(Encoding.UTF8.GetString(data));
        }

        throw new InvalidOperationException("The license encryption key is not configured.");
    }

    /// <summary>
    /// The key is checked before anything is written, and a missing destination means the
    /// machine-wide path.
    /// </summary>
    public static void StoreProtectedKey(string base64Key, string? destination = null)
    {
        var key = Validate(base64Key);
        var path = destination ?? GetMachineKeyPath();
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(key), Entropy, DataProtectionScope.LocalMachine);
        File.WriteAllText(path, Convert.ToBase64String(protectedBytes));
    }

    private static IEnumerable<string> GetProtectedKeyPaths()
    {
        yield return Path.Combine(AppContext.BaseDirectory, "license-key.dpapi");
        yield return GetMachineKeyPath();
    }

    private static string GetMachineKeyPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Syvebex",
        "Licensing",
        "license-key.dpapi");

    /// <summary>
    /// Returns the input unchanged once it decodes to exactly 32 bytes; text that is not Base64
    /// makes FromBase64String throw.
    /// </summary>
    private static string Validate(string value)
    {
        var bytes = Convert.FromBase64String(value);
        if (bytes.Length != 32)
            throw new CryptographicException("The license encryption key is invalid.");
        return value;
    }
}
