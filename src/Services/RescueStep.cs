namespace RetroFluxer.Services;

/// <summary>Ein Leseschritt, der Lücken geschlossen hat.</summary>
public record RescueStep(
    int Round,                        // Runde
    SectorTrack Track,                // die betroffene Spur
    int PhysCyl,                      // angefahrener physischer Zylinder
    IReadOnlyList<int> New,           // Sektoren, die vorher fehlten
    int MissingAll,                   // Lücken auf der Diskette danach
    string How);                      // wie gelesen wurde
