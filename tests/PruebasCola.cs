/*
 * Runs the print agent's queue against an in-process Sistema stub on a free port, which each test
 * instance starts and Dispose stops. The helpers play the system's side: Codigo asks the stub for
 * a link code, and Sistema posts raw JSON to a route. The tests cover linking by call and by
 * command line, printing and confirming a queued ticket, refusal after a new code, and the warning
 * when the connection returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using WelneRex.Stubs;
using Xunit;

namespace WelneRex.Pruebas
{
  // The print point's jobs, with the stand-in for the WelneRex system as the server.
  public class PruebasCola : IDisposable
  {
    readonly Sistema sistema = new Sistema();
    readonly List<string> avisos = new List<string>();

    public PruebasCola()
    {
      Entorno.Reiniciar();
      int puerto = Entorno.PuertoLibre();
      sistema.Iniciar(puerto);
      Config.Servidor = "http://127.0.0.1:" + puerto + "/index.php";
    }

    public void Dispose() { sistema.Detener(); }

    // The system's own side, as a user of the system would call it.
    static string Sistema(string ruta, string json)
    {
      using (var w = new WebClient { Encoding = Encoding.UTF8 })
        return w.UploadString(Config.Servidor + "?r=" + ruta, json);
    }

    static string Codigo(string punto)
    {
      // Asking for a code also clears the point's current token in the stub; if the answer holds
      // no codigo, Groups[1].Value is empty.
      return Regex.Match(Sistema("puntos/codigo", "{\"punto\":\"" + punto + "\"}"), "\"codigo\":\"([^\"]+)\"").Groups[1].Value;
    }

    Cola Iniciar()
    {
      var cola = new Cola();
      // Subscribed before Iniciar, so a warning raised right at start is still recorded.
      cola.Aviso += delegate(string titulo, string texto) { lock (avisos) avisos.Add(titulo + ": " + texto); };
      cola.Iniciar();
      return cola;
    }

    [Fact]
    public void Vincular()
    {
      Assert.Equal("Caja 1", Cola.Vincular(Codigo("Caja 1")));
      string ini = File.ReadAllText(Config.Archivo);
      Assert.Contains("punto=Caja 1", ini);
      Assert.Contains("token=dpapi:", ini);
      string token = Config.Token;
      Config.Token = "";
      Config.Cargar();
      Assert.Equal(token, Config.Token);

      // The stub issues only codes with four letters and a number from 2000 to 9999, so ZZZZ-0000
      // is always refused; the expected message is not the stub's own error text.
      var error = Assert.Throws<Exception>(() => Cola.Vincular("ZZZZ-0000"));
      Assert.StartsWith("Código inválido o vencido", error.Message);
    }

    [Fact]
    public void VincularPorComandoConElAgenteAbierto()
    {
      Config.Guardar();
      Cola cola = Iniciar();
      try
      {
        // Without casa, the child processes keep the XDG folders that Entorno set, so they share
        // this test's agente.ini.
        Process bien = Entorno.Mono(typeof(Config).Assembly.Location, "/vincular " + Codigo("Caja 1") + " /silencioso");
        Process mal = Entorno.Mono(typeof(Config).Assembly.Location, "/vincular ZZZZ-0000 /silencioso");
        bien.WaitForExit();
        mal.WaitForExit();
        Assert.Equal(0, bien.ExitCode);
        Assert.Equal(1, mal.ExitCode);
        // The running agent takes the token that the command left in agente.ini.
        Entorno.Esperar(() => cola.Estado == Cola.Estados.Conectado);
        Assert.Equal("Caja 1", Config.Punto);
      }
      finally
      {
        cola.Detener();
      }
    }

    [Fact]
    public void ImprimeConfirmaYQuedaRechazadaConOtroCodigo()
    {
      string salida = Entorno.Archivo("cola.bin");
      Config.Impresora = "archivo:" + salida;
      Cola.Vincular(Codigo("Caja 1"));
      // Queued before the agent starts; each test gets a new Sistema with ultimoId at 0, so this
      // job's id is 1.
      Sistema("puntos/ticket", "{\"punto\":\"Caja 1\",\"texto\":\"TICKET: 9\",\"letra\":\"pequena\"}");
      Cola cola = Iniciar();
      try
      {
        Entorno.Esperar(() => Sistema("puntos/confirmaciones", "").Contains("{\"id\":1,\"punto\":\"Caja 1\",\"ok\":true,\"error\":\"\"}"));
        Assert.Contains("\u001bM\u0001\u001b3\u0016TICKET: 9\n", Entorno.Bytes(File.ReadAllBytes(salida)));
        Assert.Equal(1, cola.Impresos);
        Assert.Equal(Cola.Estados.Conectado, cola.Estado);

        // The new code clears the token, so the agent's next request gets 401; the single expected
        // warning also shows that the first connection raised none.
        Codigo("Caja 1");
        Entorno.Esperar(() => cola.Estado == Cola.Estados.Rechazado);
        Assert.Equal(new[] { "Punto de impresión desvinculado: \"Caja 1\" fue desactivado o se generó otro código. Vuelva a vincular desde el icono." }, avisos);
      }
      finally
      {
        cola.Detener();
      }
    }

    [Fact]
    public void SinConexionAvisaAlVolver()
    {
      Cola.Vincular(Codigo("Caja 1"));
      string bueno = Config.Servidor;
      Config.Servidor = "http://127.0.0.1:" + Entorno.PuertoLibre() + "/index.php";
      Cola cola = Iniciar();
      try
      {
        Entorno.Esperar(() => cola.Estado == Cola.Estados.SinConexion);
        Config.Servidor = bueno;
        Entorno.Esperar(() => cola.Estado == Cola.Estados.Conectado);
        // Only one warning: losing the connection raised none, and only getting it back raised
        // one.
        Assert.Equal(new[] { "Punto de impresión: Conexión recuperada: Caja 1" }, avisos);
      }
      finally
      {
        cola.Detener();
      }
    }
  }
}
