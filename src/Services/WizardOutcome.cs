using System;

namespace RetroFluxer.Services
{
    /// <summary>Ergebnis des Kopier-Assistenten.</summary>
    public sealed class WizardOutcome
    {
        public string? ProtectionId;
        public string System = "", SystemId = "", Title = "", Protection = "", Method = "", Drive = "", Result = "ungetestet";
        public bool Raw;
        /// <summary>
        /// Target test grade: 0 suitable, 1 partly suitable, anything else unsuitable.
        /// </summary>
        public int? TargetTest;      // null = gar nicht
        public bool Copied;
        public bool? Verified;       // null = nicht geprüft
        public bool EmulatorStarted;
        public bool? BootProbe;      // null = nicht ausgeführt
        /// <summary>
        /// Set when the outcome object is created, not when the copy finishes.
        /// </summary>
        public DateTime When = DateTime.Now;
    }
}
