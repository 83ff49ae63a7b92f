namespace RetroFluxer.Controls;

/// <summary>The activity light on the drive picture.</summary>
public enum DriveLed
{
    /// <summary>No job.</summary>
    Off,
    /// <summary>A job has ended without fault.</summary>
    Idle,
    /// <summary>The drive is working (the motor sound runs).</summary>
    Active,
    /// <summary>The last job failed.</summary>
    Error,
}
