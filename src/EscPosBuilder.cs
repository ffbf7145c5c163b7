/*
 * Builds the raw byte streams sent to a receipt printer. The test receipt is assembled as one
 * string that mixes ESC/POS control sequences with text, then encoded with the chosen code page.
 * The drawer kick is a bare five-byte command that needs no encoding.
 */
using System;
using System.Text;

namespace DorbeMex;

/// <summary>
/// Construye tickets traducidos a bytes ESC/POS (texto + comandos).
/// </summary>
public static class EscPosBuilder
{
    private const string Init = "\x1B@";                  // ESC @ : reinicia la impresora
    private const string AlignCenter = "\u001Ba\x01";      // ESC a 1 : centrado
    private const string AlignLeft = "\u001Ba\0";          // ESC a 0 : izquierda
    private const string BoldOn = "\u001BE\x01";            // ESC E 1 : negrita on
    private const string BoldOff = "\u001BE\0";              // ESC E 0 : negrita off
    private const string Cut = "\x1DV\x01";               // GS V 1 : corte parcial

    /// <summary>Ticket de prueba.</summary>
    public static byte[] BuildTestTicket(int cols, EscPosCodePage codePage)
    {
        var b = new StringBuilder();
        b.Append(Init);
        // Goes right after ESC @ because the reset clears printer settings, so a table chosen
        // earlier would be lost.
        b.Append(SelectCodePage(codePage));
        // Bold is switched off after the newline, so only the title line prints bold.
        b.Append(AlignCenter).Append(BoldOn).Append(Marca.Nombre.ToUpperInvariant()).Append('\n').Append(BoldOff);
        b.Append("Print Agent ").Append(AppVersion.Current).Append('\n');
        // cols sets the width of the dashed rules, so 32 gives 32 dashes. It must not be negative,
        // because new string throws on a negative count.
        b.Append(new string('-', cols)).Append('\n');
        b.Append(AlignLeft);
        b.Append("Si puedes leer este ticket,\n");
        b.Append("la impresora está bien configurada.\n");
        b.Append('\n');
        b.Append("Acentos: áéíóú ÁÉÍÓÚ ñÑ üÜ ¿? ¡! ªº ç\n");
        b.Append("Importe: 12,50 € (si sale 'EUR' o raro,\n");
        b.Append("prueba a cambiar la tabla de códigos)\n");
        b.Append('\n');
        // Prints both the enum name and its numeric value, which is the byte sent with ESC t, so
        // the table in use can be read off the paper.
        b.Append("Tabla: ").Append(codePage).Append(" (ESC t ").Append((int)codePage).Append(")\n");
        b.Append("Fecha: ").Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm")).Append('\n');
        b.Append(new string('-', cols)).Append('\n');
        b.Append(AlignCenter).Append("*** PRUEBA CORRECTA ***\n");
        b.Append('\n').Append('\n').Append('\n');
        b.Append(Cut);
        // The codePage selected on the printer is the same one used to turn the text into bytes,
        // so accented characters land on the table the printer reads them with.
        return EscPosEncoding.Encode(b.ToString(), codePage);
    }

    /// <summary>Solo el comando de apertura de cajón (sin imprimir nada antes ni después).</summary>
    public static byte[] BuildDrawerKick(int pin = 2)
    {
        // ESC p m t1 t2 : pulso en el pin indicado (0 = patita 2 estándar, 1 = patita 5).
        return new byte[] { 0x1B, (byte)'p', (byte)(pin == 5 ? 1 : 0), 25, 250 };
    }

    /// <summary>Selecciona la tabla de códigos en la impresora (ESC t n). Idempotente: se puede repetir en cada trabajo.</summary>
    private static string SelectCodePage(EscPosCodePage codePage) => "\x1Bt" + (char)codePage;
}
