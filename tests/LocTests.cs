/*
 * Checks that Loc.T returns the App_Title text in French and in English, and returns an unknown
 * key unchanged.
 */
using TokenGUARD.Localization;
using Xunit;

namespace TokenGUARD.Tests;

public class LocTests
{
    [Fact]
    public void T_GivesTheTextOfTheCurrentLanguageOrTheKey()
    {
        Assert.Equal("TokenGUARD", Loc.T("App_Title"));
        Loc.Current = Lang.En;
        // Current is static and shared, so finally restores French for later tests.
        try { Assert.Equal("TokenGUARD", Loc.T("App_Title")); }
        finally { Loc.Current = Lang.Fr; }
        Assert.Equal("Cle_Inconnue", Loc.T("Cle_Inconnue"));
    }
}
