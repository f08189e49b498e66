using System.Security.Cryptography;

namespace DraveVel.Shared;

/// <summary>
/// Members that newer .NET has and netstandard2.0 lacks, and that Polyfill does not supply, so the
/// library's calls stay as they are written.
/// </summary>
internal static class Net48Gaps
{
    extension(HMACSHA256)
    {
        /// <summary>HMAC-SHA256 of source under key, written to the start of destination.</summary>
        public static int HashData(ReadOnlySpan<byte> key, ReadOnlySpan<byte> source, Span<byte> destination)
        {
            using var hmac = new HMACSHA256(key.ToArray());
            var hash = hmac.ComputeHash(source.ToArray());
            hash.CopyTo(destination);
            return hash.Length;
        }
    }
}
