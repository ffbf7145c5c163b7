/*
 * Holds the shared look of the settings screens: one fixed palette, fonts and sizes, plus factory
 * methods that return ready-styled labels, inputs, buttons and card panels. Screens call these
 * methods instead of setting colors and fonts themselves, so every control built here gets the
 * same palette and measurements. Only the read-only colors and the constants are shared between
 * calls. Each call builds and returns a new control.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DorbeMex;

/// <summary>
/// Paleta y métodos de fábrica de controles compartidos por las pantallas de configuración.
/// </summary>
public static class Estilo
{
    // Paleta para que la configuración transmita la misma marca del POS:
    // verde como acento, pizarra clara como lienzo y muchísimo aire entre bloques.
    public static readonly Color Verde = Color.FromArgb(22, 190, 120);
    public static readonly Color VerdeOscuro = Color.FromArgb(16, 160, 100);
    public static readonly Color VerdeSuave = Color.FromArgb(232, 249, 241);
    public static readonly Color Cabecera = Color.FromArgb(20, 27, 34);
    public static readonly Color Fondo = Color.FromArgb(244, 246, 248);
    public static readonly Color Tarjeta = Color.White;
    public static readonly Color Borde = Color.FromArgb(222, 227, 233);
    public static readonly Color Texto = Color.FromArgb(26, 32, 39);
    public static readonly Color TextoSuave = Color.FromArgb(104, 115, 130);
    public static readonly Color TextoClaro = Color.FromArgb(236, 240, 244);
    public static readonly Color Ambar = Color.FromArgb(217, 141, 28);
    public static readonly Color Rojo = Color.FromArgb(209, 52, 42);

    /// <summary>
    /// Each of these properties builds a new Font on every read, so every control gets its own
    /// instance.
    /// </summary>
    public static Font Normal => new Font("Segoe UI", 9.75f);
    public static Font Fuerte => new Font("Segoe UI Semibold", 9.75f);
    public static Font Pequena => new Font("Segoe UI", 8.5f);
    public static Font Titulo => new Font("Segoe UI Semibold", 12f);
    public static Font TituloCabecera => new Font("Segoe UI Semibold", 11f);

    /// <summary>
    /// These fixed heights and widths keep labels and fields in a straight two-column layout: every
    /// label is AnchoEtiqueta wide and every input is AnchoCampo wide.
    /// </summary>
    public const int AltoCampo = 30;
    public const int AltoBoton = 36;
    public const int AnchoEtiqueta = 170;
    public const int AnchoCampo = 300;

    /// <summary>
    /// AutoSize is off and width and height are fixed, so labels line up with the 30-pixel fields
    /// beside them with the text vertically centered.
    /// </summary>
    public static Label Etiqueta(string texto) => new Label
    {
        Text = texto, Font = Normal, ForeColor = Texto,
        AutoSize = false, Width = AnchoEtiqueta, Height = AltoCampo,
        TextAlign = ContentAlignment.MiddleLeft,
    };

    /// <summary>Texto de ayuda gris debajo de un campo (misma fuente y color en todo el programa).</summary>
    public static Label Ayuda(string texto) => new Label
    {
        Text = texto, Font = Pequena, ForeColor = TextoSuave,
        AutoSize = true, MaximumSize = new Size(470, 0),
        Margin = new Padding(0, 0, 0, 4),
    };

    public static Label TituloSeccion(string texto) => new Label
    {
        Text = texto, Font = Titulo, ForeColor = Texto,
        AutoSize = true, Margin = new Padding(0, 0, 0, 6),
    };

    public static ComboBox Desplegable() => new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
        Font = Normal, Width = AnchoCampo, Height = AltoCampo,
        BackColor = Tarjeta, ForeColor = Texto,
    };

    public static TextBox Texto1Linea() => new TextBox
    {
        Font = Normal, Width = AnchoCampo, BorderStyle = BorderStyle.FixedSingle, ForeColor = Texto,
    };

    /// <summary>
    /// Minimum and Maximum are set before Value, and Value is clamped into range, because
    /// NumericUpDown throws when Value falls outside its limits. For example, Numero(1, 10, 25)
    /// shows 10. Math.Clamp itself throws if min is greater than max.
    /// </summary>
    public static NumericUpDown Numero(int min, int max, int valor) => new NumericUpDown
    {
        Font = Normal, Width = 110, Minimum = min, Maximum = max,
        Value = System.Math.Clamp(valor, min, max), BorderStyle = BorderStyle.FixedSingle, ForeColor = Texto,
    };

    // CheckBox con margen vertical para que no salgan pisados unos contra otros.
    public static CheckBox Casilla(string texto, bool marcada) => new CheckBox
    {
        Text = texto, Checked = marcada, Font = Normal, ForeColor = Texto,
        AutoSize = true, Margin = new Padding(0, 4, 0, 4),
    };

    /// <summary>
    /// Primary action: green fill, white text and a darker green border.
    /// </summary>
    public static Button BotonPrincipal(string texto, int ancho = 130) =>
        Boton(texto, ancho, Verde, Color.White, VerdeOscuro);

    /// <summary>
    /// Secondary action: white fill, the normal text color and a light border.
    /// </summary>
    public static Button BotonSecundario(string texto, int ancho = 130) =>
        Boton(texto, ancho, Tarjeta, Texto, Borde);

    /// <summary>
    /// UseVisualStyleBackColor is off so the flat BackColor is drawn instead of the system theme.
    /// The right margin of 8 spaces out buttons placed in a row.
    /// </summary>
    private static Button Boton(string texto, int ancho, Color fondo, Color letra, Color borde) => new Button
    {
        Text = texto, Width = ancho, Height = AltoBoton, Font = Fuerte,
        BackColor = fondo, ForeColor = letra, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
        UseVisualStyleBackColor = false, Margin = new Padding(0, 0, 8, 0),
        FlatAppearance = { BorderColor = borde, BorderSize = 1 },
    };

    /// <summary>Panel blanco con borde fino opcional y padding para que el texto "respire".</summary>
    public static Panel PanelTarjeta(bool conBorde = true)
    {
        // A padding of 18 keeps child controls away from the edges and from the drawn border.
        var p = new Panel { BackColor = Tarjeta, Padding = new Padding(18) };
        if (conBorde)
        {
            // The border is drawn on every Paint rather than through BorderStyle, so it can use
            // the Borde color.
            p.Paint += (s, e) =>
            {
                var pan = (Panel)s!;
                using var pen = new Pen(Borde);
                // Width minus one and Height minus one are used because DrawRectangle covers one
                // pixel more than its size. Without them, the right and bottom edges would fall
                // outside the panel.
                e.Graphics.DrawRectangle(pen, 0, 0, pan.Width - 1, pan.Height - 1);
            };
        }
        return p;
    }
}
