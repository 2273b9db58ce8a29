/*
 * Checks an XML license file: all seven elements must be present, both dates must parse, and the
 * signature must verify against an RSA public key that is stored AES-encrypted in the resources.
 * Any missing element, parse error or exception makes validation fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Histcopy.Properties;

namespace Histcopy.Files;

internal static class LicenseFile {
    /// <summary>
    /// 32 bytes serve as the AES key, and bytes 8 to 23 of the same array serve as the IV.
    /// </summary>
    private static readonly byte[] _aesKey =
    [
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
    ];

    public static bool Validate(string fileName)
    {
        var now = DateTime.Today;
        // Both bounds are inclusive: an EndDate given without a time parses to midnight, which
        // equals DateTime.Today on that last day.
        return Validate(fileName, out var beginDate, out var endDate) && now >= beginDate && now <= endDate;
    }

    public static bool Validate(string fileName, out DateTime beginDate, out DateTime endDate)
    {
        beginDate = default;
        endDate = default;
        try
        {
            if (XDocument.Load(fileName).Element("License") is not XElement license)
                return false;

            if (license.Element("Id")?.Value is not string id)
                return false;
            if (license.Element("Name")?.Value is not string product)
                return false;
            if (license.Element("Licensee")?.Value is not string user)
                return false;
            if (license.Element("Quantity")?.Value is not string quantity)
                return false;
            if (license.Element("BeginDate")?.Value is not string beginDateText)
                return false;
            if (license.Element("EndDate")?.Value is not string endDateText)
                return false;
            if (license.Element("Signature")?.Value is not string signature)
                return false;

            if (!DateTime.TryParse(beginDateText, out beginDate))
                return false;
            if (!DateTime.TryParse(endDateText, out endDate))
                return false;

            using var rsa = System.Security.Cryptography.RSA.Create();
            rsa.ImportRSAPublicKey(Decrypt(Resources.PublicKey), out _);
            // The signed text is the six raw element texts joined by commas in this fixed order,
            // not the parsed dates, so each must match the signed text exactly.
            var text = string.Join(',', id, product, user, quantity, beginDateText, endDateText);
            var textByte = Encoding.UTF8.GetBytes(text);
            var signatureByte = Convert.FromBase64String(signature);
            // PSS padding with SHA-256 must match what the signer used, or verification returns
            // false.
            return rsa.VerifyData(textByte, signatureByte, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Aes.Create defaults to CBC with PKCS7 padding, which this decryption relies on.
    /// </summary>
    private static byte[] Decrypt(byte[] data) {
        using var aes = Aes.Create();
        using var decryptor = aes.CreateDecryptor(_aesKey, _aesKey.AsSpan()[8..24].ToArray());
        using var stream = new MemoryStream(data);
        using var cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Read);
        using var result = new MemoryStream();
        cryptoStream.CopyTo(result);
        return result.ToArray();
    }
}
