/*
 * Holds the public RSA key that manifest signatures are checked against, plus the algorithm label
 * and key id that ManifestTrust uses in its check and its rejection text. CreateVerifier builds a
 * new RSA instance from the embedded modulus and exponent on each call.
 */
using System.Security.Cryptography;

namespace SyriLio.UpdateHost;

internal static class ReleaseAuthority
{
    public const string SignatureAlgorithm = "RSA-PSS-SHA256";
    public const string KeyId = "PROD-V2-9D4B9476";

    // Public modulus/exponent are the complete trust anchor baked into this build.
    private const string PublicKeyModulusBase64 =
        "5GQ7ZBsDRXuhRPPH/x8dkJY25t6JiEI8+bjtDVZCGksWYJP3eGzIuCVn5K1pdvO54n3/esh825NzVZzHIP7r3xbsLga+k45gNee8tZBKdrDR2yOiR5eBvuuppp8NJ9ulmEYQ9zmRTZUTpFm2AzhVYRxOiu95Oi/pLRcZcjiGoF5x4GASfF4Z++V2KviRhKg1unxG5qW3fOjaPBYEzUMaxmRTafNrzwRP0shy1qKdZ0jxBru5wMKSoAK9Hrc9i3IMyOrrzDkh3lrBiHN3VVR6QtjS+LRj8iO6etJ8wR7FmvHqq62B3UuzVNkd8qBoNWP/VFGeD0kNJ3fbJKXCm2wKyM3lTsfMJPal/pL5iGnradd2m7nTO559yBqbJ6OIt7NrhLW6L1IJ6Ix7J4avgKwH10+G+KB3SEK9qLOH3MeILv6y7LnmkPfBS5+U4eCD161XMmB8tUzN7jbbrZV7+3Tgle9cg+9o72e91ZLUtg687F+WedlOCBpogRFaQBuMjmtptuZsIXX/Rjapi4WcTPVzMPsMo6AYpET+1UYUXtEseDQxuqjr097QQ0/rLckZi24Kn/INjWs7YpluAslK3cLd7L1eqgWvAaIBgSGjxzvmUMJ2s8ZcRH4uAn/yCnijsdVgz2VunwjlNrjIWrz5G6c8MqkCux35txYgtbkdMd4zl6E=";
    private const string PublicKeyExponentBase64 = "AQAB";

    /// <summary>
    /// Imports only the modulus and exponent, giving a public-only key that can verify but not
    /// sign. The caller owns the returned instance and must dispose it.
    /// </summary>
    public static RSA CreateVerifier()
    {
        var parameters = new RSAParameters
        {
            Modulus = Convert.FromBase64String(PublicKeyModulusBase64),
            Exponent = Convert.FromBase64String(PublicKeyExponentBase64)
        };
        var rsa = RSA.Create();
        rsa.ImportParameters(parameters);
        return rsa;
    }
}
