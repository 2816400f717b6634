/*
 * Starts the print agent and holds its shared settings, installation and logging code. Main reads
 * the command-line switches first, so /desinstalar and /vincular finish without installing or
 * opening anything. Next, a copy running outside the install folder, when not portable, installs
 * itself and exits. A named mutex allows one instance per install, or per folder when portable.
 * That instance loads Config, starts Servidor and Cola, and shows Bandeja until it closes. Config,
 * Instalador and Registro are static and find their files through CarpetaDatos, so
 * Programa.Portable must be set before any of them is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace WelneRex
{
    internal static class Programa
    {
        /// <summary>
        /// Written into the ini header and into the test ticket.
        /// </summary>
        public const string Version = "1.3.0";
        public const string Nombre = "Agente de impresión WelneRex";
        private const string NombreMutex = "WelneRex.AgenteImpresion";

        // Modo portable (/portable): guarda y lee todo junto al .exe,
        // sin tocar el registro ni copiar nada.
        public static bool Portable;

        /// <summary>
        /// Switches are matched through the lowercased copy cmds, but the link code is read from
        /// the original args at the same index, so its case is kept.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            var cmds = new List<string>();
            foreach (var a in args) cmds.Add(a.ToLowerInvariant());
            Portable = cmds.Contains("/portable");

            // Runs before Config or the mutex, so it works even while another instance is open.
            if (cmds.Contains("/desinstalar"))
            {
                Instalador.Desinstalar();
                return;
            }

            // Vincular por comando
            int iVincular = cmds.IndexOf("/vincular");
            // Requires a following argument. A trailing /vincular with nothing after it falls
            // through to normal startup.
            if (iVincular >= 0 && iVincular + 1 < args.Length)
            {
                Config.Cargar();
                bool mudo = cmds.Contains("/silencioso");
                try
                {
                    string nombre = Cola.Vincular(args[iVincular + 1]);
                    if (!mudo)
                        MessageBox.Show("Vinculado al punto de impresión \"" + nombre + "\".", Nombre,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The exit code reports success as 0 and failure as 1 to whoever launched the
                    // process. /silencioso removes only the message boxes.
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    Registro.Escribir("No se pudo vincular: " + ex.Message);
                    if (!mudo)
                        MessageBox.Show(ex.Message, Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.ExitCode = 1;
                }
                return;
            }

            // After installing, the installed copy is the one that is launched, so this process
            // just exits.
            if (!cmds.Contains("/portable") && !Instalador.EstaEnCarpetaInstalacion())
            {
                Instalador.Instalar();
                return;
            }

            // En portable el candado depende de la carpeta: dos copias portables en sitios
            // distintos conviven, pero no puede haber dos en la misma carpeta.
            string nombreMutex = Portable
                ? NombreMutex + ".portable." + Instalador.CarpetaActual().GetHashCode().ToString("x")
                : NombreMutex;
            bool primeraInstancia;
            // initiallyOwned plus primeraInstancia tells whether this process created the mutex.
            // The using block keeps it held for the whole run.
            using (Mutex mutex = new Mutex(true, nombreMutex, out primeraInstancia))
            {
                if (!primeraInstancia)
                {
                    // Starts at logon stay silent when an instance already exists.
                    if (!cmds.Contains("/autoarranque"))
                        MessageBox.Show("El agente ya está abierto. Búsquelo junto al reloj de Windows.", Nombre,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // This path has not loaded settings yet. On first run, Cargar also writes
                // agente.ini.
                Config.Cargar();
                var servidor = new Servidor();
                try
                {
                    servidor.Iniciar();
                }
                catch (Exception e)
                {
                    // If the port cannot be opened, the program ends before Cola is created.
                    Registro.Escribir("No se pudo abrir el puerto " + Config.Puerto + ": " + e.Message);
                    MessageBox.Show("No se pudo abrir el puerto " + Config.Puerto + ".\n" + e.Message,
                        Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var cola = new Cola();
                cola.Iniciar();

                // /servidor-solo: servicio oculto, sin bandeja (para correr sin escritorio activo)
                if (cmds.Contains("/servidor-solo"))
                {
                    // Blocks the main thread for good, so this mode ends only when the process is
                    // ended.
                    Thread.Sleep(Timeout.Infinite);
                    return;
                }

                Application.EnableVisualStyles();
                Application.Run(new Bandeja(servidor, cola));
                // Application.Run returns when the tray closes. Cola is stopped, then Servidor,
                // and only then is the mutex released.
                cola.Detener();
                servidor.Detener();
            }
        }
    }

    // ---------------------------------------------------------------------
    // Configuración: %LOCALAPPDATA%\WelneRex\Impresora\agente.ini (en portable, junto al .exe)
    // ---------------------------------------------------------------------
    internal static class Config
    {
        // Impresión local
        public static int Puerto = 17890;            // puerto local de escucha
        /// <summary>
        /// A value starting with "archivo:" makes ImprimirTexto append to that file instead of
        /// printing.
        /// </summary>
        public static string Impresora = "";          // vacío = predeterminada de Windows
        public static bool Cortar = true;             // cortar papel al final
        public static bool EscPos = true;             // true = ESC/POS, false = texto plano RAW
        /// <summary>
        /// Feeds Encoding.GetEncoding in Preparar and chooses the ESC t table.
        /// </summary>
        public static int CodePage = 850;             // PC850: acentos y ñ en tickeras (en/es)
        public static int LineasFinal = 4;            // avance antes del corte
        public static string Modo = "auto";           // auto | directo | windows
        public static string CarpetaPdf = "";         // donde las impresoras PDF guardan el ticket (vacío = pregunta)

        // Punto de impresión (modo cola): el sistema manda los tickets y este equipo los imprime
        public static List<string> Origenes = new List<string>(new string[] {
            "https://jp.welnerex.example",
            "https://welnerex.example",
            "https://www.welnerex.example",
            "https://act.welnerex.example"
        });
        public static string Servidor = "https://jp.welnerex.example/index.php";
        public static string Token = "";              // vacío = sin vincular
        public static string Punto = "";              // clave del punto (por si hay más de uno en el equipo)
        public static int Intervalo = 2;              // segundos entre consultas

        /// <summary>
        /// Recomputed on each access, so it follows Programa.Portable.
        /// </summary>
        public static string Archivo
        {
            get { return Path.Combine(Instalador.CarpetaDatos(), "agente.ini"); }
        }

        /// <summary>
        /// Reads key=value lines and skips blanks, lines starting with # or ;, and lines without
        /// '='. Keys ignore case and values are trimmed. A bad or out-of-range value keeps the
        /// current one, so puerto=70000 keeps 17890. Unknown keys are ignored, and a repeated key
        /// keeps its last value.
        /// </summary>
        public static void Cargar()
        {
            if (!File.Exists(Archivo))
            {
                // With no file, the defaults are written so the user has a file to edit.
                Guardar(); // crea el archivo editable con valores por defecto
                return;
            }
            foreach (string cruda in File.ReadAllLines(Archivo, Encoding.UTF8))
            {
                string linea = cruda.Trim();
                if (linea.Length == 0 || linea.StartsWith("#") || linea.StartsWith(";")) continue;
                // Splits at the first '=', so a value may itself contain '=', as Base64 tokens
                // can.
                int i = linea.IndexOf('=');
                if (i < 0) continue;
                string clave = linea.Substring(0, i).Trim().ToLowerInvariant();
                string valor = linea.Substring(i + 1).Trim();
                int n;
                switch (clave)
                {
                    case "puerto": if (int.TryParse(valor, out n) && n > 0 && n < 65536) Puerto = n; break;
                    case "impresora": Impresora = valor; break;
                    // Only exactly "1" turns the option on. "true" or "yes" mean off.
                    case "cortar": Cortar = valor == "1"; break;
                    case "escpos": EscPos = valor == "1"; break;
                    case "codificacion": if (int.TryParse(valor, out n)) CodePage = n; break;
                    case "lineas_final": if (int.TryParse(valor, out n) && n >= 0 && n <= 20) LineasFinal = n; break;
                    case "modo": if (valor == "auto" || valor == "directo" || valor == "windows") Modo = valor; break;
                    case "carpeta_pdf": CarpetaPdf = valor; break;
                    case "origenes":
                        var lista = new List<string>();
                        foreach (string o in valor.Split(','))
                            if (o.Trim().Length > 0) lista.Add(o.Trim().TrimEnd('/').ToLowerInvariant());
                        if (lista.Count > 0) Origenes = lista;
                        break;
                    case "servidor": if (valor.StartsWith("https://") || valor.StartsWith("http://127.0.0.1:")) Servidor = valor; break;
                    case "punto": Punto = valor; break;
                    case "intervalo": if (int.TryParse(valor, out n) && n >= 1 && n <= 60) Intervalo = n; break;
                    // A value without the dpapi: prefix, or one that fails to decrypt, becomes
                    // empty, which leaves the point unlinked.
                    case "token": Token = Descifrar(valor); break;
                }
            }
        }

        /// <summary>
        /// Rewrites the whole file from the current values, so only known keys and these fixed
        /// comments survive. A write failure is logged, not thrown.
        /// </summary>
        public static void Guardar()
        {
            var sb = new StringBuilder();
            sb.AppendLine("# " + Programa.Nombre + " " + Programa.Version);
            sb.AppendLine("# impresora vacía = la predeterminada de Windows. Se puede elegir desde el icono junto al reloj.");
            sb.AppendLine("impresora=" + Impresora);
            sb.AppendLine("puerto=" + Puerto);
            sb.AppendLine("cortar=" + (Cortar ? "1" : "0"));
            sb.AppendLine("escpos=" + (EscPos ? "1" : "0"));
            sb.AppendLine("# 850 = PC850 (acentos y ñ en la mayoría de tickeras), 437 = PC437, 1252 = Windows-1252");
            sb.AppendLine("codificacion=" + CodePage);
            sb.AppendLine("lineas_final=" + LineasFinal);
            sb.AppendLine("# modo: auto (directo para tickeras, windows para PDF/XPS/OneNote) | directo (RAW/ESC-POS) | windows (cualquier impresora)");
            sb.AppendLine("modo=" + Modo);
            sb.AppendLine("# carpeta_pdf: carpeta donde las impresoras PDF guardan el ticket sin preguntar (vacío = pregunta)");
            sb.AppendLine("carpeta_pdf=" + CarpetaPdf);
            sb.AppendLine("origenes=" + string.Join(",", Origenes.ToArray()));
            sb.AppendLine("# Punto de impresión: se configura con \"Vincular con punto de impresión\" en el icono");
            sb.AppendLine("servidor=" + Servidor);
            sb.AppendLine("punto=" + Punto);
            sb.AppendLine("intervalo=" + Intervalo);
            sb.AppendLine("token=" + Cifrar(Token));
            try { File.WriteAllText(Archivo, sb.ToString(), Encoding.UTF8); }
            catch (Exception e) { Registro.Escribir("No se pudo guardar la configuración: " + e.Message); }
        }

        // El token queda protegido por Windows: solo este usuario en este equipo puede leerlo
        private static string Cifrar(string texto)
        {
            // Uses Windows DPAPI with CurrentUser scope and no extra entropy. The dpapi: prefix is
            // what Descifrar checks for.
            if (string.IsNullOrEmpty(texto)) return "";
            byte[] protegido = ProtectedData.Protect(Encoding.UTF8.GetBytes(texto), null, DataProtectionScope.CurrentUser);
            return "dpapi:" + Convert.ToBase64String(protegido);
        }

        private static string Descifrar(string valor)
        {
            if (!valor.StartsWith("dpapi:")) return "";
            try
            {
                // 6 is the length of "dpapi:".
                byte[] todo = ProtectedData.Unprotect(Convert.FromBase64String(valor.Substring(6)), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(todo);
            }
            catch
            {
                // Reached when the token was encrypted by another user or on another machine, or
                // when the Base64 is malformed.
                Registro.Escribir("No se pudo leer el token del punto de impresión; hay que volver a vincular");
                return "";
            }
        }

        public static bool OrigenPermitido(string origen)
        {
            // A trailing slash, surrounding spaces or uppercase in the given origin still match,
            // and null never matches.
            return origen != null && Origenes.Contains(origen.Trim().TrimEnd('/').ToLowerInvariant());
        }
    }

    // ---------------------------------------------------------------------
    // Autoarranque: el propio exe corre desde %LOCALAPPDATA%\WelneRex\Impresora,
    // con su clave en el registro del usuario (HKCU\...\Run, valor WelneRexImpresora)
    // ---------------------------------------------------------------------
    internal static class Instalador
    {
        /// <summary>
        /// Windows runs the command stored under this HKCU value when the user logs on.
        /// </summary>
        private const string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValorRun = "WelneRexImpresora";
        public const string Exe = "PritaRo.exe";

        public static string CarpetaInstalacion()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"WelneRex\Impresora");
        }

        // Carpeta donde se leen y guardan la configuración y la actividad.
        // Portable: junto al .exe.
        // Normal: la carpeta de instalación por defecto.
        public static string CarpetaDatos()
        {
            // Errors creating the folder are swallowed here, so the later file operations are the
            // ones that fail.
            string d;
            if (Programa.Portable)
                d = CarpetaActual();
            else
                d = CarpetaInstalacion();
            try { Directory.CreateDirectory(d); } catch { }
            return d;
        }

        public static string CarpetaActual()
        {
            return Path.GetDirectoryName(Application.ExecutablePath);
        }

        public static bool EstaEnCarpetaInstalacion()
        {
            // Compares full paths without a trailing backslash and ignoring case, matching how
            // Windows treats paths.
            string actual = Path.GetFullPath(CarpetaActual()).TrimEnd('\\');
            string instalacion = Path.GetFullPath(CarpetaInstalacion()).TrimEnd('\\');
            return string.Equals(actual, instalacion, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Copies the running executable over the installed one, registers it to start at logon
        /// with /autoarranque, and then launches the installed copy. An IOException is taken to
        /// mean the installed copy is running and holds the file.
        /// </summary>
        public static void Instalar()
        {
            string destino = Path.Combine(CarpetaInstalacion(), Exe);
            try
            {
                Directory.CreateDirectory(CarpetaInstalacion());
                File.Copy(Application.ExecutablePath, destino, true);
            }
            catch (IOException)
            {
                MessageBox.Show("El agente ya está abierto y no se puede actualizar.\n\nCiérrelo (clic derecho en el icono junto al reloj → Salir) y vuelva a abrir este archivo.",
                    Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception e)
            {
                MessageBox.Show("No se pudo instalar: " + e.Message,
                    Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            using (RegistryKey clave = Registry.CurrentUser.OpenSubKey(ClaveRun, true))
            {
                // If the Run key cannot be opened, the copy still runs, just without autostart.
                if (clave != null)
                    clave.SetValue(ValorRun, "\"" + destino + "\" /autoarranque");
            }

            Process.Start(destino);
            MessageBox.Show("Agente de impresión instalado.\n\nQuedó junto al reloj de Windows y se abrirá solo al encender el equipo.\nClic derecho en el icono para elegir la impresora o imprimir una prueba.\n\nYa puede borrar este archivo descargado.",
                Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool ArranqueAutomatico()
        {
            // True whenever the value exists. Its command text is not checked.
            using (RegistryKey clave = Registry.CurrentUser.OpenSubKey(ClaveRun, false))
                return clave != null && clave.GetValue(ValorRun) != null;
        }

        /// <summary>
        /// Only removes the Run value. The files and any running agent stay, which is why the
        /// message asks the user to close and delete them.
        /// </summary>
        public static void Desinstalar()
        {
            using (RegistryKey clave = Registry.CurrentUser.OpenSubKey(ClaveRun, true))
            {
                if (clave != null && clave.GetValue(ValorRun) != null)
                    clave.DeleteValue(ValorRun);
            }
            MessageBox.Show("Se quitó el arranque automático. Cierre el agente desde el icono junto al reloj (Salir)\ny borre la carpeta:\n" + CarpetaInstalacion(),
                Programa.Nombre, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    internal static class Registro
    {
        /// <summary>
        /// Serializes log writes from different threads of this process.
        /// </summary>
        private static readonly object Bloqueo = new object();

        public static string Archivo
        {
            get { return Path.Combine(Instalador.CarpetaDatos(), "agente.log"); }
        }

        /// <summary>
        /// Above 512 KB the log is copied to agente.log.1, replacing any older copy, and then
        /// started over, so at most two log files exist. Every error is swallowed so logging never
        /// breaks its caller.
        /// </summary>
        public static void Escribir(string texto)
        {
            lock (Bloqueo)
            {
                try
                {
                    var info = new FileInfo(Archivo);
                    if (info.Exists && info.Length > 512 * 1024)
                    {
                        File.Copy(Archivo, Archivo + ".1", true);
                        File.Delete(Archivo);
                    }
                    File.AppendAllText(Archivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
    // Formato pedido por el punto de impresión: tamaño de letra / interlineado.
    internal class Formato
    {
        public bool Pequena;     // letra chica
        public bool Compacto;    // líneas apretadas

        /// <summary>
        /// Only the exact strings "pequena" and "compacto" turn a flag on. Missing entries, other
        /// text or a null dictionary give the normal format.
        /// </summary>
        public static Formato Leer(Dictionary<string, object> d)
        {
            var f = new Formato();
            object v;
            if (d != null && d.TryGetValue("letra", out v) && v != null)
                f.Pequena = v.ToString() == "pequena";
            if (d != null && d.TryGetValue("interlineado", out v) && v != null)
                f.Compacto = v.ToString() == "compacto";
            return f;
        }

        /// <summary>
        /// Shared default substituted for a null Formato. Its fields are public and mutable, so
        /// changing them would affect every later print.
        /// </summary>
        public static readonly Formato Normal = new Formato();
    }
}
