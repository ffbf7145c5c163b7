namespace DorbeMex;

/// <summary>Resultado de un trabajo de impresión.</summary>
public enum PrintOutcome
{
    Printed = 0,
    Queued = 1,
    Failed = 2,
    Duplicate = 3,
}
