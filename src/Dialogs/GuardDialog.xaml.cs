/*
 * Shows a modal, borderless message box. Info and Error default the title to the localized
 * application title and build a dialog. Configure sets the text, glyph and the Bad or Accent
 * brush. The dialog is owned by the main window when one is loaded, or centred on screen
 * otherwise, and then blocks in ShowDialog until OK closes it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TokenGUARD.Localization;

namespace TokenGUARD.Dialogs;

public partial class GuardDialog : Window
{
    public GuardDialog()
    {
        InitializeComponent();

        // La fenêtre est sans barre de titre système : on la fait glisser depuis n'importe où.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
    }

    private void Configure(string title, string message, bool error)
    {
        TitleText.Text = title;
        MessageText.Text = message;
        Glyph.Text = error ? "!" : "i";

        // FindResource throws if neither brush key can be resolved.
        var color = (Brush)FindResource(error ? "Bad" : "Accent");
        AccentBar.Background = color;
        Shield.Fill = color;
        OkButton.Background = color;
        OkButton.BorderBrush = color;
    }

    private void OnOk(object sender, RoutedEventArgs e) => Close();

    // ====================== Points d'entrée ======================

    /// <summary>Message d'information.</summary>
    public static void Info(string message, string? title = null)
        => ShowDialogFor(message, title ?? Loc.T("App_Title"), error: false);

    /// <summary>Message d'erreur.</summary>
    public static void Error(string message, string? title = null)
        => ShowDialogFor(message, title ?? Loc.T("App_Title"), error: true);

    private static void ShowDialogFor(string message, string title, bool error)
    {
        var dlg = new GuardDialog();
        dlg.Configure(title, message, error);

        var main = Application.Current?.MainWindow;
        // WPF makes the first window created the MainWindow, which may be this dialog, and a
        // window cannot own itself.
        if (main is not null && main.IsLoaded && !ReferenceEquals(main, dlg))
        {
            dlg.Owner = main;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dlg.ShowDialog();
    }
}
