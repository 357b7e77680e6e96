/*
 * Checks a registration passcode against one computer's machine ID. The input is trimmed and
 * upper-cased, a regex splits it into tax year and signature bytes, and the signature is checked
 * with the embedded RSA public key. The returned year is filled in even when the signature fails,
 * so callers can name the year that was tried.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TORVIRIA;

// A 1099-HC passcode: "HC", the tax year, "-", then the upper-case hex of an RSA PKCS#1 v1.5
// SHA-256 signature over "1099HC|{year}|{machineId}". Only the public key is held here.
public static class HcEr34Passcode
{
    private const string Modulus = "vkpjr+67rDnEH9vOik+IRwRKwYC8KVOSFxTei+D3H5i+oCxX7fKoY2ZNzN4Y6quutvKsr0mQ7U4X00AVdjHctXdbX2WTPQrKGSYNXmlpp82OBlWEquMpuTRj50/hYa4rwDUDPk5OPWSuVkQSqpRJK1rSF7vZY1TCBcPaUZk6IGsM6H9OxE+Y5vGNQheYv42XyO5FOPcKHffa7Rokg0WRTBbsSYtgMY9ShxIRkvxNpen5+VQ4LxbsTMB32M2lfYD0mQCpvRo/40rRqDarrRWEwEFkfqbYl1Tg2whKEApna6ejWVpiP5u38L7WhavW+51TB0zo7JEg7Ud2tLy3m7PIuw==";

    public static (bool ok, int year, string reason) Verify(string code, string machineId)
    {
        // Upper-casing first lets a lower-case entry such as hc2025-ab still match the pattern.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (code.Length == 0) return (false, 0, "Enter the 1099-HC passcode.");
        // Hex digits are matched in pairs, so the signature text is never empty or odd-length and
        // FromHexString below cannot throw.
        var match = Regex.Match(code, "^HC([0-9]{4})-((?:[0-9A-F]{2})+)$");
        if (!match.Success) return (false, 0, "This is not a 1099-HC passcode. It starts with HC and the tax year, for example HC2025-….");
        var year = int.Parse(match.Groups[1].Value);
        var signature = Convert.FromHexString(match.Groups[2].Value);
        using var rsa = RSA.Create();
        // The exponent bytes 1,0,1 are the big-endian public exponent 65537.
        rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = [1, 0, 1] });
        var ok = rsa.VerifyData(Encoding.UTF8.GetBytes($"1099HC|{year}|{machineId}"), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return ok ? (true, year, "") : (false, year, $"This passcode is not valid for this computer (machine ID {machineId}).");
    }
}
