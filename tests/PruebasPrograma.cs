using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Xunit;

namespace WelneRex.Pruebas
{
  // PritaRo.exe run with Mono as a user starts it, with HOME in a temporary folder.
  public class PruebasPrograma
  {
    // Only a connection: under Mono, /estado while the tray starts lists the printers on two
    // threads at once, which Mono's printer list does not bear.
    static bool Escucha(int puerto)
    {
      try { new TcpClient("127.0.0.1", puerto).Close(); return true; }
      catch (SocketException) { return false; }
    }

    [Fact]
    public void SeInstalaArrancaYSeDesinstala()
    {
      string casa = Entorno.Archivo("casa");
      string run = Path.Combine(casa, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run");
      string instalacion = Path.Combine(casa, ".local/share/WelneRex/Impresora");
      Directory.CreateDirectory(run);
      Directory.CreateDirectory(instalacion);
      int puerto = Entorno.PuertoLibre();
      File.WriteAllText(Path.Combine(instalacion, "agente.ini"), "puerto=" + puerto + "\n");
      string descarga = Path.Combine(casa, "PritaRo.exe");
      File.Copy(typeof(Config).Assembly.Location, descarga);
      try
      {
        // The downloaded copy installs itself and starts the installed one, which opens the port.
        Entorno.Mono(descarga, "", casa);
        Entorno.Esperar(() => Escucha(puerto));
        string valores = Path.Combine(run, "values.xml");
        Assert.Contains("WelneRexImpresora", File.ReadAllText(valores));
        Assert.Contains("PritaRo.exe&quot; /autoarranque", File.ReadAllText(valores));

        Entorno.Mono(Path.Combine(instalacion, "PritaRo.exe"), "/desinstalar", casa);
        Entorno.Esperar(() => !File.Exists(valores) || !File.ReadAllText(valores).Contains("WelneRexImpresora"));
      }
      finally
      {
        // Every copy still running, or waiting on its message box, belongs to this HOME.
        Process.Start("pkill", "-f " + casa).WaitForExit();
      }
    }
  }
}
