using System.Text;

namespace DorbeMex;

/// <summary>Pasa el texto del ticket a los bytes de la tabla de códigos elegida en la impresora.</summary>
public static class EscPosEncoding
{
    public static byte[] Encode(string text, EscPosCodePage codePage)
    {
        int windows = codePage switch
        {
            EscPosCodePage.Cp437 => 437,
            EscPosCodePage.Cp858 => 858,
            _ => 850,
        };
        // Solo la 858 tiene el símbolo del euro.
        if (codePage != EscPosCodePage.Cp858)
            text = text.Replace("€", "EUR");
        return Encoding.GetEncoding(windows).GetBytes(text);
    }
}
