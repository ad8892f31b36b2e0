/*
 * Checks installed bundle files against SHA-256 hashes listed in a JSON inventory embedded in the
 * assembly. Verify loads the inventory and hands it, with the assembly's folder, to VerifyFiles,
 * which hashes each listed file; both report problems through error and a false result instead of
 * throwing.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace Torvino.BWICExchange;

// Rejects addins missing examples/licence documents or containing files that differ from packaged contents.
internal static class PackageIntegrity
{
    internal static bool Verify(out string? error)
    {
        try
        {
            var assembly = typeof(PackageIntegrity).Assembly;
            // A missing resource throws into the catch below, so an absent inventory reads as a
            // failed verification.
            using var stream = assembly.GetManifestResourceStream("BIMAPP.PackageIntegrity") ?? throw new InvalidDataException("Missing embedded payload inventory.");
            var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
            return VerifyFiles(Path.GetDirectoryName(assembly.Location)!, entries!, out error);
        }
        catch (Exception ex) { error = "Installation verification failed. Repair the installation. " + ex.Message; return false; }
    }

    internal static bool VerifyFiles(string folder, Dictionary<string, string> entries, out string? error)
    {
        try
        {
            if (entries is null || entries.Count == 0) throw new InvalidDataException("Empty payload inventory.");
            // The trailing separator makes the prefix test below refuse a sibling folder whose
            // name merely starts with this folder's name.
            var root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
            foreach (var item in entries)
            {
                var path = Path.GetFullPath(Path.Combine(root, item.Key));
                // Keys that resolve outside the folder, for instance through "..", are refused.
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid payload path.");
                // Sharing read, write and delete lets the file be read while another process holds
                // it open, as far as that process's own sharing allows.
                using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // ToHexString gives uppercase hex, and the ignore-case compare below also accepts
                // inventories written in lowercase.
                var actual = Convert.ToHexString(SHA256.HashData(file));
                if (!string.Equals(actual, item.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A bundled file has changed: " + item.Key);
            }
            error = null; return true;
        }
        catch (IOException ex) when ((ex.HResult & 0xffff) == 32 || (ex.HResult & 0xffff) == 33)
        {
            // Low 16 bits of 32 and 33 are the Windows sharing-violation and lock-violation codes,
            // so a locked file is reported apart from a changed one.
            error = "A bundled file is currently locked by Revit or another application. Close its Family Editor or wait for saving to finish, then retry. This is a file-access conflict, not a confirmed modification. " + ex.Message;
            return false;
        }
        catch (Exception ex) { error = "The installed examples or licence documents are missing or changed. Repair the installation, and keep modified family copies in your own project library. " + ex.Message; return false; }
    }
}
