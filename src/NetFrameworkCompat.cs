/*
 * Each member rebuilds its newer counterpart from older APIs. Hex text comes from BitConverter
 * with the dashes removed. Hashing and random bytes use a disposable instance created per call.
 * Send blocks on SendAsync.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace Torvino.BWICExchange;

/// <summary>
/// The .NET 8 calls that the add-in makes and .NET Framework 4.8 lacks, as extension members.
/// </summary>
internal static class NetFrameworkCompat
{
    extension(Convert)
    {
        // BitConverter gives upper-case pairs joined by dashes, so {0x0A, 0xFF} gives "0A-FF" and
        // then "0AFF".
        public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
        public static byte[] HashData(Stream data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); }
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count) { var bytes = new byte[count]; using var rng = RandomNumberGenerator.Create(); rng.GetBytes(bytes); return bytes; }
    }

    extension(File)
    {
        public static void Move(string source, string destination, bool overwrite)
        {
            if (overwrite && File.Exists(destination)) File.Delete(destination);
            File.Move(source, destination);
        }
    }

    extension(HttpClient client)
    {
        public HttpResponseMessage Send(HttpRequestMessage request) => client.SendAsync(request).GetAwaiter().GetResult();
    }
}
