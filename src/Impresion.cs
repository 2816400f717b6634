/*
 * Turns ticket text into printer output and sends it in one of two ways: as raw bytes through the
 * Windows spooler, or as pages drawn through GDI. ImprimirTexto is the entry point. A configured
 * "archivo:" target gets Preparar's bytes appended to a file. Otherwise Elegir picks a printer,
 * and UsaModoWindows routes the job to Raw with Preparar's bytes or to Windows, which draws the
 * plain lines. Behaviour depends on the static Config values, so Config.Cargar must run before
 * printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WelneRex
{
    // ---------------------------------------------------------------------
    // Impresión: auto elige directo (ESC/POS por RAW) o Windows (GDI, para
    // impresoras-PDF, OneNote, XPS y cualquier impresora gráfica)
    // ---------------------------------------------------------------------
    internal static class Impresion
    {
        /// <summary>
        /// Spooler calls used by Raw in the order open, start doc, start page, write, end page, end
        /// doc, close. SetLastError lets the error messages report Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr pd);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr h);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr h, int nivel, [In] DOCINFO di);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr h);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr h);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr h);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr h, byte[] datos, int largo, out int escritos);

        /// <summary>
        /// Sequential Unicode layout for the level 1 document info that StartDocPrinter receives
        /// with nivel 1. A null pOutputFile keeps output on the printer, and the RAW data type
        /// passes the bytes to it unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOCINFO
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        public static List<string> Instaladas()
        {
            var lista = new List<string>();
            foreach (string nombre in PrinterSettings.InstalledPrinters)
                lista.Add(nombre);
            return lista;
        }

        public static string Predeterminada()
        {
            return new PrinterSettings().PrinterName;
        }

        /// <summary>
        /// Priority is the configured printer, then the requested one, then the Windows default. A
        /// name counts only if it is installed right now. For example, Impresora "Caja" not
        /// installed and pedida "Tickets" installed gives "Tickets".
        /// </summary>
        public static string Elegir(string pedida)
        {
            List<string> instaladas = Instaladas();
            if (Config.Impresora.Length > 0 && instaladas.Contains(Config.Impresora))
                return Config.Impresora;
            if (!string.IsNullOrEmpty(pedida) && instaladas.Contains(pedida))
                return pedida;
            return Predeterminada();
        }


        /// <summary>
        /// Line endings are normalized to \n first, so both branches split text the same way
        /// whatever the source used.
        /// </summary>
        public static byte[] Preparar(string texto, Formato formato)
        {
            formato = formato ?? Formato.Normal;
            Encoding codificacion = Encoding.GetEncoding(Config.CodePage);
            var datos = new List<byte>();
            texto = (texto ?? "").Replace("\r\n", "\n").Replace("\r", "\n");

            if (Config.EscPos)
            {
                datos.AddRange(new byte[] { 0x1B, 0x40 }); // ESC @  inicializar impresora
                // The configured code page picks the ESC t table: 850 gives 2, 1252 gives 16, and
                // anything else, such as 437, gives 0.
                int tabla = Config.CodePage == 850 ? 2 : (Config.CodePage == 1252 ? 16 : 0);
                datos.AddRange(new byte[] { 0x1B, 0x74, (byte)tabla }); // ESC t  tabla de caracteres
                if (formato.Pequena)
                    datos.AddRange(new byte[] { 0x1B, 0x4D, 1 }); // ESC M 1  letra chica (Font B)
                // Small plus compact gives 19, small alone gives 22, compact alone gives 26.
                // Neither gives 0, which skips ESC 3 and keeps the spacing set by ESC @.
                int interlineado = formato.Pequena ? (formato.Compacto ? 19 : 22) : (formato.Compacto ? 26 : 0);
                if (interlineado > 0)
                    datos.AddRange(new byte[] { 0x1B, 0x33, (byte)interlineado }); // ESC 3 = interlineado
                // Trailing newlines collapse to exactly one, so "A\n\n" becomes "A\n" and the feed
                // before the cut is always LineasFinal lines.
                datos.AddRange(codificacion.GetBytes(texto.TrimEnd('\n') + "\n"));
                for (int i = 0; i < Config.LineasFinal; i++)
                    datos.Add(0x0A);
                if (Config.Cortar)
                    datos.AddRange(new byte[] { 0x1D, 0x56, 0x42, 0x00 }); // GS V B 0  corte total con avance
            }
            else
            {
                // Plain mode sends CRLF line ends with no control codes, so Cortar has no effect
                // here.
                datos.AddRange(codificacion.GetBytes(texto.TrimEnd('\n').Replace("\n", "\r\n") + "\r\n"));
                for (int i = 0; i < Config.LineasFinal; i++)
                    datos.AddRange(new byte[] { 0x0D, 0x0A });
            }
            return datos.ToArray();
        }

        /// <summary>
        /// The nested finally blocks pair each successful call with its closing call. EndDocPrinter
        /// runs whenever StartDocPrinter succeeded, and ClosePrinter runs whenever OpenPrinter did,
        /// even if the write throws. A partial write counts as a failure.
        /// </summary>
        public static void Raw(string impresora, byte[] datos, string documento)
        {
            IntPtr h;
            if (!OpenPrinter(impresora, out h, IntPtr.Zero))
                throw new Exception("No se pudo abrir la impresora \"" + impresora + "\" (error " + Marshal.GetLastWin32Error() + ")");
            try
            {
                var di = new DOCINFO { pDocName = documento, pDataType = "RAW" };
                if (StartDocPrinter(h, 1, di) == 0)
                    throw new Exception("La impresora rechazó el documento (error " + Marshal.GetLastWin32Error() + ")");
                try
                {
                    StartPagePrinter(h);
                    int escritos;
                    if (!WritePrinter(h, datos, datos.Length, out escritos) || escritos != datos.Length)
                        throw new Exception("No se pudo enviar el ticket a la impresora (error " + Marshal.GetLastWin32Error() + ")");
                    EndPagePrinter(h);
                }
                finally
                {
                    EndDocPrinter(h);
                }
            }
            finally
            {
                ClosePrinter(h);
            }
        }

        // Devuelve Config.Impresora si se usó un archivo local; si no, el nombre de la impresora

        public static string ImprimirTexto(string texto, string pedida, string documento, Formato formato)
        {
            formato = formato ?? Formato.Normal;
            // The prefix is matched in any case. The remaining text is the path, and each ticket
            // is appended, so tickets pile up in one file.
            if (Config.Impresora.StartsWith("archivo:", StringComparison.OrdinalIgnoreCase))
            {
                // 8 is the length of "archivo:", so "archivo:tickets.bin" yields "tickets.bin".
                string archivo = Config.Impresora.Substring(8);
                using (var fs = new FileStream(archivo, FileMode.Append, FileAccess.Write))
                {
                    byte[] d = Preparar(texto, formato);
                    fs.Write(d, 0, d.Length);
                }
                return Config.Impresora;
            }

            string impresora = Elegir(pedida);
            if (string.IsNullOrEmpty(impresora))
                throw new Exception("No hay impresoras instaladas en este equipo");

            // Windows mode draws the original text, so Preparar's control codes are built only for
            // the raw path.
            if (UsaModoWindows(impresora))
                Windows(impresora, texto, documento, formato);
            else
                Raw(impresora, Preparar(texto, formato), documento);
            return impresora;
        }

        /// <summary>
        /// Any lowercased name containing pdf, xps, onenote or "print to" counts as virtual, but
        /// fax counts only as the whole name. For example, "Oficina PDF" matches and "Fax Oficina"
        /// does not.
        /// </summary>
        public static bool EsVirtual(string impresora)
        {
            string n = (impresora ?? "").ToLowerInvariant();
            return n.Contains("pdf") || n.Contains("xps") || n.Contains("onenote") || n == "fax" || n.Contains("print to");
        }

        /// <summary>
        /// Takes the digits after the first "TICKET:" in any case, allowing spaces, so "Ticket:
        /// 0042" gives "0042". No match gives "".
        /// </summary>
        public static string NumeroTicket(string texto)
        {
            Match m = Regex.Match(texto ?? "", @"TICKET:\s*(\d+)", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary>
        /// With a number, the file is ticket_N.pdf unless that file exists. Without a number, the
        /// name uses today's date. In both of those cases a time suffix down to milliseconds is
        /// added, so a reprint never overwrites.
        /// </summary>
        private static string NombrePdf(string numero)
        {
            string nombre = "ticket_" + (numero.Length > 0 ? numero : DateTime.Now.ToString("yyyyMMdd"));
            string ruta = Path.Combine(Config.CarpetaPdf, nombre + ".pdf");
            if (numero.Length == 0 || File.Exists(ruta))
                ruta = Path.Combine(Config.CarpetaPdf, nombre + "_" + DateTime.Now.ToString("HHmmss_fff") + ".pdf");
            return ruta;
        }

        // Impresoras gráficas (PDF, OneNote, XPS, fax...) no entienden ESC/POS: se
        // dibuja el ticket como documento de texto. En auto, las virtuales van por Windows.
        public static bool UsaModoWindows(string impresora)
        {
            // Explicit modes win. Any other value, which after Cargar can only be auto, falls back
            // to the name test.
            if (Config.Modo == "windows") return true;
            if (Config.Modo == "directo") return false;
            return EsVirtual(impresora);
        }

        /// <summary>
        /// Runs the PrintDocument on its own STA thread and waits up to 120000 ms (two minutes). An
        /// exception inside the thread is stored and rethrown by message on the caller's thread. A
        /// timeout throws while the thread may still be printing.
        /// </summary>
        public static void Windows(string impresora, string texto, string documento, Formato formato)
        {
            // Compacto shrinks line height to 85%. Pequena plays no part in this path.
            float factorFormato = formato != null && formato.Compacto ? 0.85f : 1f;
            var lineas = new List<string>((texto ?? "").Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd('\n').Split('\n'));
            int ancho = 0;
            foreach (string l in lineas)
                ancho = Math.Max(ancho, l.Length);
            // The widest line, but at least 32 characters, sets the width the font must fit. For
            // example, lines of 20 and 40 characters give 40.
            ancho = Math.Max(ancho, 32);
            string numero = NumeroTicket(texto);
            if (numero.Length > 0)
                documento = documento + " " + numero;

            Exception error = null;
            Thread hilo = new Thread(delegate()
            {
                try
                {
                    using (var pd = new PrintDocument())
                    {
                        pd.PrinterSettings.PrinterName = impresora;
                        if (!pd.PrinterSettings.IsValid)
                            throw new Exception("La impresora \"" + impresora + "\" no está disponible");
                        pd.DocumentName = documento;
                        pd.PrintController = new StandardPrintController(); // sin ventanitas de progreso

                        pd.DefaultPageSettings.Margins = new Margins(10, 10, 10, 10);
                        // Impresoras que guardan a archivo, sin preguntar dónde (Microsoft PDF Printer,
                        // CutePDF, doPDF, Bullzip y similares). Sin carpeta, pregunta.
                        if (Config.CarpetaPdf.Length > 0 && impresora.ToLowerInvariant().Contains("pdf"))
                        {
                            Directory.CreateDirectory(Config.CarpetaPdf);
                            pd.PrinterSettings.PrintToFile = true;
                            // NombrePdf reuses the ticket number found above, so the job name and
                            // the file name agree.
                            pd.PrinterSettings.PrintFileName = NombrePdf(numero);
                        }
                        // Kept outside the handler so each PrintPage call continues from the line
                        // where the previous page stopped.
                        int siguiente = 0;
                        pd.PrintPage += delegate(object s, PrintPageEventArgs e)
                        {
                            Rectangle m = e.MarginBounds;
                            float size = 9f;
                            using (Font probe = new Font("Courier New", size))
                            {
                                // Scales 9 points by margin width over needed width, with a 5
                                // point floor. For example, 600 needed in a 300 wide box gives
                                // 4.5, which is raised to 5.
                                float anchoNecesario = e.Graphics.MeasureString(
                                    new string('M', ancho), probe, int.MaxValue, StringFormat.GenericTypographic).Width;
                                if (anchoNecesario > m.Width)
                                    size = Math.Max(5f, size * m.Width / anchoNecesario);
                            }

                            using (Font fuente = new Font("Courier New", size))
                            {
                                float altoLinea = fuente.GetHeight(e.Graphics) * factorFormato;
                                float y = m.Top;
                                while (siguiente < lineas.Count && y + altoLinea <= m.Bottom)
                                {
                                    e.Graphics.DrawString(lineas[siguiente], fuente, Brushes.Black,
                                        m.Left, y, StringFormat.GenericTypographic);
                                    y += altoLinea;
                                    siguiente++;
                                }
                            }
                            // Setting HasMorePages while lines remain makes the next PrintPage
                            // call draw the following page.
                            e.HasMorePages = siguiente < lineas.Count;
                        };
                        pd.Print();
                    }
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            hilo.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive after a timeout.
            hilo.IsBackground = true;
            hilo.Start();
            if (!hilo.Join(120000))
                throw new Exception("La impresora no respondió (modo Windows)");
            if (error != null)
                throw new Exception(error.Message);
        }

        /// <summary>
        /// The 32-digit ruler checks the paper width against the minimum width, and the accented
        /// line checks that CodePage matches the printer's table.
        /// </summary>
        public static string TextoPrueba()
        {
            return
                "   AGENTE DE IMPRESION\n" +
                "      WELNEREX.EXAMPLE\n" +
                "--------------------------------\n" +
                "Prueba: " + DateTime.Now.ToString("dd/MM/yyyy hh:mm:ss tt") + "\n" +
                "Equipo: " + Environment.MachineName + "\n" +
                "Version: " + Programa.Version + "\n" +
                "Acentos: aeiou n AEIOU N -> áéíóú ñ\n" +
                "12345678901234567890123456789012\n" +
                "--------------------------------\n";
        }
    }
}
