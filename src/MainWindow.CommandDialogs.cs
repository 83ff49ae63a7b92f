using System;
using System.Windows;
using System.Windows.Controls;

namespace RetroFluxer;

public partial class MainWindow
{
    /// <summary>Knopf in die Knopfzeile eines Auswahlfensters setzen. Der Klick
    /// meldet tag (null = Abbrechen) und schließt das Fenster.</summary>
    /// <param name="main">True → Hauptknopf (Stil „Primary", Eingabetaste).</param>
    private void AddChoiceButton(Window w, StackPanel row, Action<string> choose,
        string label, string tag, bool main = false)
    {
        var b = new Button {
            Content = label,
            Padding = new Thickness(12, 5, 12, 5),
            Margin = new Thickness(6, 0, 0, 0),
            MinWidth = 84 };
        if (main) {
            b.Style = (Style)FindResource("Primary");
            b.IsDefault = true;
        }
        // A null tag also makes the button the cancel button, so Escape clicks it and reports null
        // as a cancel.
        if (tag == null)
            b.IsCancel = true;
        // The choice is reported first, and then the window is closed.
        b.Click += (_, _) => {
            choose(tag);
            w.Close();
        };
        row.Children.Add(b);
    }
}
