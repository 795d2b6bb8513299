using System.Collections.Generic;

namespace TokenGUARD.Localization;

/// <summary>Textes de l'interface dans la langue courante.</summary>
public static class Loc
{
    /// <summary>
    /// Static and shared by every caller, so setting it switches all later lookups.
    /// </summary>
    public static Lang Current { get; set; } = Lang.Fr;

    private static readonly Dictionary<string, (string Fr, string En)> Texts = new()
    {
        ["App_Title"] = ("TokenGUARD", "TokenGUARD")
    };

    /// <summary>Texte de la cle dans la langue courante, ou la cle elle-meme si elle est inconnue.</summary>
    public static string T(string key) =>
        Texts.TryGetValue(key, out var t) ? (Current == Lang.En ? t.En : t.Fr) : key;
}
