/*
 * Decides whether a custom-scheme signer link may be followed. The page that raised it must share
 * scheme, host and port with the panel URL. The link's tail is then decoded as unpadded base64url
 * into a job URL, which must match that same authority and have an allowed path.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ImobiControl.Desktop;

internal static class SignerLink
{
    public const string Prefix = "imobicontrol-assinar://job/";
    public static bool IsSigner(string value) => value.StartsWith("imobicontrol-assinar:", StringComparison.OrdinalIgnoreCase);

    public static bool IsAllowed(string value, string source, Uri panel)
    {
        if (!value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase) ||
            !Uri.TryCreate(source, UriKind.Absolute, out var current) ||
            !string.Equals(current.GetLeftPart(UriPartial.Authority), panel.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) return false;

        try
        {
            // Converts base64url to standard base64. Padding rounds the length up to a multiple of
            // four, so 22 characters become 24.
            var encoded = value[Prefix.Length..].TrimEnd('/').Replace('-', '+').Replace('_', '/');
            var url = Encoding.UTF8.GetString(Convert.FromBase64String(encoded.PadRight(((encoded.Length + 3) / 4) * 4, '=')));
            // The job URL must have no user info, query or fragment. Its path may have one
            // optional leading segment, then api/assinaturas/ and exactly 64 lowercase hex
            // characters.
            return Uri.TryCreate(url, UriKind.Absolute, out var job) && string.Equals(job.GetLeftPart(UriPartial.Authority), panel.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase) && job.UserInfo == "" && job.Query == "" && job.Fragment == "" &&
              Regex.IsMatch(job.AbsolutePath, @"^/(?:[A-Za-z0-9_-]+/)?api/assinaturas/[a-f0-9]{64}$");
        }
        catch (FormatException) { return false; }
    }
}
