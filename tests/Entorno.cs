using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The tests share Config's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WelneRex.Pruebas
{
  // Keeps every file of the tests in a temporary folder, never the user's data folder.
  static class Entorno
  {
    public static readonly string Carpeta = Path.Combine(Path.GetTempPath(), "pritaro-pruebas-" + Guid.NewGuid().ToString("N"));

    static Entorno()
    {
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Carpeta, "datos"));
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Carpeta, "config"));
    }

    // Config back to its defaults and an empty data folder.
    public static void Reiniciar()
    {
      typeof(Config).TypeInitializer.Invoke(null, null);
      foreach (string f in Directory.GetFiles(Instalador.CarpetaDatos())) File.Delete(f);
    }

    public static string Archivo(string nombre)
    {
      Directory.CreateDirectory(Carpeta);
      return Path.Combine(Carpeta, Guid.NewGuid().ToString("N") + "-" + nombre);
    }

    public static int PuertoLibre()
    {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      return puerto;
    }

    // Bytes as one char each, so ESC/POS sequences can be searched as text.
    public static string Bytes(byte[] b) { return Encoding.GetEncoding(28591).GetString(b); }

    public static void Esperar(Func<bool> condicion)
    {
      for (int i = 0; i < 300 && !condicion(); i++) Thread.Sleep(100);
      Assert.True(condicion());
    }

    // PritaRo.exe or a copy of it, run with Mono; with a HOME of its own, as the start command runs it.
    public static Process Mono(string exe, string argumentos, string casa = null)
    {
      var p = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos) { UseShellExecute = false };
      if (casa != null)
      {
        p.EnvironmentVariables["HOME"] = casa;
        p.EnvironmentVariables.Remove("XDG_DATA_HOME");
        p.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        p.EnvironmentVariables["MONO_IOMAP"] = "all";
      }
      return Process.Start(p);
    }

    // One raw HTTP request; the server closes the connection after its answer.
    public static string Http(int puerto, string metodo, string ruta, string cuerpo = null, string origen = null)
    {
      using (var c = new TcpClient("127.0.0.1", puerto))
      {
        byte[] b = Encoding.UTF8.GetBytes(cuerpo ?? "");
        byte[] h = Encoding.ASCII.GetBytes(metodo + " " + ruta + " HTTP/1.1\r\nHost: 127.0.0.1\r\n" +
          (origen != null ? "Origin: " + origen + "\r\n" : "") + "Content-Length: " + b.Length + "\r\n\r\n");
        NetworkStream s = c.GetStream();
        s.Write(h, 0, h.Length);
        s.Write(b, 0, b.Length);
        return new StreamReader(s, Encoding.UTF8).ReadToEnd();
      }
    }
  }
}
