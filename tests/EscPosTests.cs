/*
 * Checks ESC/POS output: the first and last bytes of the test ticket, how EscPosEncoding writes
 * the euro sign for each code page, and the drawer pulse command for each pin.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace DorbeMex.Tests;

public class EscPosTests
{
    /// <summary>
    /// Passes if buscado appears at any offset; when bytes is shorter than buscado, the range is
    /// empty or invalid and the test fails either way.
    /// </summary>
    static void Contiene(byte[] bytes, byte[] buscado)
        => Assert.Contains(Enumerable.Range(0, bytes.Length - buscado.Length + 1), i => bytes.Skip(i).Take(buscado.Length).SequenceEqual(buscado));

    [Fact]
    public void Test_ticket_starts_with_reset_table_centre_bold_title_and_ends_with_cut()
    {
        var bytes = EscPosBuilder.BuildTestTicket(32, EscPosCodePage.Cp858);

        var inicio = new byte[] { 0x1B, (byte)'@', 0x1B, (byte)'t', 19, 0x1B, (byte)'a', 1, 0x1B, (byte)'E', 1 }
            .Concat(Encoding.ASCII.GetBytes("CONTROLGES\n")).Concat(new byte[] { 0x1B, (byte)'E', 0 });
        // The 25 bytes are the 11 command bytes, the 11-byte title line and the 3 bytes that
        // switch bold off.
        Assert.Equal(inicio, bytes.Take(25));
        // The last three bytes must be the cut command.
        Assert.Equal(new byte[] { 0x1D, (byte)'V', 1 }, bytes.Skip(bytes.Length - 3));
        // CP858: á = 0xA0, ñ = 0xA4, € = 0xD5; 32 guiones por línea.
        Contiene(bytes, new byte[] { (byte)' ', 0xA0, 0x82 });
        Contiene(bytes, Encoding.ASCII.GetBytes("12,50 ").Concat(new byte[] { 0xD5 }).ToArray());
        Contiene(bytes, Encoding.ASCII.GetBytes("\n" + new string('-', 32) + "\n"));
    }

    [Fact]
    public void Euro_is_written_EUR_where_the_table_has_no_euro_sign()
    {
        // Both tables without a euro sign give the same five bytes: the euro becomes EUR and ñ
        // stays a single byte.
        Assert.Equal(new byte[] { (byte)'5', (byte)'E', (byte)'U', (byte)'R', 0xA4 }, EscPosEncoding.Encode("5€ñ", EscPosCodePage.Cp437));
        Assert.Equal(new byte[] { (byte)'5', (byte)'E', (byte)'U', (byte)'R', 0xA4 }, EscPosEncoding.Encode("5€ñ", EscPosCodePage.Cp850));
        Assert.Equal(new byte[] { (byte)'5', 0xD5, 0xA4 }, EscPosEncoding.Encode("5€ñ", EscPosCodePage.Cp858));
    }

    [Fact]
    public void Drawer_kick_pulses_pin_2_unless_pin_5_is_asked()
    {
        // Pin 2, the default, puts 0 in the third byte and pin 5 puts 1; the two timing bytes do
        // not change.
        Assert.Equal(new byte[] { 0x1B, (byte)'p', 0, 25, 250 }, EscPosBuilder.BuildDrawerKick());
        Assert.Equal(new byte[] { 0x1B, (byte)'p', 1, 25, 250 }, EscPosBuilder.BuildDrawerKick(5));
    }
}
