/*
 * Builds the print agent's settings window. It has a header with the server status and the pending
 * jobs, a left sidebar of sections, a content area, and a footer with Save and two test buttons.
 * The constructor creates the input controls from the current AppConfig values and adds the four
 * docked areas. It then registers each section through AnadirApartado, which pairs a sidebar
 * button with a panel, and MostrarApartado shows one panel at a time. Save copies every control
 * back into the config, persists it, sets Windows startup, restarts the HTTP server and reports
 * the result from IsRunning and ActualPort. In every printer combo, index 0 means "use the
 * default", and a saved printer no longer installed stays selected with a suffix that ReadPrinter
 * strips off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorbeMex;

/// <summary>
/// Ventana de configuración al estilo estándar de Windows: una barra lateral con los apartados
/// (Impresoras · Ticket · Conexión · Avanzado) y el panel del apartado elegido a la derecha.
///
/// Aquí se decide qué impresora usa cada tipo de documento, de modo que
/// ControlGes pueda decirle "esto es de cocina, mándalo a la impresora de la cocina".
/// </summary>
public class ConfigForm : Form
{
    /// <summary>
    /// The same config object is read to fill the controls and written to directly by Save and
    /// CheckUpdatesNow.
    /// </summary>
    private readonly AppConfig _config;
    private readonly HttpServer _server;
    private readonly PrintQueue _queue;
    private readonly UpdateChecker _updates;

    // Controles del panel "Impresoras"
    private readonly ComboBox _defaultPrinterCombo = Estilo.Desplegable();
    /// <summary>
    /// Keyed by the ids in _docTypes and filled by PanelImpresoras. Save walks it to update
    /// PrintersByDocType, and ResolvePrinterFor indexes it by "ticket" and "cajon", so those keys
    /// must exist.
    /// </summary>
    private readonly Dictionary<string, ComboBox> _docTypeCombos = new();

    // Controles del panel "Ticket"
    private readonly NumericUpDown _portInput;
    private readonly NumericUpDown _colsInput;
    /// <summary>
    /// Holds CodePageOption records, which is why Save and TestPrint cast SelectedItem back to
    /// CodePageOption.
    /// </summary>
    private readonly ComboBox _codePageCombo = Estilo.Desplegable();
    /// <summary>
    /// Only two items: index 1 stands for pin 5 and any other index for pin 2, the same mapping in
    /// the constructor panel, Save and TestDrawer.
    /// </summary>
    private readonly ComboBox _drawerPinCombo = Estilo.Desplegable();

    // Controles del panel "Conexión"
    private readonly TextBox _allowedOriginsInput;

    // Controles del panel "Avanzado"
    private readonly CheckBox _autoStartCheck;
    private readonly CheckBox _retryQueueCheck;
    private readonly NumericUpDown _maxRetriesInput;
    private readonly TextBox _updateUrlInput = Estilo.Texto1Linea();

    // Estado
    private readonly Label _statusLabel = new();
    private readonly Panel _statusDot = new();
    private readonly Label _pendingLabel = new();
    private readonly Button _clearQueueBtn = Estilo.BotonSecundario("Descartar", ancho: 110);

    // Navegación por barra lateral
    private readonly Panel _contenido = new() { Dock = DockStyle.Fill, BackColor = Estilo.Fondo };
    private readonly List<Button> _navBotones = new();
    private readonly List<Panel> _paneles = new();
    /// <summary>
    /// Starts at -1 so the first MostrarApartado(0) is not skipped by its same-index check.
    /// </summary>
    private int _apartadoActivo = -1;

    /// <summary>
    /// Read by the dot's Paint handler. RefreshStatusLabel changes it and then invalidates the dot
    /// so it repaints in the new colour.
    /// </summary>
    private Color _colorEstado = Estilo.Verde;
    /// <summary>
    /// Assigned in ConstruirCabecera and null before that, hence the ?. on every call made from
    /// elsewhere.
    /// </summary>
    private Action? _recolocarCabecera;

    private const string UseDefaultPrinterText = "(usar la impresora por defecto)";
    private const string UseWindowsDefaultText = "(la predeterminada de Windows)";
    /// <summary>
    /// Appended to printer names missing from the current list. ReadPrinter removes exactly this
    /// text, so the two must stay identical.
    /// </summary>
    private const string MissingSuffix = "  (no encontrada)";

    // Los tipos de documento, en el mismo orden en que se muestran
    private readonly string[] _docTypes = { "ticket", "cocina", "barra", "caja", "cajon", "factura" };
    private readonly string[] _docLabels =
    {
        "Tickets de venta", "Comandas de cocina", "Comandas de barra",
        "Arqueo de caja (Z)", "Apertura de cajón", "Facturas (A4)"
    };

    public ConfigForm(AppConfig config, HttpServer server, PrintQueue queue, UpdateChecker updates)
    {
        _config = config;
        _server = server;
        _queue = queue;
        _updates = updates;

        // The minimum and maximum bound what the user can pick and therefore what Save can write
        // back.
        _portInput = Estilo.Numero(1024, 65530, _config.Port);
        _colsInput = Estilo.Numero(24, 64, _config.ColumnWidth);
        _maxRetriesInput = Estilo.Numero(1, 50, _config.MaxRetries);

        _autoStartCheck = Estilo.Casilla("Iniciar automáticamente con Windows", _config.AutoStartWithWindows);
        _retryQueueCheck = Estilo.Casilla("Reintentar si la impresora no responde", _config.RetryQueueEnabled);

        _allowedOriginsInput = new TextBox
        {
            Font = Estilo.Normal,
            Width = Estilo.AnchoCampo,
            Height = 62,
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.FixedSingle,
            ForeColor = Estilo.Texto
        };

        Text = "ControlGes Print Agent " + AppVersion.Current;
        ClientSize = new Size(1000, 478);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        BackColor = Estilo.Fondo;
        Font = Estilo.Normal;

        // Only a user close is turned into Hide, so the form and its unsaved edits survive
        // reopening; other close reasons, such as shutdown, proceed normally.
        FormClosing += (_, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
        // Hasta que la ventana se ve, Visible del botón Descartar es false: se recoloca al mostrarse.
        VisibleChanged += (_, _) => _recolocarCabecera?.Invoke();

        // The list is fetched once here and shared by every printer combo that PanelImpresoras
        // builds.
        PrinterCache.RefreshNow();
        var printers = PrinterCache.GetPrinters();

        // Añadir en orden inverso a la posición final para que DockStyle.Fill ocupe el hueco
        // correcto
        Controls.Add(_contenido);
        Controls.Add(ConstruirNavegacion());
        Controls.Add(ConstruirPie());
        // Docking handles the last-added control first. The header and footer therefore span the
        // full width, the sidebar fits between them, and _contenido, added first, fills the rest.
        Controls.Add(ConstruirCabecera());

        // Must run after the sidebar is in Controls, because AnadirApartado finds it there. The
        // call order also fixes the section indices 0 to 3 used by MostrarApartado.
        AnadirApartado("Impresoras", PanelImpresoras(printers));
        AnadirApartado("Ticket", PanelTicket());
        AnadirApartado("Conexión", PanelConexion());
        AnadirApartado("Avanzado", PanelAvanzado());

        // Shows the printers section and highlights its button.
        MostrarApartado(0);
        // Both refreshes change label text, which reruns the header layout through the TextChanged
        // handlers.
        RefreshStatusLabel();
        RefreshPendingLabel();
    }

    // =====================================================================
    //  Construcción de la ventana
    // =====================================================================

    private Control ConstruirCabecera()
    {
        var barra = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Estilo.Cabecera };

        // Izquierda: nombre del producto.
        var titulo = new Label
        {
            Text = "ControlGes Print Agent",
            Font = Estilo.TituloCabecera,
            ForeColor = Estilo.TextoClaro,
            AutoSize = true,
            Location = new Point(24, 9)
        };
        var version = new Label
        {
            Text = "versión " + AppVersion.Current,
            Font = Estilo.Pequena,
            ForeColor = Color.FromArgb(140, 152, 166),
            AutoSize = true,
            Location = new Point(26, 30)
        };
        barra.Controls.Add(titulo);
        barra.Controls.Add(version);

        // Derecha: estado + trabajos pendientes. Se maquetan de derecha a izquierda porque
        // el ancho del texto depende del estado y del número de pendientes.
        _statusDot.Size = new Size(10, 10);
        // The panel is only a drawing surface; the Paint handler draws the circle itself.
        _statusDot.BackColor = Color.Transparent;
        _statusDot.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(_colorEstado);
            // Subtracting 1 keeps the anti-aliased ellipse inside the 10×10 bounds so its edge is
            // not clipped.
            e.Graphics.FillEllipse(brush, 0, 0, _statusDot.Width - 1, _statusDot.Height - 1);
        };

        _statusLabel.Font = Estilo.Fuerte;
        _statusLabel.ForeColor = Estilo.TextoClaro;
        _statusLabel.AutoSize = true;
        _statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        _pendingLabel.Font = Estilo.Pequena;
        _pendingLabel.ForeColor = Color.FromArgb(140, 152, 166);
        _pendingLabel.AutoSize = true;

        _clearQueueBtn.Height = 28;
        _clearQueueBtn.Click += (_, _) => ClearQueue();

        barra.Controls.Add(_statusDot);
        barra.Controls.Add(_statusLabel);
        barra.Controls.Add(_pendingLabel);
        barra.Controls.Add(_clearQueueBtn);

        // Lays out from 24 px inside the right edge: the button first if visible, then a text
        // column whose left edge is set by the wider label, with the dot 18 px further left.
        // Example: bar width 1000 and button width 110 put the button at x=866 and leave derecha
        // at 852; a widest label of 200 puts both labels at 652 and the dot at 634.
        _recolocarCabecera = () =>
        {
            int derecha = barra.Width - 24;
            // Visible reads false while the form is hidden, so the button is left out of the
            // layout then; VisibleChanged reruns this once the window appears.
            if (_clearQueueBtn.Visible)
            {
                _clearQueueBtn.Location = new Point(derecha - _clearQueueBtn.Width, (barra.Height - _clearQueueBtn.Height) / 2);
                derecha -= _clearQueueBtn.Width + 14;
            }
            // La más ancha de las dos etiquetas decide dónde empieza la columna
            int anchoTexto = Math.Max(_statusLabel.Width, _pendingLabel.Width);
            int inicioTexto = derecha - anchoTexto;
            _statusLabel.Location = new Point(inicioTexto, 11);
            _pendingLabel.Location = new Point(inicioTexto, 31);
            _statusDot.Location = new Point(inicioTexto - 18, 16);
        };
        barra.Resize += (_, _) => _recolocarCabecera();
        // The labels are AutoSize, so a new text changes their width and the column must be
        // realigned.
        _statusLabel.TextChanged += (_, _) => _recolocarCabecera();
        _pendingLabel.TextChanged += (_, _) => _recolocarCabecera();

        return barra;
    }

    private Control ConstruirNavegacion()
    {
        var nav = new Panel
        {
            Dock = DockStyle.Left,
            Width = 188,
            BackColor = Color.FromArgb(249, 250, 251),
            Padding = new Padding(12, 16, 12, 16)
        };
        // Draws a 1 px border along the sidebar's right edge.
        nav.Paint += (s, e) =>
        {
            var p = (Panel)s!;
            using var linea = new Pen(Estilo.Borde);
            e.Graphics.DrawLine(linea, p.Width - 1, 0, p.Width - 1, p.Height);
        };

        // Stacks the section buttons top to bottom without wrapping.
        var lista = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = Color.Transparent
        };
        nav.Controls.Add(lista);
        // Se recorre después, al añadir los apartados
        nav.Tag = lista;
        return nav;
    }

    private Control ConstruirPie()
    {
        var pie = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Estilo.Tarjeta };
        // Draws a 1 px separator along the footer's top edge.
        pie.Paint += (s, e) =>
        {
            var p = (Panel)s!;
            using var linea = new Pen(Estilo.Borde);
            e.Graphics.DrawLine(linea, 0, 0, p.Width, 0);
        };

        var guardar = Estilo.BotonPrincipal("Guardar", 140);
        guardar.Click += (_, _) => Save();
        guardar.Anchor = AnchorStyles.Right | AnchorStyles.Top;

        var prueba = Estilo.BotonSecundario("Imprimir ticket de prueba", ancho: 190);
        prueba.Click += (_, _) => TestPrint();
        var cajon = Estilo.BotonSecundario("Abrir cajón", ancho: 130);
        cajon.Click += (_, _) => TestDrawer();

        var izquierda = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Location = new Point(24, 11),
            BackColor = Color.Transparent
        };
        izquierda.Controls.Add(prueba);
        izquierda.Controls.Add(cajon);
        pie.Controls.Add(izquierda);

        // The footer does not have its docked width yet, so this first position is provisional.
        // The Resize handler below places the button again once the real width is known.
        guardar.Location = new Point(pie.Width - guardar.Width - 24, 11);
        pie.Controls.Add(guardar);
        pie.Resize += (_, _) => guardar.Location = new Point(pie.Width - guardar.Width - 24, 11);
        return pie;
    }

    /// <summary>
    /// Añade un apartado: un botón en la barra lateral y su panel asociado.
    /// También recoge el contenedor de navegación preparado por ConstruirNavegacion.
    /// </summary>
    private void AnadirApartado(string nombre, Panel panel)
    {
        // Read before adding, so it equals this section's position in both _paneles and
        // _navBotones. The click lambda captures this copy.
        int indice = _paneles.Count;

        var boton = new Button
        {
            Text = "   " + nombre,
            Width = 162,
            Height = 42,
            Font = Estilo.Normal,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.Transparent,
            ForeColor = Estilo.Texto,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 0, 4),
            UseVisualStyleBackColor = false
        };
        boton.FlatAppearance.BorderSize = 0;
        boton.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 241, 244);
        boton.Click += (_, _) => MostrarApartado(indice);

        // El contenedor de navegación lo creó ConstruirNavegacion
        var lista = (FlowLayoutPanel)Controls.OfType<Panel>().First(p => p.Dock == DockStyle.Left).Tag!;
        lista.Controls.Add(boton);
        _navBotones.Add(boton);

        panel.Dock = DockStyle.Fill;
        // Every panel starts hidden, and MostrarApartado makes exactly one visible.
        panel.Visible = false;
        panel.AutoScroll = true;
        _contenido.Controls.Add(panel);
        _paneles.Add(panel);
    }

    private void MostrarApartado(int indice)
    {
        // A click on the already active section does nothing.
        if (indice == _apartadoActivo)
            return;

        _apartadoActivo = indice;
        // Uses the same index for _paneles and _navBotones, which relies on AnadirApartado always
        // adding to both lists together.
        for (int i = 0; i < _paneles.Count; i++)
        {
            _paneles[i].Visible = i == indice;
            var boton = _navBotones[i];
            bool activo = i == indice;
            boton.BackColor = activo ? Estilo.VerdeSuave : Color.Transparent;
            boton.ForeColor = activo ? Estilo.VerdeOscuro : Estilo.Texto;
            boton.Font = activo ? Estilo.Fuerte : Estilo.Normal;
        }
    }

    // =====================================================================
    //  Paneles de cada apartado
    // =====================================================================

    private Panel PanelImpresoras(List<string> impresoras)
    {
        var panel = NuevoPanel();
        // NuevoPanel stores the scrolling row list in Tag; rows go there, not into the outer
        // panel.
        var lista = (FlowLayoutPanel)panel.Tag!;

        lista.Controls.Add(Estilo.TituloSeccion("Qué impresora usa cada cosa"));

        var actualizar = Estilo.BotonSecundario("Actualizar lista de impresoras", ancho: 230);
        actualizar.Height = 30;
        actualizar.Margin = new Padding(0, 0, 0, 10);
        actualizar.Click += (_, _) => ReloadPrinters();
        lista.Controls.Add(actualizar);

        // Index 0 is the placeholder that ReadPrinter turns into null, meaning no default printer
        // is forced.
        _defaultPrinterCombo.Items.Add(UseWindowsDefaultText);
        foreach (var p in impresoras) _defaultPrinterCombo.Items.Add(p);
        SelectPrinter(_defaultPrinterCombo, _config.DefaultPrinter);
        lista.Controls.Add(Fila("Impresora por defecto", _defaultPrinterCombo));

        for (int i = 0; i < _docTypes.Length; i++)
        {
            var combo = Estilo.Desplegable();
            combo.Items.Add(UseDefaultPrinterText);
            foreach (var p in impresoras) combo.Items.Add(p);

            // When the type has no entry, TryGetValue leaves asignada null and SelectPrinter keeps
            // index 0.
            _config.PrintersByDocType.TryGetValue(_docTypes[i], out var asignada);
            SelectPrinter(combo, asignada);

            // Stored under the same id used in the config, so Save writes each choice back under
            // its own key.
            _docTypeCombos[_docTypes[i]] = combo;
            lista.Controls.Add(Fila(_docLabels[i], combo));
        }

        return panel;
    }

    private Panel PanelTicket()
    {
        var panel = NuevoPanel();
        var lista = (FlowLayoutPanel)panel.Tag!;

        lista.Controls.Add(Estilo.TituloSeccion("Formato del ticket"));
        lista.Controls.Add(Fila("Columnas (80mm ≈ 42-48)", _colsInput));

        // Primero las opciones y después la selección: el índice no existe hasta que hay elementos.
        _codePageCombo.Items.AddRange(new object[]
        {
            new CodePageOption(EscPosCodePage.Cp850, "CP850 — español completo (recomendada)"),
            new CodePageOption(EscPosCodePage.Cp858, "CP858 — igual que CP850 pero con €"),
            new CodePageOption(EscPosCodePage.Cp437, "CP437 — solo impresoras muy antiguas"),
        });
        // Maps the saved enum to its position in the list above, so the AddRange order must match.
        // Cp850 and any other value fall to index 0.
        _codePageCombo.SelectedIndex = _config.CodePage switch
        {
            EscPosCodePage.Cp437 => 2,
            EscPosCodePage.Cp858 => 1,
            _ => 0
        };
        lista.Controls.Add(Fila("Tabla de códigos", _codePageCombo));
        lista.Controls.Add(Sangrado(Estilo.Ayuda(
            "Determina cómo salen los acentos y la ñ. Imprime el ticket de prueba: si la línea " +
            "de acentos sale mal, cambia de tabla y vuelve a probar.")));

        lista.Controls.Add(Estilo.TituloSeccion("Cajón portamonedas"));

        _drawerPinCombo.Items.AddRange(new object[]
        {
            "Pin 2 (lo habitual)",
            "Pin 5 (algunos cajones y modelos Star/Bixolon)",
        });
        // Any saved pin other than 5 shows as pin 2, so saving without touching this writes 2.
        _drawerPinCombo.SelectedIndex = _config.DrawerPin == 5 ? 1 : 0;
        lista.Controls.Add(Fila("Contacto del cajón", _drawerPinCombo));
        lista.Controls.Add(Sangrado(Estilo.Ayuda(
            "Si el cajón no se abre y tampoco da ningún error, casi siempre es que está cableado " +
            "al otro pin. Cambia aquí y prueba con el botón de abajo.")));

        return panel;
    }

    private Panel PanelConexion()
    {
        var panel = NuevoPanel();
        var lista = (FlowLayoutPanel)panel.Tag!;

        lista.Controls.Add(Estilo.TituloSeccion("Conexión con ControlGes"));
        lista.Controls.Add(Fila("Puerto local", _portInput));
        lista.Controls.Add(Sangrado(Estilo.Ayuda(
            "Si estuviera ocupado, el Agente usa el siguiente libre (9100 a 9103). ControlGes los sondea todos.")));

        // Origins are shown one per line. Save also accepts commas and semicolons as separators.
        _allowedOriginsInput.Text = string.Join(Environment.NewLine, _config.AllowedOrigins);
        lista.Controls.Add(Fila("Dominios permitidos", _allowedOriginsInput, alto: 68));
        lista.Controls.Add(Sangrado(Estilo.Ayuda(
            "Uno por línea. \"*\" permite cualquiera. Escríbelos completos, con https:// — " +
            "por ejemplo https://tienda.example. Si falta el https:// se añade solo al guardar.")));

        return panel;
    }

    private Panel PanelAvanzado()
    {
        var panel = NuevoPanel();
        var lista = (FlowLayoutPanel)panel.Tag!;

        lista.Controls.Add(Estilo.TituloSeccion("Si la impresora no responde"));
        lista.Controls.Add(Sangrado(_retryQueueCheck));
        lista.Controls.Add(Fila("Número de reintentos", _maxRetriesInput));
        lista.Controls.Add(Sangrado(Estilo.Ayuda(
            "Los tickets que no puedan imprimirse se guardan y se reintentan solos, espaciando cada " +
            "vez más. Sobreviven a cerrar el Agente y a reiniciar el ordenador.")));

        lista.Controls.Add(Estilo.TituloSeccion("Actualizaciones"));

        // Edits to this field take effect only through Save or the "Buscar ahora" button.
        _updateUrlInput.Text = _config.UpdateCheckUrl;
        lista.Controls.Add(Fila("URL de comprobación", _updateUrlInput));

        var comprobar = Estilo.BotonSecundario("Buscar ahora", ancho: 140);
        comprobar.Height = 32;
        comprobar.Click += (_, _) => CheckUpdatesNow();
        lista.Controls.Add(Sangrado(comprobar));

        lista.Controls.Add(Sangrado(Estilo.Ayuda(
            "El Agente mira una vez al día si hay una versión nueva y lo dice en el menú de su icono; " +
            "nunca interrumpe un servicio. Déjalo vacío para que no se conecte a ningún sitio.")));

        lista.Controls.Add(Estilo.TituloSeccion("General"));
        lista.Controls.Add(Sangrado(_autoStartCheck));

        return panel;
    }

    private static Panel NuevoPanel()
    {
        // The padding keeps the rows away from the sidebar and the window edges.
        var panel = new Panel
        {
            BackColor = Estilo.Fondo,
            Padding = new Padding(28, 18, 20, 14)
        };

        // Docks to fill the padded area and scrolls by itself when a section has more rows than
        // fit.
        var lista = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.Transparent
        };
        panel.Controls.Add(lista);
        panel.Tag = lista;
        return panel;
    }

    /// <summary>Fila con la etiqueta a la izquierda y el control alineado en una columna fija.</summary>
    private static Control Fila(string etiqueta, Control campo, int alto = Estilo.AltoCampo)
    {
        // Same 180 px as the left margin in Sangrado, so help texts and checkboxes line up with
        // the fields.
        const int anchoEtiqueta = 180;
        var fila = new Panel
        {
            Width = 520,
            Height = alto + 4,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 2)
        };
        var label = Estilo.Etiqueta(etiqueta);
        label.Location = new Point(0, 0);
        label.Height = alto;
        campo.Location = new Point(anchoEtiqueta, 0);
        // Only combos are forced to the standard width; other fields keep the width they were
        // created with.
        if (campo is ComboBox) campo.Width = Estilo.AnchoCampo;
        fila.Controls.Add(label);
        fila.Controls.Add(campo);
        return fila;
    }

    /// <summary>Alinea un control con la columna de los campos, para avisos y casillas.</summary>
    private static Control Sangrado(Control c)
    {
        // Keeps the control's top margin, replaces the left with the field column offset and adds
        // 2 px below.
        c.Margin = new Padding(180, c.Margin.Top, 0, c.Margin.Bottom + 2);
        return c;
    }

    // =====================================================================
    //  Datos de los desplegables
    // =====================================================================

    /// <summary>
    /// Selecciona la impresora indicada. Si ya no existe — porque la han desinstalado o no está
    /// el cable puesto —, la deja seleccionada igualmente y marcada, para que no se pierda la
    /// configuración sin darse cuenta.
    /// </summary>
    private static void SelectPrinter(ComboBox combo, string? printerName)
    {
        // Starts at the placeholder, so a null or blank name leaves "use default" selected.
        combo.SelectedIndex = 0;
        if (string.IsNullOrWhiteSpace(printerName))
            return;

        // Needs an exact match with an item in the list.
        int i = combo.Items.IndexOf(printerName);
        if (i >= 0)
        {
            combo.SelectedIndex = i;
            return;
        }

        // Example: a saved name P1 that is not installed becomes the item "P1  (no encontrada)"
        // and is selected. ReadPrinter returns "P1" again, so a save without changes keeps the
        // assignment.
        combo.Items.Add(printerName + MissingSuffix);
        combo.SelectedIndex = combo.Items.Count - 1;
    }

    /// <summary>Lo elegido en el desplegable; null significa "usar la impresora por defecto".</summary>
    private static string? ReadPrinter(ComboBox combo)
    {
        // Both the placeholder (0) and no selection (-1) mean "use the default".
        if (combo.SelectedIndex <= 0)
            return null;

        // An item that is not a string reads as empty; every item added in this form is a string.
        var texto = combo.SelectedItem as string ?? "";
        return texto.EndsWith(MissingSuffix)
            ? texto[..^MissingSuffix.Length]
            : texto;
    }

    private void RefreshStatusLabel()
    {
        if (_server.IsRunning)
        {
            // A running server on a port other than the configured one means the configured port
            // was busy. It is shown in amber with both port numbers.
            bool desviado = _server.ActualPort != _config.Port;
            _statusLabel.Text = desviado
                ? $"Activo en el puerto {_server.ActualPort} (el {_config.Port} estaba ocupado)"
                : $"Activo en el puerto {_server.ActualPort}";
            _colorEstado = desviado ? Estilo.Ambar : Estilo.Verde;
            _statusDot.Invalidate();
        }
        else
        {
            // Falls back to a generic message when the server reports no error text.
            _statusLabel.Text = "Detenido — " + (_server.LastStartError ?? "no se pudo abrir el puerto");
            _colorEstado = Estilo.Rojo;
            _statusDot.Invalidate();
        }
        _recolocarCabecera?.Invoke();
    }

    private void RefreshPendingLabel()
    {
        int pending = _queue.CountPending();
        // Singular and plural wording for the count, with its own text for zero.
        _pendingLabel.Text = pending switch
        {
            0 => "sin trabajos pendientes",
            1 => "1 ticket pendiente de imprimir",
            _ => $"{pending} tickets pendientes de imprimir"
        };
        _pendingLabel.ForeColor = pending == 0 ? Color.FromArgb(140, 152, 166) : Estilo.Ambar;
        // The discard button appears only while jobs are pending; the header layout reruns because
        // its space changes.
        _clearQueueBtn.Visible = pending > 0;
        _recolocarCabecera?.Invoke();
    }

    private void ClearQueue()
    {
        // The count is read again here so the confirmation shows the current number.
        int pending = _queue.CountPending();
        var r = MessageBox.Show(this,
            $"Se descartarán {pending} trabajo(s) que no han llegado a imprimirse.\n\n" +
            "Esto no se puede deshacer: esos tickets no saldrán nunca.\n\n¿Continuar?",
            "ControlGes Print Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (r != DialogResult.Yes)
            return;

        // The label is refreshed after clearing so the count and the button match the new state.
        _queue.ClearPending();
        RefreshPendingLabel();
    }

    private void ReloadPrinters()
    {
        // The finally block restores the cursor even if the refresh throws.
        Cursor = Cursors.WaitCursor;
        try
        {
            PrinterCache.RefreshNow();
            var printers = PrinterCache.GetPrinters();

            RefillCombo(_defaultPrinterCombo, UseWindowsDefaultText, printers);
            foreach (var combo in _docTypeCombos.Values)
                RefillCombo(combo, UseDefaultPrinterText, printers);

            MessageBox.Show(this, $"Se han encontrado {printers.Count} impresora(s).",
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
    }

    private static void RefillCombo(ComboBox combo, string primero, List<string> impresoras)
    {
        // The current choice is read before the items are cleared and selected again afterwards. A
        // choice no longer listed returns with the missing suffix instead of being lost.
        var elegida = ReadPrinter(combo);
        // BeginUpdate and EndUpdate avoid repainting the combo for every item added.
        combo.BeginUpdate();
        combo.Items.Clear();
        combo.Items.Add(primero);
        foreach (var p in impresoras) combo.Items.Add(p);
        SelectPrinter(combo, elegida);
        combo.EndUpdate();
    }

    /// <summary>
    /// Comprueba ya mismo con la URL escrita en el campo, sin necesidad de guardar antes.
    /// </summary>
    private void CheckUpdatesNow()
    {
        // The text is trimmed, so a field holding only spaces counts as empty.
        var url = _updateUrlInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            MessageBox.Show(this, "No hay ninguna URL de comprobación configurada, así que no hay dónde mirar.",
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // CheckAsync is called without arguments, so the typed URL and the enabled flag go into
        // the shared config first; _config.Save is not called here.
        _config.UpdateCheckUrl = url;
        _config.CheckForUpdates = true;

        Cursor = Cursors.WaitCursor;
        // The check runs off the UI thread. BeginInvoke brings the result back to the form's
        // thread to reset the cursor and show any message.
        _ = Task.Run(async () =>
        {
            var info = await _updates.CheckAsync();
            BeginInvoke(() =>
            {
                Cursor = Cursors.Default;
                // Only a null result shows a message; a non-null result shows nothing here.
                if (info is null)
                {
                    // El aviso con versión nueva llega por el menú del icono; aquí solo se resuelve
                    // la comprobación pedida expresamente.
                    MessageBox.Show(this,
                        "Tienes la versión más reciente (" + AppVersion.Current + "), o no se pudo comprobar.\n" +
                        "Mira el registro de actividad si esperabas otra cosa.",
                        "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
        });
    }

    // =====================================================================
    //  Guardar y probar
    // =====================================================================

    private void Save()
    {
        // Kept in a local because it is compared with ActualPort after the restart.
        int newPort = (int)_portInput.Value;

        _config.Port = newPort;
        _config.ColumnWidth = (int)_colsInput.Value;
        _config.DefaultPrinter = ReadPrinter(_defaultPrinterCombo);
        _config.AutoStartWithWindows = _autoStartCheck.Checked;
        // Assumes the selected item is a CodePageOption; PanelTicket always sets an index.
        _config.CodePage = ((CodePageOption)_codePageCombo.SelectedItem).Value;
        _config.DrawerPin = _drawerPinCombo.SelectedIndex == 1 ? 5 : 2;
        _config.RetryQueueEnabled = _retryQueueCheck.Checked;
        _config.MaxRetries = (int)_maxRetriesInput.Value;
        _config.UpdateCheckUrl = _updateUrlInput.Text.Trim();

        // Example: "a; a\r\nb" splits into "a", " a" and "b". Each piece goes through
        // AppConfig.NormalizeOrigin, blank results are dropped and equal results are merged.
        var lista = _allowedOriginsInput.Text
            .Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(AppConfig.NormalizeOrigin)
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Distinct()
            .ToList();
        // An empty result becomes "*", which the help text describes as allowing any origin.
        _config.AllowedOrigins = lista.Count > 0 ? lista : new List<string> { "*" };
        // Cleared on every save, so the list above is what gets stored.
        _config.LegacyAllowedOrigin = null;

        // A "use default" choice removes the key instead of storing null, so that type falls back
        // to the default printer.
        foreach (var kv in _docTypeCombos)
        {
            var asignada = ReadPrinter(kv.Value);
            if (asignada is null)
                _config.PrintersByDocType.Remove(kv.Key);
            else
                _config.PrintersByDocType[kv.Key] = asignada;
        }

        // Persisted before the restart below, so the server reads the saved port and origins.
        _config.Save();
        // Applies the just-saved autostart setting to Windows.
        Startup.SetEnabled(_config.AutoStartWithWindows);

        // Reinicia el escucha con el puerto y los dominios ya guardados
        _server.Restart();
        // Both header labels are refreshed so the status reflects the restarted server.
        RefreshStatusLabel();
        RefreshPendingLabel();

        // Reloads the box from the config so it shows the normalised, deduplicated list or the "*"
        // fallback.
        _allowedOriginsInput.Text = string.Join(Environment.NewLine, _config.AllowedOrigins);

        // Three outcomes, checked in order: not running, running on another port, or running on
        // the chosen port.
        if (!_server.IsRunning)
        {
            MessageBox.Show(this,
                "La configuración se ha guardado, pero el agente NO ha podido arrancar:\n\n" +
                _server.LastStartError,
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The port stored in the config stays the one requested, even though the server is on
        // another.
        if (_server.ActualPort != newPort)
        {
            MessageBox.Show(this,
                $"Configuración guardada, pero el puerto {newPort} estaba ocupado por otro " +
                $"programa, así que el Agente está escuchando en el {_server.ActualPort}.\n\n" +
                "ControlGes sondea los cuatro puertos siguientes al configurado, así que debería " +
                "encontrarlo igualmente. Si no, cierra el otro programa y pulsa Guardar otra vez.",
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        MessageBox.Show(this, "Configuración guardada.",
            "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Impresora real donde mandar una prueba: la de ese tipo si está asignada, y si no, la que
    /// se usaría de verdad durante la venta — con eso pruebo la impresora que va a usar.
    /// </summary>
    private string ResolvePrinterFor(string docType)
        => ReadPrinter(_docTypeCombos[docType]) ?? ReadPrinter(_defaultPrinterCombo)
           ?? RawPrinterHelper.GetDefaultPrinterName() ?? "";

    /// <summary>
    /// Uses the values in the controls, not the saved ones, so settings can be tried before Save.
    /// </summary>
    private void TestPrint()
    {
        try
        {
            // Lo que hay en el desplegable, no lo ya guardado: así pruebo antes de Guardar.
            var codePage = ((CodePageOption)_codePageCombo.SelectedItem).Value;
            // The ticket combo's printer, else the default combo's, else the Windows default, else
            // an empty name.
            var printerName = ResolvePrinterFor("ticket");
            // The test ticket uses the unsaved column count and the code page selected now.
            var testBytes = EscPosBuilder.BuildTestTicket((int)_colsInput.Value, codePage);
            RawPrinterHelper.SendBytesToPrinter(printerName, testBytes, "ControlGes - prueba");
            MessageBox.Show(this,
                "Ticket de prueba enviado a \"" + printerName + "\".\n\n" +
                "Comprueba en el papel la línea de acentos: si sale mal, prueba otra tabla de códigos.",
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure while building or sending is shown in a message box instead of leaving
            // the click handler.
            MessageBox.Show(this, "No se pudo imprimir: " + ex.Message,
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void TestDrawer()
    {
        try
        {
            // Same index-to-pin mapping as Save, read from the unsaved combo.
            int pin = _drawerPinCombo.SelectedIndex == 1 ? 5 : 2;
            // Resolved through the "cajon" type, so a printer assigned to drawer opening is tested
            // first.
            var printerName = ResolvePrinterFor("cajon");
            RawPrinterHelper.SendBytesToPrinter(printerName, EscPosBuilder.BuildDrawerKick(pin), "ControlGes - cajón");
            MessageBox.Show(this,
                $"Comando de apertura enviado a \"{printerName}\" usando el pin {pin}.\n\n" +
                "Si el cajón no se ha abierto, prueba con el otro pin.",
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure while sending is shown in a message box instead of leaving the click
            // handler.
            MessageBox.Show(this, "No se pudo abrir el cajón: " + ex.Message,
                "ControlGes Print Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Pairs a code page with its label. ToString returns the label so the ComboBox displays it,
    /// while Value carries the enum for Save and TestPrint.
    /// </summary>
    private sealed record CodePageOption(EscPosCodePage Value, string Label)
    {
        public override string ToString() => Label;
    }
}
