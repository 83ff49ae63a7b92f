using System.Windows.Controls;
using RetroFluxer.Services;

namespace RetroFluxer;

// Kopierschutz-Wahl: Nutzerwahl, erkannte Wahl und der Hinweistext dazu.
public partial class MainWindow
{
	/// <summary>Bei einer Wahl durch den Nutzer fällt der Hinweis der Erkennung weg.</summary>
	void Protection_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
	{
		if (!_ready) return;
		// Changes raised by AutoSelect keep the detection note; only a user's own choice clears
		// it.
		if (!_settingProtection)
		{
			if (sender == ProtectionBox) _readProtNote = null;
			else _writeProtNote = null;
		}
		UpdateAll();
	}

	/// <summary>Trägt den erkannten Schutz ein, merkt ihn aber nicht als Nutzerwahl.</summary>
	void AutoSelect(System.Windows.Controls.ComboBox box, CopyProtection p, string? note)
	{
		_settingProtection = true;
		// The finally resets the flag even if selection throws, so later user changes are not
		// mistaken for automatic ones.
		try { SelectProtection(box, p.Id); }
		finally { _settingProtection = false; }
		if (box == ProtectionBox) _readProtNote = note; else _writeProtNote = note;
		UpdateAll();
	}

	static string ProtectionText(CopyProtection p, string? note)
	{
		var b = new System.Text.StringBuilder();
		if (note != null) b.Append("✓ ").Append(note).Append('\n');
		b.Append(Loc.TrText(p.Description));
		// Die eingestellten Werte zeigen
		if (p.UseFlux) b.Append(Loc.TrF($"\nEinstellungen: Spur {p.StartTrack}–{p.EndTrack} · {p.Revs} Umdrehungen · {p.ReadRetries} Lese-/{p.WriteRetries} Schreibversuche")).Append(p.HalfTracks ? Loc.Tr(" · Halbspuren") : "");
		if (p.Support == "erkannt") b.Append(Loc.Tr("\nWird bitgenau gesichert – ob die Kopie auf Diskette läuft, ist bei diesem Verfahren nicht garantiert."));
		return b.ToString();
	}

	static string FluxTypeText(string ext) => ext switch
	{
		".g64" => Loc.Tr(".g64 – alle GCR-Bits inkl. Kopierschutz (empfohlen)"),
		".nbz" => Loc.Tr(".nbz – wie G64, im nibtools-Format (gepackt)"),
		".nib" => Loc.Tr(".nib – wie G64, im nibtools-Format"),
		".d64" => Loc.Tr(".d64 – nur DOS-Sektoren (Schutz geht verloren)"),
		_ => ext
	};
}
