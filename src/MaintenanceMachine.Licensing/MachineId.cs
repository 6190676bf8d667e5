using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RaldaVio;

/// <summary>
/// Stable per-machine id: sha256_hex(product_slug + ":" + raw). Hashing the product slug in keeps
/// the ids of different products on the same machine apart, and the raw id is never exposed.
/// </summary>
public static class MachineId
{
    public static string Compute(string productSlug, string dataDir)
        => Hash(productSlug, ReadMachineGuid() ?? FallbackId(dataDir));

    public static string Hash(string productSlug, string raw)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productSlug + ":" + raw))).ToLowerInvariant();

    public static string Label => Environment.MachineName;
    public static string Os => $"Windows {Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Build}";

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same key as a 64-bit one.
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                     .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return k?.GetValue("MachineGuid") as string;
        }
        catch { return null; }
    }

    /// <summary>No registry guid: a stable random id in the data dir, created once.</summary>
    private static string FallbackId(string dataDir)
    {
        var ided = Path.Combine(dataDir, "machine-id");
        try
        {
            // Trimmed so a trailing newline in the file doesn't change the hash.
            if (File.Exists(ided)) return File.ReadAllText(ided).Trim();
            Directory.CreateDirectory(dataDir);
            var g = Guid.NewGuid().ToString("N");
            File.WriteAllText(ided, g);
            return g;
        }
        catch { return Environment.MachineName; }
    }
}
