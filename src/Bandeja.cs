/*
 * Runs the agent's tray icon and its context menu, from which the user chooses the printer, print
 * mode, PDF folder and paper cutting, links or unlinks the machine to a print point, prints a test
 * page, opens the log and closes the agent. Each setting change is written to the static Config,
 * saved at once with Config.Guardar and usually logged through Registro. The menu's Opening
 * handler and the submenus' DropDownOpening handlers rebuild labels and check marks on every open,
 * so they follow the current Config and Cola state. Warnings from Cola are posted through the
 * SynchronizationContext captured in the constructor before a balloon is shown.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace WelneRex
{
    // Icono en la bandeja del sistema (junto al reloj): menú para elegir impresora y arranque,
    // prueba de impresión, el punto de impresión al que está emparejado el equipo y registro.
    internal class Bandeja : ApplicationContext
    {
        private readonly NotifyIcon icono;
        /// <summary>
        /// Used only by Salir, which stops it before the message loop ends.
        /// </summary>
        private readonly Servidor servidor;
        /// <summary>
        /// Supplies the connection state and printed count for the point label and receives
        /// Despertar after linking or unlinking.
        /// </summary>
        private readonly Cola cola;
        private readonly ToolStripMenuItem menuImpresora;
        private readonly ToolStripMenuItem menuCortar;
        private readonly ToolStripMenuItem menuArranque;
        private readonly ToolStripMenuItem menuPunto;
        private readonly ToolStripMenuItem menuVincular;
        private readonly ToolStripMenuItem menuDesvincular;
        private readonly ToolStripMenuItem menuModo;

        public Bandeja(Servidor servidor, Cola cola)
        {
            this.servidor = servidor;
            this.cola = cola;

            var menu = new ContextMenuStrip();
            var encabezado = new ToolStripMenuItem(Programa.Nombre + " " + Programa.Version) { Enabled = false };

            menuImpresora = new ToolStripMenuItem("Impresora");
            // The initial check comes from Config.Cortar; CheckOnClick makes each click flip it,
            // and the CheckedChanged handler saves the new value.
            menuCortar = new ToolStripMenuItem("Cortar papel al final (modo directo)") { CheckOnClick = true, Checked = Config.Cortar };
            // Disabled, so it only displays state; its check is refreshed from
            // Instalador.ArranqueAutomatico each time the menu opens.
            menuArranque = new ToolStripMenuItem("Abrir al encender el equipo") { Enabled = false };
            // Disabled information line; its text is rebuilt by TextoPunto on every menu open.
            menuPunto = new ToolStripMenuItem("Punto de impresión") { Enabled = false };
            menuVincular = new ToolStripMenuItem("Vincular con punto de impresión…", null, delegate { Vincular(); });
            menuDesvincular = new ToolStripMenuItem("Desvincular punto de impresión", null, delegate { Desvincular(); });
            menuImpresora.DropDownOpening += delegate { LlenarImpresoras(); };
            menuModo = new ToolStripMenuItem("Modo de impresión");
            menuModo.DropDownOpening += delegate { LlenarModos(); };
            // Fills the mode submenu once at startup; DropDownOpening rebuilds it later so the
            // "Automático (ahora: …)" label follows the printer in use at that moment.
            LlenarModos();
            // The handler is attached after Checked was set in the initializer, so the initial
            // value does not trigger a save.
            menuCortar.CheckedChanged += delegate { Config.Cortar = menuCortar.Checked; Config.Guardar(); };

            menu.Items.Add(encabezado);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(menuImpresora);
            menu.Items.Add("Imprimir prueba", null, delegate { Prueba(); });
            menu.Items.Add(menuModo);
            menu.Items.Add("Carpeta para guardar PDF…", null, delegate { ElegirCarpetaPdf(); });
            menu.Items.Add(menuCortar);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(menuPunto);
            menu.Items.Add(menuVincular);
            menu.Items.Add(menuDesvincular);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(menuArranque);
            menu.Items.Add("Ver registro", null, delegate { VerRegistro(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Salir", null, delegate { Salir(); });

            // Runs before every display of the menu, so these four items always reflect the
            // current Config and Cola values.
            menu.Opening += delegate
            {
                menuArranque.Checked = Instalador.ArranqueAutomatico();
                menuPunto.Text = TextoPunto();
                // An empty Token means the machine is not linked, so the unlink item is hidden and
                // the link item uses its first-time wording.
                menuDesvincular.Visible = Config.Token.Length > 0;
                menuVincular.Text = Config.Token.Length > 0 ? "Vincular con otro punto de impresión…" : "Vincular con punto de impresión…";
            };

            LlenarImpresoras();

            icono = new NotifyIcon
            {
                Icon = CrearIcono(),
                Text = Programa.Nombre,
                ContextMenuStrip = menu,
                Visible = true
            };
            // Double-clicking the tray icon is a shortcut for the test print.
            icono.DoubleClick += delegate { Prueba(); };

            // The balloon names the printer that Impresion.Elegir(null) resolves to and adds the
            // point line only when Config.Punto is not empty.
            icono.ShowBalloonTip(4000, "Agente de impresión listo",
                "Imprimiendo en: " + Impresion.Elegir(null) +
                (Config.Punto.Length > 0 ? "\nPunto de impresión: " + Config.Punto : ""),
                ToolTipIcon.Info);

            // Captured on the thread that builds the menu and icon; Aviso handlers post the
            // balloon back to that thread instead of touching the NotifyIcon from the thread that
            // raised the event.
            var sincronizador = SynchronizationContext.Current;
            cola.Aviso += delegate(string t, string m)
            {
                sincronizador.Post(delegate { icono.ShowBalloonTip(5000, t, m, ToolTipIcon.Warning); }, null);
            };
        }

        /// <summary>
        /// With no Token the label always reads "no vinculado", whatever cola.Estado holds.
        /// Otherwise, for a point named Caja in the Conectado state with 3 jobs, it gives "Punto:
        /// Caja (conectado, 3 impresos)". Any state not listed, for example while connecting, falls
        /// to the default text.
        /// </summary>
        private string TextoPunto()
        {
            if (Config.Token.Length == 0)
            {
                return "Punto de impresión: no vinculado";
            }
            switch (cola.Estado)
            {
                case Cola.Estados.Conectado:
                    return "Punto: " + Config.Punto + " (conectado, " + cola.Impresos + " impresos)";
                case Cola.Estados.Rechazado:
                    return "Punto: " + Config.Punto + " (desvinculado en el sistema)";
                case Cola.Estados.SinConexion:
                    return "Punto: " + Config.Punto + " (sin conexión)";
                default:
                    return "Punto: " + Config.Punto + " (conectando…)";
            }
        }

        // Vincula este equipo con un punto de impresión usando el código generado en el sistema.
        private void Vincular()
        {
            using (var ventana = new VentanaCodigo())
            {
                // A cancelled dialog or an empty code returns without contacting anything.
                if (ventana.ShowDialog() != DialogResult.OK || ventana.Codigo.Length == 0) return;
                try
                {
                    // Cola.Vincular returns the point name shown in the confirmation;
                    // cola.Despertar is reached only if it did not throw, and any exception's
                    // message is shown as an error box.
                    string punto = Cola.Vincular(ventana.Codigo);
                    cola.Despertar();
                    MessageBox.Show(
                        "Listo. Este equipo imprime los tickets del punto de impresión \"" + punto + "\".\n\n" +
                        "Impresora: " + Impresion.Elegir(null) + "\n" +
                        "(se cambia en Impresora, en este mismo menú).",
                        Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Acts only on an explicit Yes; unlike Vincular it has no try/catch around
        /// Cola.Desvincular.
        /// </summary>
        private void Desvincular()
        {
            if (MessageBox.Show(
                    "Este equipo dejará de imprimir los tickets del punto \"" + Config.Punto + "\".\n" +
                    "¿Continuar?",
                    Programa.Nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            Cola.Desvincular();
            cola.Despertar();
        }

        // Carpeta donde se guardan los PDF que se imprimen cuando la impresora es una
        // virtual de PDF. Cancelar ofrece quitar el guardado automático y esa misma impresora
        // pregunta dónde guardar cada vez (modo por defecto).
        private void ElegirCarpetaPdf()
        {
            // Three outcomes: OK stores the chosen folder; Cancel with a saved folder asks whether
            // to clear it; Cancel with no folder leaves it empty. Every path then saves and logs,
            // showing "(preguntar)" when no folder is set.
            using (var dialogo = new FolderBrowserDialog())
            {
                dialogo.Description =
                    "Carpeta donde se guardan los tickets cuando la impresora es de PDF (ticket_NUMERO.pdf). " +
                    "Cancelar = la impresora PDF pregunta dónde guardar cada vez.";
                // Starts in the saved folder, or in the user's Personal (Documents) folder when
                // none is saved.
                dialogo.SelectedPath = Config.CarpetaPdf.Length > 0
                    ? Config.CarpetaPdf
                    : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (dialogo.ShowDialog() == DialogResult.OK)
                {
                    Config.CarpetaPdf = dialogo.SelectedPath;
                    icono.ShowBalloonTip(3000, "Tickets en PDF", "Se guardarán en: " + dialogo.SelectedPath, ToolTipIcon.Info);
                }
                else if (Config.CarpetaPdf.Length > 0 &&
                         MessageBox.Show("¿Dejar de guardar automáticamente en " + Config.CarpetaPdf + "?",
                             Programa.Nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Config.CarpetaPdf = "";
                }
                Config.Guardar();
                Registro.Escribir("Carpeta PDF: " + (Config.CarpetaPdf.Length > 0 ? Config.CarpetaPdf : "(preguntar)"));
            }
        }

        private void LlenarModos()
        {
            menuModo.DropDownItems.Clear();
            // Shows what "auto" currently resolves to, Windows or Directo, by asking
            // Impresion.UsaModoWindows about the effective printer.
            string automatico = Impresion.UsaModoWindows(Impresion.Elegir(null)) ? "Windows" : "Directo";
            var opciones = new[]
            {
                new[] {"auto", "Automático (ahora: " + automatico + ")"},
                new[] {"directo", "Directo (tickera: rápido, corta el papel)"},
                new[] {"windows", "Windows (cualquier impresora: PDF, láser, tinta)"}
            };
            foreach (var o in opciones)
            {
                string clave = o[0];
                // An item is checked only when Config.Modo equals its key exactly, so a Modo
                // holding any other value leaves all three unchecked.
                var item = new ToolStripMenuItem(o[1]) { Checked = Config.Modo == clave };
                // clave is declared inside the loop, so each handler saves its own key.
                item.Click += delegate
                {
                    Config.Modo = clave;
                    Config.Guardar();
                    Registro.Escribir("Modo de impresión: " + clave);
                };
                menuModo.DropDownItems.Add(item);
            }
        }

        // Vuelve a armar la lista de impresoras cada vez que se abre el submenú,
        // para reflejar impresoras agregadas o quitadas desde que arrancó el agente.
        private void LlenarImpresoras()
        {
            menuImpresora.DropDownItems.Clear();
            // An empty Config.Impresora stands for the Windows default printer, and this first
            // item is checked in that case.
            var auto = new ToolStripMenuItem("Predeterminada de Windows (" + Impresion.Predeterminada() + ")")
            { Checked = Config.Impresora.Length == 0 };
            auto.Click += delegate { Elegir(""); };
            menuImpresora.DropDownItems.Add(auto);
            menuImpresora.DropDownItems.Add(new ToolStripSeparator());
            // Every installed printer is listed by name and checked when it matches
            // Config.Impresora exactly.
            foreach (string nombre in Impresion.Instaladas())
            {
                string n = nombre;
                var item = new ToolStripMenuItem(n) { Checked = Config.Impresora == n };
                item.Click += delegate { Elegir(n); };
                menuImpresora.DropDownItems.Add(item);
            }
        }

        /// <summary>
        /// An empty name selects the Windows default. The balloon uses Impresion.Elegir(null), so
        /// it shows the printer actually resolved rather than the stored empty value.
        /// </summary>
        private void Elegir(string nombre)
        {
            Config.Impresora = nombre;
            Config.Guardar();
            Registro.Escribir("Impresora elegida: " + (nombre.Length == 0 ? "predeterminada de Windows" : nombre));
            icono.ShowBalloonTip(3000, "Impresora", "Ahora se imprime en: " + Impresion.Elegir(null), ToolTipIcon.Info);
        }

        private void Prueba()
        {
            try
            {
                // ImprimirTexto returns the printer name that received the job; any exception is
                // logged and also shown in an error box.
                string destino = Impresion.ImprimirTexto(Impresion.TextoPrueba(), null, "Prueba WelneRex", Formato.Normal);
                Registro.Escribir("Prueba impresa en \"" + destino + "\"");
                icono.ShowBalloonTip(3000, "Prueba enviada", "Impresora: " + destino, ToolTipIcon.Info);
            }
            catch (Exception e)
            {
                Registro.Escribir("Error en la prueba: " + e.Message);
                MessageBox.Show(e.Message, Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void VerRegistro()
        {
            // Writing an entry first makes sure the log file exists before Notepad opens it.
            if (!File.Exists(Registro.Archivo))
            {
                Registro.Escribir("Registro creado");
            }
            // A failure to start Notepad is ignored, so this menu item never shows an error.
            try { Process.Start("notepad.exe", "\"" + Registro.Archivo + "\""); } catch { }
        }

        private void Salir()
        {
            if (MessageBox.Show(
                    "Si cierra el agente, los tickets no se imprimirán hasta que lo vuelva a abrir.\n¿Cerrar?",
                    Programa.Nombre, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            // Hiding the icon before leaving keeps it from lingering in the notification area
            // after the process ends.
            icono.Visible = false;
            servidor.Detener();
            Registro.Escribir("Agente cerrado por el usuario");
            // Ends the message loop running on this ApplicationContext, which lets the program
            // finish.
            ExitThread();
        }

        // Icono 16x16 generado en código (rectángulo azul con un papel blanco).
        private static Icon CrearIcono()
        {
            // Draws a blue square inset one pixel, a white 8x10 sheet, and blue lines at y = 5, 7,
            // 9 and 11 (four lines) from x = 5 to 10, then converts the bitmap to an icon handle.
            using (var bmp = new Bitmap(16, 16))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using (var pincel = new SolidBrush(Color.FromArgb(0, 102, 204)))
                {
                    g.FillRectangle(pincel, 1, 1, 14, 14);
                }
                g.FillRectangle(Brushes.White, 4, 3, 8, 10);
                using (var lapiz = new Pen(Color.FromArgb(0, 102, 204)))
                {
                    for (int y = 5; y <= 11; y += 2)
                    {
                        g.DrawLine(lapiz, 5, y, 10, y);
                    }
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
