namespace DorbeMex;

/// <summary>Nombres de la marca que se muestran al usuario.</summary>
internal static class Marca
{
    public const string Nombre = "ControlGes";
    public const string Agente = "ControlGes Print Agent";
}
