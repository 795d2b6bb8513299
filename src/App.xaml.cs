using System.Linq;
using System.Windows;
using TokenGUARD.Core;
using TokenGUARD.Dialogs;

namespace TokenGUARD;

public partial class App : Application
{
    // Secret du jeton d'exemple, pris quand aucun jeton n'est passe.
    private const string DemoSecret = "tokenguard-demo-secret";

    // Arguments : <jwt> [secret HMAC, ou cle publique RSA (PEM ou DER base64) ou EC (PEM)].
    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Without arguments the sample token is built and decoded, so the app always has something
        // to show.
        var token = e.Args.Length > 0 ? e.Args[0] : Jwt.CreateSampleHs256(DemoSecret);
        // A token given alone gets an empty key; only the sample token is paired with DemoSecret.
        var key = e.Args.Length > 1 ? e.Args[1] : e.Args.Length > 0 ? "" : DemoSecret;

        var r = Jwt.Decode(token);
        if (!r.Ok) { GuardDialog.Error(r.Error); return; }

        Jwt.Verify(token, r.Alg, key, out var detail);
        // Shown in this order: validity, signature detail, flags, then claims.
        var lines = new[] { r.ValiditySummary, detail }
            .Concat(r.Flags.Select(f => $"[{f.Level}] {f.Text}"))
            .Concat(r.Claims.Select(c => $"{c.Name} = {c.Value}" + (c.Note.Length > 0 ? $"  ({c.Note})" : "")));
        GuardDialog.Info(string.Join("\n", lines));
    }
}
