using System;
using System.Threading.Tasks;

namespace RetroFluxer.Services;

/// <summary>
///   Eine Reihe von Datenträgern hintereinander: auf das Einlegen warten, den Datenträger
///   bearbeiten, auf das Herausnehmen warten und den nächsten anfordern.
/// </summary>
public sealed class DiskSeries
{
	public int PollMs = 500;
	public int SettleMs = 800;

	readonly Func<IFluxDevice> _open;
	readonly string _drive;
	Action? _gone;

	public DiskSeries(Func<IFluxDevice> open, string drive)
	{
		_open = open;
		_drive = drive;
	}

	public enum Phase { WaitInsert, Work, WaitRemove }

	public async Task RunAsync(Action<Phase> phase, Func<Task> work, Func<bool> cancel)
	{
		bool first = true;
		while (!cancel())
		{
			// In der ersten Runde wird nur auf das Einlegen gewartet, nicht auf das Herausnehmen.
			bool wasIn = !first;
			phase(first ? Phase.WaitInsert : Phase.WaitRemove);
			first = false;
			if (!await Task.Run<bool>(() =>
			{
				using var d = _open();
				// Devices without a disk sensor cannot run a series.
				var s = d as IDiskSensor ?? throw new InvalidOperationException(Loc.Tr("Dieses Gerät meldet keinen Diskettenwechsel."));
				// Removal counts only when the drive reports removed and no longer inserted. If no
				// disk is in, this wait is skipped.
				if (wasIn && s.DiskInserted(_drive) && !Wait(() => s.DiskRemoved(_drive) && !s.DiskInserted(_drive), cancel))
					return false;
				// Der vorige Datenträger ist herausgenommen
				if (wasIn)
					_gone?.Invoke();
				if (!Wait(() => s.DiskInserted(_drive), cancel))
					return false;
				// Der Kopf soll sie nicht während des Einlaufens anfahren
				Pause(SettleMs, cancel);
				// A cancel during the settle time ends the series without work.
				return !cancel();
			}))
				return;
			phase(Phase.Work);
			await work();
		}
	}

	public event Action Removed { add => _gone += value; remove => _gone -= value; }

	bool Wait(Func<bool> test, Func<bool> cancel)
	{
		while (!cancel())
		{
			if (test())
				return !cancel();
			Pause(PollMs, cancel);
		}
		return false;
	}

	static void Pause(int ms, Func<bool> cancel)
	{
		// Sleeps in 50 ms slices so cancel is checked at least every 50 ms. When ms is 0, it does
		// not sleep.
		for (int i = 0; i < ms && !cancel(); i += 50)
			System.Threading.Thread.Sleep(Math.Min(50, ms));
	}
}
