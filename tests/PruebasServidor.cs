/*
 * Runs the local HTTP server on a free port and sends raw requests to it, checking the printer
 * list, a print to a file, the page, CORS handling per origin and the error codes.
 */
using System.IO;
using Xunit;

namespace WelneRex.Pruebas
{
  public class PruebasServidor
  {
    [Fact]
    public void ApiLocal()
    {
      Entorno.Reiniciar();
      string salida = Entorno.Archivo("api.bin");
      Config.Impresora = "archivo:" + salida;
      Config.Puerto = Entorno.PuertoLibre();
      var servidor = new Servidor();
      servidor.Iniciar();
      try
      {
        string estado = Entorno.Http(Config.Puerto, "GET", "/estado");
        Assert.StartsWith("HTTP/1.1 200", estado);
        Assert.Contains("\"impresoras\":[\"Tickera\",\"PDF\"]", estado);

        string impreso = Entorno.Http(Config.Puerto, "POST", "/imprimir",
          "{\"texto\":\"TICKET: 7\\nCafé\",\"letra\":\"pequena\",\"interlineado\":\"compacto\"}");
        Assert.StartsWith("HTTP/1.1 200", impreso);
        Assert.Contains("\"impresora\":\"archivo:", impreso);
        // Pequena with compacto gives the same prefix as in BytesDeCadaFormato, and é is sent as
        // the single byte 0x82.
        Assert.Contains("\u001bM\u0001\u001b3\u0013TICKET: 7\nCaf\u0082\n", Entorno.Bytes(File.ReadAllBytes(salida)));

        Assert.Contains("<html>", Entorno.Http(Config.Puerto, "GET", "/index.html"));
        // With the default settings, welnerex.example passes the preflight with its origin echoed,
        // while otro.example is refused with 403 and no CORS header.
        string previa = Entorno.Http(Config.Puerto, "OPTIONS", "/imprimir", null, "https://welnerex.example");
        Assert.StartsWith("HTTP/1.1 204", previa);
        Assert.Contains("Access-Control-Allow-Origin: https://welnerex.example", previa);
        string ajeno = Entorno.Http(Config.Puerto, "POST", "/imprimir", "{\"texto\":\"x\"}", "https://otro.example");
        Assert.StartsWith("HTTP/1.1 403", ajeno);
        Assert.DoesNotContain("Access-Control-Allow-Origin", ajeno);
        Assert.StartsWith("HTTP/1.1 400", Entorno.Http(Config.Puerto, "POST", "/imprimir", "{texto:"));
        Assert.StartsWith("HTTP/1.1 400", Entorno.Http(Config.Puerto, "POST", "/imprimir", "{\"texto\":\"\"}"));
        Assert.StartsWith("HTTP/1.1 404", Entorno.Http(Config.Puerto, "GET", "/otra"));

        // The missing folder makes the write fail with 500; Impresos ends at 1, counting only the
        // one successful print.
        Config.Impresora = "archivo:" + Path.Combine(Entorno.Carpeta, "no-existe", "x.bin");
        Assert.StartsWith("HTTP/1.1 500", Entorno.Http(Config.Puerto, "POST", "/imprimir", "{\"texto\":\"x\"}"));
        Assert.Equal(1, servidor.Impresos);
      }
      finally
      {
        servidor.Detener();
      }
    }
  }
}
