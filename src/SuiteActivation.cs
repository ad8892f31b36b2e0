using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Torvino.BWICExchange;

/// <summary>
/// Signed offline licences (.bwic): JSON {"licensee":"...","expiresUtc":UNIX_SECONDS,"signature":"BASE64"},
/// the signature being RSA-SHA256 (PKCS#1 v1.5) over UTF-8 "licensee\nexpiresUtc" by the vendor key.
/// Only the vendor's public key is here.
/// </summary>
internal static class SuiteActivation
{
    private const string VendorModulus = "2AR0LE06kEmO9puUr1yzcJhX7QHBCIUV7/qUu9w5ZLqpf7Wy9r2jnEwzfZ2GHDwxsFZX8PxQhZrsQOvwvMo03mmlIfvjt6E2JR0pJ6Ao1bH0Kx801n2axRSeM1SsxyVjlj+trtXBC99TcxnQVv/29nvn3kxyxFWp3/DoPb83wWGFrIYgLRHuw/VDpVNKRnXHjAlRhlXW702nSD32ZITChPuEpgURgilxTXeeHTRu4wBFn/Qiqsbu40FssDt/HIXU3qB8CN9dXIJGZGaYV1L9mqJvmAnrTgiLD3MFfho7//tRfSsa9vurpya1ROjLso/YXRjapmAv8Babbjbx8txBhw==";
    internal static readonly string Stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVENEX", "BWICExchange", "OfflineLicence", "licence.bwic");

    internal static void Show(IWin32Window? owner)
    {
        using var pick = new OpenFileDialog { Title = "Import offline licence", Filter = "Signed BWIC licence (*.bwic)|*.bwic" };
        if (pick.ShowDialog(owner) == DialogResult.OK) Autodesk.Revit.UI.TaskDialog.Show("ELVENEX — Offline licence", Import(pick.FileName));
    }
    /// <summary>
    /// Stores the file when it verifies; says until when it is valid, or why it was refused.
    /// </summary>
    internal static string Import(string path)
    {
        try
        {
            var text = File.ReadAllText(path);
            if (Verify(text, out var expires) is string reason) return "The licence was refused: " + reason;
            Directory.CreateDirectory(Path.GetDirectoryName(Stored));
            File.WriteAllText(Stored, text);
            return "Offline licence valid until (UTC): " + expires.ToString("u");
        }
        catch (Exception ex) { return "The licence could not be imported: " + ex.Message; }
    }
    /// <summary>
    /// The stored licence counts until its expiry.
    /// </summary>
    internal static bool IsValid()
    {
        try { return File.Exists(Stored) && Verify(File.ReadAllText(Stored), out _) == null; } catch { return false; }
    }
    /// <summary>
    /// Null when signed by the vendor and not expired, else the reason.
    /// </summary>
    internal static string? Verify(string json, out DateTimeOffset expires)
    {
        expires = default;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            string licensee = root.GetProperty("licensee").GetString()!; long seconds = root.GetProperty("expiresUtc").GetInt64();
            if (!root.TryGetProperty("signature", out var s) || string.IsNullOrEmpty(s.GetString())) return "the file is not signed.";
            expires = DateTimeOffset.FromUnixTimeSeconds(seconds);
            if (expires <= DateTimeOffset.UtcNow) return "it expired on " + expires.ToString("u") + ".";
            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(VendorModulus), Exponent = new byte[] { 1, 0, 1 } });
            return rsa.VerifyData(Encoding.UTF8.GetBytes(licensee + "\n" + seconds), Convert.FromBase64String(s.GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1) ? null : "the file was altered (its signature does not match).";
        }
        catch (Exception ex) { return "it is not a BWIC licence file (" + ex.Message + ")."; }
    }
}
