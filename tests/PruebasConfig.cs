/*
 * Checks how agente.ini is read and written: its defaults, values that are rejected or normalised,
 * the token stored encrypted, and rotation of the log file once it passes 512 KiB.
 */
using System;
using System.IO;
using Xunit;

namespace WelneRex.Pruebas
{
  public class PruebasConfig
  {
    [Fact]
    public void CargarYGuardarAgenteIni()
    {
      Entorno.Reiniciar();
      Config.Cargar();
      Assert.Contains("puerto=17890", File.ReadAllText(Config.Archivo));

      // Expected results: puerto=0 keeps 17890, intervalo=61 gives 2, the upper-case LINEAS_FINAL
      // leaves 7, cortar=true gives false, modo=rapido gives auto, and origins are trimmed and
      // lower-cased, losing the trailing slash and empty entries. The plain-http server leaves the
      // default, and a token without the dpapi: prefix is dropped.
      File.WriteAllLines(Config.Archivo, new[] {
        "# puerto=1", "puerto=0", "intervalo=61", "lineas_final=7", "LINEAS_FINAL=21", "cortar=true", "modo=rapido",
        "origenes= HTTPS://Tienda.example/ , ,http://localhost:8080", "servidor=http://otro.example/index.php", "token=abc" });
      Config.Cargar();
      Assert.Equal(17890, Config.Puerto);
      Assert.Equal(2, Config.Intervalo);
      Assert.Equal(7, Config.LineasFinal);
      Assert.False(Config.Cortar);
      Assert.Equal("auto", Config.Modo);
      Assert.Equal(new[] { "https://tienda.example", "http://localhost:8080" }, Config.Origenes);
      Assert.True(Config.OrigenPermitido("https://TIENDA.example/"));
      Assert.False(Config.OrigenPermitido("https://welnerex.example"));
      Assert.Equal("https://jp.welnerex.example/index.php", Config.Servidor);
      Assert.Equal("", Config.Token);

      // A loopback server over plain http is taken, unlike the other one above, and a list of only
      // commas still leaves two origins.
      File.WriteAllText(Config.Archivo, "servidor=http://127.0.0.1:9/index.php\norigenes=,");
      Config.Cargar();
      Assert.Equal("http://127.0.0.1:9/index.php", Config.Servidor);
      Assert.Equal(2, Config.Origenes.Count);

      Config.Token = "secreto";
      Config.Guardar();
      string ini = File.ReadAllText(Config.Archivo);
      Assert.Contains("token=dpapi:", ini);
      Assert.DoesNotContain("secreto", ini);
      Config.Token = "";
      Config.Cargar();
      Assert.Equal("secreto", Config.Token);
    }

    [Fact]
    public void ElRegistroRotaPasados512KiB()
    {
      Entorno.Reiniciar();
      File.WriteAllText(Registro.Archivo, new string('x', 512 * 1024 + 1));
      // The file of 512 KiB plus one byte moves whole to .1, and the new file holds only the new
      // line.
      Registro.Escribir("nueva");
      Assert.Equal(512 * 1024 + 1, new FileInfo(Registro.Archivo + ".1").Length);
      Assert.EndsWith("  nueva" + Environment.NewLine, File.ReadAllText(Registro.Archivo));
      Assert.True(new FileInfo(Registro.Archivo).Length < 100);
    }
  }
}
