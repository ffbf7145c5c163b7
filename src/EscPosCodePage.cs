namespace DorbeMex;

/// <summary>
/// Páginas de códigos de la impresora (número que se envía con ESC t).
/// </summary>
public enum EscPosCodePage
{
    Cp437 = 0,
    Cp850 = 2,
    Cp858 = 19,
}
