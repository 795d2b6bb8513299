/*
 * Tests Jwt.Decode and Jwt.Verify against tokens built by hand. Make encodes a header and payload
 * as base64url segments and signs them with any supplied function, so the tests control each byte
 * of the token. Decode cases check the parsed header, claim notes, the validity summary and the
 * risk flags. Verify cases check the SignatureStatus and detail for HMAC, RSA PKCS#1 and PSS,
 * ECDSA, and input it cannot check. Times are set relative to Now, so the expectations hold
 * whenever the tests run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TokenGUARD.Core;
using Xunit;

namespace TokenGUARD.Tests;

public class JwtTests
{
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Base64url as used in JWT segments: the '=' padding is dropped, '+' becomes '-' and '/'
    /// becomes '_'.
    /// </summary>
    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // Jeton header.payload.signature, signe par la fonction donnee.
    private static string Make(string header, string payload, Func<byte[], byte[]> sign)
    {
        var signed = B64(Encoding.UTF8.GetBytes(header)) + "." + B64(Encoding.UTF8.GetBytes(payload));
        // The signature covers the ASCII bytes of the encoded "header.payload" text, which Verify
        // must rebuild; changing either segment afterwards breaks it.
        return signed + "." + B64(sign(Encoding.ASCII.GetBytes(signed)));
    }

    private static string Hs256(string payload, string secret = "secret") =>
        Make("""{"alg":"HS256","typ":"JWT"}""", payload, d => HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), d));

    /// <summary>
    /// A one-byte placeholder signature is enough here because decoding and flag analysis are
    /// checked without any key.
    /// </summary>
    private static JwtResult Decode(string alg, string payload) =>
        Jwt.Decode(Make($$"""{"alg":"{{alg}}"}""", payload, _ => new byte[] { 1 }));

    [Fact]
    public void Decode_ReadsHeaderClaimsDatesAndFlags()
    {
        var exp = Now + 3600;
        var token = Make("""{"alg":"HS256","typ":"JWT","kid":"k1"}""",
            $$"""{"iss":"moi","aud":"api","exp":{{exp}},"roles":["a","b"],"perso":1}""",
            d => HMACSHA256.HashData("secret"u8.ToArray(), d));

        var r = Jwt.Decode(token);

        Assert.True(r.Ok);
        Assert.Equal(("HS256", "JWT", "k1"), (r.Alg, r.Typ, r.Kid));
        Assert.Contains("\"kid\": \"k1\"", r.HeaderJson);
        var claims = r.Claims.ToDictionary(c => c.Name);
        Assert.Equal("Emetteur", claims["iss"].Note);
        Assert.Equal("a, b", claims["roles"].Value);
        // perso is not a registered claim, so it gets no note.
        Assert.Equal("", claims["perso"].Note);
        // A date claim shows the raw seconds, two spaces, then the local date in parentheses.
        Assert.Equal($"{exp}  ({DateTimeOffset.FromUnixTimeSeconds(exp).ToLocalTime():yyyy-MM-dd HH:mm:ss})", claims["exp"].Value);
        Assert.StartsWith("Valide encore ", r.ValiditySummary);
        Assert.Equal(FlagLevel.Good, r.ValidityLevel);
        // This token has kid, iss, aud and a one-hour exp, and exactly one flag is expected, a
        // warning.
        Assert.Equal(FlagLevel.Warn, Assert.Single(r.Flags).Level);
    }

    [Fact]
    public void SampleToken_DecodesAndVerifiesWithItsSecret()
    {
        var token = Jwt.CreateSampleHs256("demo");
        var r = Jwt.Decode(token);

        Assert.True(r.Ok);
        Assert.Equal("demo-key-1", r.Kid);
        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(token, r.Alg, "demo", out _));
    }

    [Theory]
    [InlineData("\"{0}{1}\"")]
    [InlineData("Authorization: Bearer {0}{1}")]
    [InlineData("Bearer {0}{1},")]
    [InlineData("{0}\r\n  {1}")]
    public void Paste_IsCleanedBeforeDecodeAndVerify(string paste)
    {
        var token = Hs256($$"""{"sub":"x","exp":{{Now + 60}}}""");
        // The token is split at character 20, so the CRLF-and-spaces case breaks the token in its
        // middle, while the other patterns wrap it in quotes or a Bearer prefix.
        var pasted = string.Format(paste, token[..20], token[20..]);

        Assert.True(Jwt.Decode(pasted).Ok);
        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(pasted, "HS256", "secret", out _));
    }

    /// <summary>
    /// A blank input and a quoted empty string both count as no token. Other inputs fail on segment
    /// count or on unreadable base64 or JSON in the header or payload.
    /// </summary>
    [Theory]
    [InlineData(" ", "Aucun jeton fourni.")]
    [InlineData("\"\"", "Aucun jeton fourni.")]
    [InlineData("abc", "Ce n'est pas un JWT")]
    [InlineData("a.b", "2 segments seulement")]
    [InlineData("a.b.c.d", "4 segments trouves")]
    [InlineData("!!!.e30.x", "Header illisible")]
    [InlineData("e30.!!!.x", "Payload illisible")]
    public void Decode_ExplainsFormatErrors(string token, string error)
    {
        var r = Jwt.Decode(token);

        Assert.False(r.Ok);
        Assert.False(r.IsEncrypted);
        Assert.StartsWith(error, r.Error);
    }

    [Fact]
    public void Decode_RecognisesEncryptedJwe()
    {
        // Five segments are read as an encrypted JWE: the result is not Ok, but IsEncrypted is
        // set.
        var r = Jwt.Decode("a.b.c.d.e");

        Assert.False(r.Ok);
        Assert.True(r.IsEncrypted);
    }

    [Fact]
    public void Analyze_RaisesTheRiskFlags()
    {
        var now = Now;
        bool Has(JwtResult r, FlagLevel level, string text) => r.Flags.Any(f => f.Level == level && f.Text.StartsWith(text));

        // alg none must raise a Bad flag and must not also warn about a missing kid.
        var none = Decode("none", $$"""{"iss":"i","aud":"a","exp":{{now + 60}}}""");
        Assert.True(Has(none, FlagLevel.Bad, "alg = none"));
        Assert.DoesNotContain(none.Flags, f => f.Text.StartsWith("Pas de 'kid'"));

        var expired = Decode("HS256", $$"""{"iss":"i","aud":"a","exp":{{now - 7200}}}""");
        Assert.True(Has(expired, FlagLevel.Bad, "Jeton expire."));
        // exp is 7200 s in the past, shown as 2h 0m.
        Assert.Equal(("EXPIRE depuis 2h 0m.", FlagLevel.Bad), (expired.ValiditySummary, expired.ValidityLevel));

        var noExp = Decode("HS256", """{"iss":"i","aud":"a"}""");
        Assert.True(Has(noExp, FlagLevel.Bad, "Pas de claim 'exp'"));
        Assert.Equal(("Aucune expiration (exp absent).", FlagLevel.Bad), (noExp.ValiditySummary, noExp.ValidityLevel));

        // exp is two days plus 60 s ahead, which triggers the long-lifetime warning. nbf and iat
        // are 600 s ahead. Without iss or aud, no Good flag may appear.
        var r = Decode("HS256", $$"""{"exp":{{now + 2 * 86400 + 60}},"nbf":{{now + 600}},"iat":{{now + 600}}}""");
        Assert.True(Has(r, FlagLevel.Warn, "Duree de vie tres longue"));
        Assert.True(Has(r, FlagLevel.Warn, "Pas encore valide"));
        Assert.True(Has(r, FlagLevel.Warn, "iat dans le futur"));
        Assert.True(Has(r, FlagLevel.Warn, "Pas de claim 'aud'"));
        Assert.True(Has(r, FlagLevel.Warn, "Pas de claim 'iss'"));
        Assert.DoesNotContain(r.Flags, f => f.Level == FlagLevel.Good);

        // Horodatages en millisecondes : hors des dates lisibles, le jeton est lu quand meme.
        var ms = Decode("HS256", $$"""{"exp":{{now * 1000}},"nbf":{{now * 1000}},"iat":{{now * 1000}}}""");
        // now*1000 is past the largest date that can be shown, so exp is shown as the bare number.
        // The nbf value still counts as in the future.
        Assert.Equal($"{now * 1000}", ms.Claims[0].Value);
        Assert.StartsWith("Valide encore ", ms.ValiditySummary);
        Assert.True(Has(ms, FlagLevel.Warn, "Pas encore valide"));
    }

    [Fact]
    public void Analyze_SaysGoodWhenOnlyInfoFlagsAreRaised()
    {
        var r = Decode("RS256", $$"""{"iss":"i","aud":"a","exp":{{Now + 60}}}""");

        // With RS256 and iss, aud and exp all present, only Info flags and one Good flag are
        // expected.
        Assert.Equal(new[] { FlagLevel.Info, FlagLevel.Info, FlagLevel.Good }, r.Flags.Select(f => f.Level));
    }

    [Fact]
    public void Verify_Hmac()
    {
        var token = Make("""{"alg":"HS512"}""", "{}", d => HMACSHA512.HashData("secret"u8.ToArray(), d));

        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(token, "HS512", "secret", out _));
        Assert.Equal(SignatureStatus.Invalid, Jwt.Verify(token, "HS512", "autre", out var detail));
        Assert.Equal("Signature HMAC invalide (mauvais secret ?).", detail);
        // A whitespace-only secret is treated as absent, so nothing is checked.
        Assert.Equal(SignatureStatus.NotChecked, Jwt.Verify(token, "HS512", " ", out _));
    }

    [Fact]
    public void Verify_RsaWithPemOrDerKeyAndPss()
    {
        using var rsa = RSA.Create(2048);
        var pem = rsa.ExportSubjectPublicKeyInfoPem();
        // The base64 DER is a PKCS#1 RSAPublicKey rather than SubjectPublicKeyInfo, so Verify has
        // to accept both key forms.
        var der = Convert.ToBase64String(rsa.ExportRSAPublicKey());
        var rs256 = Make("""{"alg":"RS256"}""", "{}", d => rsa.SignData(d, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var ps384 = Make("""{"alg":"PS384"}""", "{}", d => rsa.SignData(d, HashAlgorithmName.SHA384, RSASignaturePadding.Pss));

        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(rs256, "RS256", pem, out _));
        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(rs256, "RS256", der, out _));
        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(ps384, "PS384", pem, out _));
        // A PSS signature checked with an RS algorithm fails, which shows that the padding comes
        // from alg.
        Assert.Equal(SignatureStatus.Invalid, Jwt.Verify(ps384, "RS384", pem, out _));

        var parts = rs256.Split('.');
        // The payload is replaced while the original signature is kept, so the signed bytes no
        // longer match.
        var tampered = $"{parts[0]}.{B64("""{"admin":true}"""u8.ToArray())}.{parts[2]}";
        Assert.Equal(SignatureStatus.Invalid, Jwt.Verify(tampered, "RS256", pem, out _));
    }

    [Fact]
    public void Verify_Ecdsa()
    {
        // ES512 is paired with curve P-521 and SHA-512.
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP521);
        var token = Make("""{"alg":"ES512"}""", "{}", d => ec.SignData(d, HashAlgorithmName.SHA512));

        Assert.Equal(SignatureStatus.Valid, Jwt.Verify(token, "ES512", ec.ExportSubjectPublicKeyInfoPem(), out var detail));
        Assert.Equal("Signature ECDSA valide.", detail);
    }

    /// <summary>
    /// Cases: an unsupported EdDSA token, a token with no signature segment, a signature that is
    /// not base64, and a key that cannot be parsed.
    /// </summary>
    [Theory]
    [InlineData("a.b.cc", "EdDSA", "cle", SignatureStatus.Unsupported)]
    [InlineData("a.b", "HS256", "secret", SignatureStatus.Error)]
    [InlineData("a.b.!!!", "HS256", "secret", SignatureStatus.Error)]
    [InlineData("a.b.cc", "RS256", "pas une cle", SignatureStatus.Error)]
    public void Verify_ReportsWhatItCannotCheck(string token, string alg, string key, SignatureStatus expected)
    {
        Assert.Equal(expected, Jwt.Verify(token, alg, key, out var detail));
        // Every status other than success still explains itself through a non-empty detail.
        Assert.NotEqual("", detail);
    }
}
