using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WelneRex.Pruebas
{
  // PritaRo.exe run with Mono as a user starts it, with HOME in a temporary folder.
  public class PruebasPrograma
  {
    static bool Responde(int puerto)
    {
      try { return Entorno.Http(puerto, "GET", "/estado").StartsWith("HTTP/1.1 200"); }
      catch (Exception) { return false; }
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
        Entorno.Esperar(() => Responde(puerto));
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
