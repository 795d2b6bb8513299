/*
 * Reads a pasted JSON Web Token without relying on it. Decode cleans the text, splits it on dots
 * and Base64Url-decodes the header and payload. It then fills a JwtResult with indented JSON, the
 * header fields, one ClaimRow per payload property and a list of risk flags. Analyze runs last and
 * reads the dates back out of the already rendered claim rows, so BuildClaims must run before it.
 * Verify runs separately: it checks the third segment against a caller-supplied algorithm and key
 * and returns a SignatureStatus and a message. CreateSampleHs256 produces a signed HS256 token
 * that both paths accept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TokenGUARD.Core;

/// <summary>
/// Flag severity, also used for JwtResult.ValidityLevel, where Info is the default left when Decode
/// stops before Analyze.
/// </summary>
public enum FlagLevel { Info, Warn, Bad, Good }
/// <summary>
/// Outcome of Verify: NotChecked when no key is given, Error for a malformed token or any thrown
/// exception, Unsupported for algorithms outside the HS, RS, PS and ES prefixes.
/// </summary>
public enum SignatureStatus { NotChecked, Valid, Invalid, Unsupported, Error }

/// <summary>
/// One payload property as displayed: Value is the rendered text, with a readable date appended for
/// timestamps, and Note is the ClaimNotes description or empty.
/// </summary>
public sealed class ClaimRow
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    public string Note { get; init; } = "";
}

public sealed class Flag
{
    public FlagLevel Level { get; init; }
    public string Text { get; init; } = "";
}

/// <summary>
/// Filled by Decode; Ok becomes true once header and payload decode from Base64Url, even if they
/// are not JSON, in which case Alg, Typ, Kid and Claims stay empty.
/// </summary>
public sealed class JwtResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Set only for a five-segment token; Error is then filled too and Ok stays false.
    /// </summary>
    public bool IsEncrypted { get; set; }
    public string Error { get; set; } = "";
    public string HeaderJson { get; set; } = "";
    public string PayloadJson { get; set; } = "";
    public string Alg { get; set; } = "";
    public string Typ { get; set; } = "";
    public string Kid { get; set; } = "";
    /// <summary>
    /// Analyze reads exp, nbf, iat, aud and iss from these rows rather than from the JSON.
    /// </summary>
    public List<ClaimRow> Claims { get; } = new();
    public List<Flag> Flags { get; } = new();
    /// <summary>
    /// Set only by Analyze, so it stays empty when Decode returns an error.
    /// </summary>
    public string ValiditySummary { get; set; } = "";
    public FlagLevel ValidityLevel { get; set; }
}

/// <summary>Décodage (Base64Url), correction et analyse heuristique d'un JWT.</summary>
public static class Jwt
{
    private static readonly HashSet<string> KnownClaims = new(StringComparer.Ordinal)
    { "iss", "sub", "aud", "exp", "nbf", "iat", "jti" };

    /// <summary>
    /// Ordinal lookup, so claim names are case-sensitive; a name not listed gets an empty note.
    /// </summary>
    private static readonly Dictionary<string, string> ClaimNotes = new(StringComparer.Ordinal)
    {
        ["iss"] = "Emetteur", ["sub"] = "Sujet", ["aud"] = "Audience", ["exp"] = "Expiration",
        ["nbf"] = "Valide a partir de", ["iat"] = "Emis le", ["jti"] = "Identifiant unique du jeton",
        ["azp"] = "Partie autorisee", ["appid"] = "ID de l'application (Entra v1)",
        ["azpacr"] = "Methode d'auth du client", ["scp"] = "Scopes delegues", ["scope"] = "Scopes delegues",
        ["roles"] = "Roles applicatifs", ["wids"] = "Roles d'annuaire (Entra)",
        ["tid"] = "Tenant (Entra)", ["oid"] = "Objet utilisateur (Entra)",
        ["upn"] = "UPN", ["unique_name"] = "Nom unique", ["preferred_username"] = "Nom d'utilisateur",
        ["amr"] = "Methodes d'authentification", ["acr"] = "Niveau d'authentification",
        ["ver"] = "Version du jeton", ["kid"] = "ID de cle de signature", ["nonce"] = "Nonce (anti-rejeu)",
        ["groups"] = "Groupes"
    };

    // ---------- Décodage principal ----------

    public static JwtResult Decode(string token)
    {
        var r = new JwtResult();
        // Null, empty or whitespace-only input stops here, before Sanitize calls Trim on it.
        if (string.IsNullOrWhiteSpace(token)) { r.Error = "Aucun jeton fourni."; return r; }

        token = Sanitize(token);
        // Sanitize can empty a non-blank string, for example input made only of a pair of quotes.
        if (token.Length == 0) { r.Error = "Aucun jeton fourni."; return r; }

        var parts = token.Split('.');
        // Five segments is the JWE compact form, reported as encrypted rather than as a format
        // error.
        if (parts.Length == 5)
        {
            r.IsEncrypted = true;
            r.Error = "Jeton JWE chiffre (5 segments) : le contenu est chiffre et ne peut pas etre decode sans la cle de dechiffrement. TokenGUARD lit les JWT signes (JWS), qui ont 3 segments.";
            return r;
        }
        if (parts.Length != 3)
        {
            r.Error = BuildFormatError(parts.Length);
            return r;
        }

        string headerJson, payloadJson;
        // Any decoding exception, such as the FormatException for an invalid length or character,
        // becomes a message naming the failing segment.
        try { headerJson = DecodeSegment(parts[0]); }
        catch { r.Error = "Header illisible (Base64Url invalide)."; return r; }
        try { payloadJson = DecodeSegment(parts[1]); }
        catch { r.Error = "Payload illisible (Base64Url invalide)."; return r; }

        // Pretty falls back to the raw decoded text when it is not JSON, so something is still
        // shown.
        r.HeaderJson = Pretty(headerJson);
        r.PayloadJson = Pretty(payloadJson);
        // Set before JSON parsing: segments that decode but hold no JSON still give Ok with empty
        // header fields and no claims.
        r.Ok = true;

        // SafeParse returns null for non-JSON; a using on a null reference disposes nothing and is
        // allowed.
        using var header = SafeParse(headerJson);
        using var payload = SafeParse(payloadJson);

        if (header is not null)
        {
            r.Alg = GetString(header.RootElement, "alg");
            r.Typ = GetString(header.RootElement, "typ");
            r.Kid = GetString(header.RootElement, "kid");
        }
        // Claims must exist before Analyze, which takes dates and aud/iss presence from r.Claims.
        if (payload is not null) BuildClaims(payload.RootElement, r);

        Analyze(r);
        return r;
    }

    private static void BuildClaims(JsonElement root, JwtResult r)
    {
        // A payload that is valid JSON but not an object, such as an array or number, yields no
        // claims.
        if (root.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in root.EnumerateObject())
        {
            var name = prop.Name;
            var value = RenderValue(prop.Value);
            var note = ClaimNotes.TryGetValue(name, out var n) ? n : "";

            // Horodatages : conversion lisible si numériques et dans les dates représentables.
            if ((name == "exp" || name == "nbf" || name == "iat") &&
                prop.Value.ValueKind == JsonValueKind.Number &&
                prop.Value.TryGetInt64(out var epoch) &&
                epoch >= DateTimeOffset.MinValue.ToUnixTimeSeconds() && epoch <= DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            {
                // The range check keeps FromUnixTimeSeconds from throwing; out-of-range values,
                // fractional numbers and string timestamps keep their plain rendering. Example:
                // 1700000000 becomes "1700000000  (date)" with the date in the machine's local
                // time zone.
                var dt = DateTimeOffset.FromUnixTimeSeconds(epoch).ToLocalTime();
                value = $"{epoch}  ({dt:yyyy-MM-dd HH:mm:ss})";
            }
            r.Claims.Add(new ClaimRow { Name = name, Value = value, Note = note });
        }
    }

    /// <summary>
    /// Appends flags in a fixed order (algorithm, kid, dates, aud/iss) and sets the validity
    /// summary. Example: RS256 with a kid, exp one hour away and aud and iss present raises one
    /// Info flag, so Good is appended at the end.
    /// </summary>
    private static void Analyze(JwtResult r)
    {
        // Algorithme
        var alg = r.Alg;
        // Only "none" and the HS prefix are compared ignoring case; RS, ES and PS match
        // case-sensitively, and any other non-empty value such as EdDSA gets no algorithm flag.
        if (string.Equals(alg, "none", StringComparison.OrdinalIgnoreCase))
            r.Flags.Add(new Flag { Level = FlagLevel.Bad, Text = "alg = none : jeton non signe (dangereux, jamais a accepter en production)." });
        else if (alg.StartsWith("HS", StringComparison.OrdinalIgnoreCase))
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = $"alg = {alg} : signature symetrique (HMAC). Le secret doit rester confidentiel cote serveur." });
        else if (alg.StartsWith("RS") || alg.StartsWith("ES") || alg.StartsWith("PS"))
            r.Flags.Add(new Flag { Level = FlagLevel.Info, Text = $"alg = {alg} : signature asymetrique." });
        else if (string.IsNullOrEmpty(alg))
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Aucun algorithme (alg) declare dans le header." });

        // The missing-kid note applies to every algorithm except HS* and none, including an empty
        // or unrecognised alg.
        if (string.IsNullOrEmpty(r.Kid) && !alg.StartsWith("HS", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(alg, "none", StringComparison.OrdinalIgnoreCase))
            r.Flags.Add(new Flag { Level = FlagLevel.Info, Text = "Pas de 'kid' : la cle de signature n'est pas identifiee dans le header." });

        // Dates
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // GetUnix parses the rendered claim text, so these are null when the claim is absent or
        // its text does not start with a digit, such as a negative number.
        var exp = GetUnix(r, "exp");
        var nbf = GetUnix(r, "nbf");
        var iat = GetUnix(r, "iat");

        // A present but unparsable exp also takes this branch and is reported as missing.
        if (exp is null)
        {
            r.Flags.Add(new Flag { Level = FlagLevel.Bad, Text = "Pas de claim 'exp' : le jeton n'expire jamais." });
            r.ValiditySummary = "Aucune expiration (exp absent).";
            r.ValidityLevel = FlagLevel.Bad;
        }
        else if (exp <= now)
        {
            // An exp equal to now already counts as expired.
            var ago = TimeSpan.FromSeconds(now - exp.Value);
            r.ValiditySummary = $"EXPIRE depuis {Human(ago)}.";
            r.ValidityLevel = FlagLevel.Bad;
            r.Flags.Add(new Flag { Level = FlagLevel.Bad, Text = "Jeton expire." });
        }
        else
        {
            var left = TimeSpan.FromSeconds(exp.Value - now);
            r.ValiditySummary = $"Valide encore {Human(left)}.";
            r.ValidityLevel = FlagLevel.Good;
            // Example: exp 90000 seconds ahead gives "Valide encore 1j 1h 0m" plus the
            // long-lifetime warning; millisecond timestamps, clamped by GetUnix to the largest
            // representable second, always land here.
            if (left.TotalHours > 24)
                r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Duree de vie tres longue (> 24h) : surface d'attaque accrue en cas de vol." });
        }

        if (nbf is not null && nbf > now)
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = $"Pas encore valide (nbf dans {Human(TimeSpan.FromSeconds(nbf.Value - now))})." });
        // The 120-second allowance keeps small clock differences between issuer and this machine
        // from being flagged.
        if (iat is not null && iat > now + 120)
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "iat dans le futur : horloge desynchronisee ou jeton falsifie ?" });

        // Claims sensibles
        if (!r.Claims.Any(c => c.Name == "aud"))
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Pas de claim 'aud' : verifiez que le destinataire est bien controle." });
        // aud and iss are checked only for presence by name; their values are not inspected.
        if (!r.Claims.Any(c => c.Name == "iss"))
            r.Flags.Add(new Flag { Level = FlagLevel.Warn, Text = "Pas de claim 'iss' : l'emetteur n'est pas identifie." });

        // Any Warn or Bad flag raised above suppresses this closing Good flag.
        if (r.Flags.Count == 0 || r.Flags.All(f => f.Level == FlagLevel.Info))
            r.Flags.Add(new Flag { Level = FlagLevel.Good, Text = "Aucun signal de risque majeur detecte." });
    }

    // ---------- Vérification de signature ----------

    public static SignatureStatus Verify(string token, string alg, string keyMaterial, out string detail)
    {
        // Checks the signature with the alg argument, not the header value, and always leaves a
        // readable message in detail. The format is checked before the key, so a missing key
        // returns NotChecked even when the signature segment is not valid Base64Url.
        detail = "";
        token = Sanitize(token);
        var parts = token.Split('.');
        if (parts.Length != 3) { detail = "Format invalide."; return SignatureStatus.Error; }
        if (string.IsNullOrWhiteSpace(keyMaterial)) { detail = "Cle / secret manquant."; return SignatureStatus.NotChecked; }

        // The signing input is the first two segments as received after Sanitize, joined by a dot,
        // as ASCII bytes.
        var signed = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
        byte[] sig;
        try { sig = Base64UrlDecode(parts[2]); }
        catch { detail = "Signature Base64Url invalide."; return SignatureStatus.Error; }

        try
        {
            // An HS value other than HS256, HS384 or HS512 falls back to HMAC-SHA256; the secret
            // is used as its UTF-8 bytes, not Base64-decoded.
            if (alg.StartsWith("HS", StringComparison.OrdinalIgnoreCase))
            {
                using HMAC hmac = alg.ToUpperInvariant() switch
                {
                    "HS256" => new HMACSHA256(Encoding.UTF8.GetBytes(keyMaterial)),
                    "HS384" => new HMACSHA384(Encoding.UTF8.GetBytes(keyMaterial)),
                    "HS512" => new HMACSHA512(Encoding.UTF8.GetBytes(keyMaterial)),
                    _ => new HMACSHA256(Encoding.UTF8.GetBytes(keyMaterial))
                };
                var computed = hmac.ComputeHash(signed);
                // FixedTimeEquals returns false when the lengths differ, so a truncated signature
                // reads as Invalid rather than Error.
                var ok = CryptographicOperations.FixedTimeEquals(computed, sig);
                detail = ok ? "Signature HMAC valide." : "Signature HMAC invalide (mauvais secret ?).";
                return ok ? SignatureStatus.Valid : SignatureStatus.Invalid;
            }

            if (alg.StartsWith("RS") || alg.StartsWith("PS"))
            {
                using var rsa = RSA.Create();
                // Key parsing failures throw and are turned into Error by the catch below.
                ImportPublic(rsa, keyMaterial);
                var hash = HashFor(alg);
                // PS uses PSS padding and RS uses PKCS#1 v1.5; the hash comes from the numeric
                // suffix.
                var padding = alg.StartsWith("PS") ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
                var ok = rsa.VerifyData(signed, sig, hash, padding);
                detail = ok ? "Signature RSA valide." : "Signature RSA invalide.";
                return ok ? SignatureStatus.Valid : SignatureStatus.Invalid;
            }

            if (alg.StartsWith("ES"))
            {
                using var ecdsa = ECDsa.Create();
                // ES keys are accepted only as PEM text, while RSA keys may also be bare Base64.
                ecdsa.ImportFromPem(keyMaterial);
                var hash = HashFor(alg);
                // JWS utilise le format P1363 (r||s).
                var ok = ecdsa.VerifyData(signed, sig, hash);
                detail = ok ? "Signature ECDSA valide." : "Signature ECDSA invalide.";
                return ok ? SignatureStatus.Valid : SignatureStatus.Invalid;
            }

            // Reached for none, EdDSA or any other prefix.
            detail = $"Algorithme {alg} non pris en charge pour la verification.";
            return SignatureStatus.Unsupported;
        }
        catch (Exception ex)
        {
            // Covers key import failures, unreadable PEM and cryptographic errors, passing the
            // exception message to the user.
            detail = "Erreur de verification : " + ex.Message;
            return SignatureStatus.Error;
        }
    }

    /// <summary>
    /// After trimming, "BEGIN" anywhere selects PEM import; other text goes to the DER path below,
    /// where invalid Base64 throws FormatException.
    /// </summary>
    private static void ImportPublic(RSA rsa, string keyMaterial)
    {
        var s = keyMaterial.Trim();
        if (s.Contains("BEGIN"))
        {
            rsa.ImportFromPem(s);
            return;
        }
        // Base64 DER (PKCS#1).
        byte[] der = Convert.FromBase64String(s);
        rsa.ImportRSAPublicKey(der, out _);
    }

    private static HashAlgorithmName HashFor(string alg)
    {
        // Suffix match: RS384, PS384 and ES384 give SHA-384, the 512 variants SHA-512, and any
        // other string, including one with no number, SHA-256.
        if (alg.EndsWith("384")) return HashAlgorithmName.SHA384;
        if (alg.EndsWith("512")) return HashAlgorithmName.SHA512;
        return HashAlgorithmName.SHA256;
    }

    // ---------- Utilitaires ----------

    /// <summary>Nettoie un jeton coller depuis une capture, un courriel, un code ou un navigateur.</summary>
    private static string Sanitize(string token)
    {
        // Steps run in order: trim, strip one matching pair of enclosing quotes, drop Bearer
        // and/or Authorization: prefixes, trim trailing commas and semicolons, then delete all
        // whitespace. Example: a quoted Authorization: Bearer a.b.c; ends as a.b.c.
        var s = token.Trim();

        // Guillemets englobants (" ... " ou ' ... ').
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
            s = s[1..^1].Trim();

        // Préfixes courants collés avec le jeton.
        if (s.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        if (s.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
        {
            s = s["Authorization:".Length..].Trim();
        }
        // This second check handles the "Authorization: Bearer" form, where Bearer only appears
        // after the first prefix is removed.
        if (s.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) s = s[7..];

        // Ponctuation finale parasite (virgule / point-virgule en fin de ligne).
        s = s.TrimEnd(',', ';');

        // Espaces et retours a la ligne au milieu (copie tronquee ou sur plusieurs lignes).
        var sb = new StringBuilder(s.Length);
        // Whitespace is deleted rather than treated as a separator, so a token broken across lines
        // is rejoined; this also removes extra spaces left after a Bearer prefix.
        foreach (var c in s)
        {
            if (!char.IsWhiteSpace(c)) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Message d'erreur de format plus actionnable selon le nombre de segments trouve.</summary>
    private static string BuildFormatError(int segments)
    {
        // Turns the segment count into a hint: one segment means no dot, two a missing signature,
        // and four or more than five several tokens or non-JWT content.
        return segments switch
        {
            1 => "Ce n'est pas un JWT : aucun point trouve. Un JWT a la forme header.payload.signature (3 parties separees par des points).",
            2 => "2 segments seulement : la signature manque ou le jeton a ete tronque a la copie. Recollez-le en entier.",
            4 or > 5 => $"{segments} segments trouves : vous avez probablement colle plusieurs jetons a la suite, ou un contenu qui n'est pas un JWT (cookie, cle, JSON...). Collez UN seul jeton (3 segments : header.payload.signature). Astuce : le bouton 'Exemple' insere un jeton valide de demonstration.",
            _ => $"Format JWT invalide : {segments} segment(s), 3 attendus (header.payload.signature)."
        };
    }

    /// <summary>Jeton HS256 d'exemple, signe avec le secret fourni.</summary>
    public static string CreateSampleHs256(string secret)
    {
        // iat and nbf are now and exp is an hour later, so Decode reports the sample as valid for
        // about sixty minutes; Verify with HS256 and the same secret returns Valid.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = "{\"alg\":\"HS256\",\"typ\":\"JWT\",\"kid\":\"demo-key-1\"}";
        var payload = "{\"iss\":\"https://login.microsoftonline.com/00000000-0000-0000-0000-000000000000/v2.0\"," +
                      "\"aud\":\"api://tokenguard-demo\",\"sub\":\"AAAAAAAAAAAAAAAAAAAAAA\",\"oid\":\"11111111-2222-3333-4444-555555555555\"," +
                      "\"tid\":\"00000000-0000-0000-0000-000000000000\",\"upn\":\"alex.martin@demo.example\"," +
                      "\"name\":\"Alex Martin\",\"scp\":\"User.Read Mail.Read\",\"roles\":[\"Reader\"]," +
                      $"\"amr\":[\"pwd\",\"mfa\"],\"ver\":\"2.0\",\"iat\":{now},\"nbf\":{now},\"exp\":{now + 3600}" + "}";

        // The HMAC covers the ASCII of these two encoded segments joined by a dot, the same
        // signing input Verify rebuilds.
        string H = Base64UrlEncode(Encoding.UTF8.GetBytes(header));
        string P = Base64UrlEncode(Encoding.UTF8.GetBytes(payload));
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var sig = hmac.ComputeHash(Encoding.ASCII.GetBytes(H + "." + P));
        return H + "." + P + "." + Base64UrlEncode(sig);
    }

    /// <summary>
    /// Standard Base64 with the padding removed and + and / mapped to - and _.
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static string DecodeSegment(string seg) => Encoding.UTF8.GetString(Base64UrlDecode(seg));

    private static byte[] Base64UrlDecode(string input)
    {
        // Restores the standard alphabet and the padding Base64Url omits: a length of 3 modulo 4
        // gets one "=", 2 gets two. A length of 1 modulo 4 is never valid and makes
        // FromBase64String throw.
        string s = input.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Returns null instead of throwing for non-JSON text; a non-null result must be disposed by
    /// the caller.
    /// </summary>
    private static JsonDocument? SafeParse(string json)
    {
        try { return JsonDocument.Parse(json); } catch { return null; }
    }

    private static string Pretty(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Re-serialises the parsed root indented; any parse failure returns the input
            // unchanged.
            return JsonSerializer.Serialize(doc.RootElement, new JsonSerializerOptions { WriteIndented = true });
        }
        catch { return json; }
    }

    /// <summary>
    /// Returns "" when the element is not an object, the property is missing or its value is not a
    /// JSON string, so a numeric kid reads as empty.
    /// </summary>
    private static string GetString(JsonElement obj, string name) =>
        obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// Strings lose their quotes, numbers keep their source text, and arrays flatten recursively
    /// into comma-separated items (["pwd","mfa"] becomes "pwd, mfa"); objects appear as raw JSON.
    /// </summary>
    private static string RenderValue(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString() ?? "",
        JsonValueKind.Number => v.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => "null",
        JsonValueKind.Array => string.Join(", ", v.EnumerateArray().Select(RenderValue)),
        _ => v.GetRawText()
    };

    /// <summary>
    /// Works on the rendered text, so a string claim starting with digits also parses and
    /// "1700000000.5" gives 1700000000. A leading minus sign or other non-digit returns null, as
    /// does a digit run too long for long.
    /// </summary>
    private static long? GetUnix(JwtResult r, string name)
    {
        var row = r.Claims.FirstOrDefault(c => c.Name == name);
        if (row is null) return null;
        // La valeur peut contenir "1700000000  (2023-...)", on prend le numérique initial,
        // borné à la dernière date représentable (ex. horodatage en millisecondes).
        var digits = new string(row.Value.TakeWhile(char.IsDigit).ToArray());
        return long.TryParse(digits, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? Math.Min(v, DateTimeOffset.MaxValue.ToUnixTimeSeconds()) : null;
    }

    /// <summary>
    /// Shows at most three units and truncates rather than rounds. Example: 90061 seconds gives "1j
    /// 1h 1m", 3725 gives "1h 2m" and 59 gives "59s".
    /// </summary>
    private static string Human(TimeSpan t)
    {
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}j {t.Hours}h {t.Minutes}m";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
        return $"{t.Seconds}s";
    }
}
