/*
 * Checks how tickets are turned into printer bytes and how the printer and mode are chosen, with a
 * direct print to the Tickera queue and a print through the PDF printer in Windows mode.
 */
using System;
using System.IO;
using Xunit;

namespace WelneRex.Pruebas
{
  public class PruebasImpresion
  {
    [Fact]
    public void DirectoEnLaTickera()
    {
      Entorno.Reiniciar();
      Config.Impresora = "Tickera";
      string texto = "TICKET: 5\nCafé " + Guid.NewGuid();
      byte[] esperado = Impresion.Preparar(texto, Formato.Normal);
      Assert.Equal("Tickera", Impresion.ImprimirTexto(texto, null, "Ticket WelneRex", Formato.Normal));
      // The Tickera queue writes each job into this file (stubs/preparar).
      string salida = "/var/spool/tickera/tickera.bin";
      // Bytes maps each byte to one char, so comparing the strings compares the files byte for
      // byte.
      Entorno.Esperar(() => File.Exists(salida) && Entorno.Bytes(File.ReadAllBytes(salida)) == Entorno.Bytes(esperado));
      Assert.StartsWith("\u001b@\u001bt\u0002TICKET: 5\nCaf\u0082 ", Entorno.Bytes(esperado));
      Assert.EndsWith("\n\n\n\n\n\u001dVB\u0000", Entorno.Bytes(esperado));
    }

    [Fact]
    public void WindowsEnPdfConCarpeta()
    {
      Entorno.Reiniciar();
      Config.Impresora = "PDF";
      Config.CarpetaPdf = Entorno.Archivo("pdf");
      Assert.Equal("PDF", Impresion.ImprimirTexto("TICKET: 42\nHola", null, "Ticket WelneRex", null));
      // Mono's print-to-file writes PostScript.
      Assert.StartsWith("%!PS", File.ReadAllText(Path.Combine(Config.CarpetaPdf, "ticket_42.pdf")));
    }

    [Fact]
    public void EleccionDeImpresoraYModo()
    {
      Entorno.Reiniciar();
      // No request gives Tickera, an unknown name falls back to it, and a configured printer wins
      // over the requested one.
      Assert.Equal("Tickera", Impresion.Elegir(null));
      Assert.Equal("PDF", Impresion.Elegir("PDF"));
      Assert.Equal("Tickera", Impresion.Elegir("No instalada"));
      Config.Impresora = "Tickera";
      Assert.Equal("Tickera", Impresion.Elegir("PDF"));

      // By default only PDF uses Windows mode; Config.Modo set to directo or windows overrides
      // that either way.
      Assert.False(Impresion.UsaModoWindows("Tickera"));
      Assert.True(Impresion.UsaModoWindows("PDF"));
      Config.Modo = "directo";
      Assert.False(Impresion.UsaModoWindows("PDF"));
      Config.Modo = "windows";
      Assert.True(Impresion.UsaModoWindows("Tickera"));
    }

    [Fact]
    public void BytesDeCadaFormato()
    {
      Entorno.Reiniciar();
      Func<Formato, string> preparar = f => Entorno.Bytes(Impresion.Preparar("A\r\nB\n\n", f));
      // CRLF becomes LF, and the input's two trailing newlines add nothing: the ticket still ends
      // in five line feeds before the GS V sequence, as in DirectoEnLaTickera, where the text has
      // none.
      Assert.Equal("\u001b@\u001bt\u0002A\nB\n\n\n\n\n\u001dVB\u0000", preparar(Formato.Normal));
      Assert.Contains("\u001bM\u0001\u001b3\u0016A", preparar(new Formato { Pequena = true }));
      Assert.Contains("\u001bt\u0002\u001b3\u001aA", preparar(new Formato { Compacto = true }));
      Assert.Contains("\u001bM\u0001\u001b3\u0013A", preparar(new Formato { Pequena = true, Compacto = true }));

      Config.CodePage = 1252;
      Config.Cortar = false;
      // Code page 1252 changes the byte after ESC t, and Cortar false drops the final GS V
      // sequence; with EscPos false, no control bytes are sent and lines end in CRLF.
      Assert.Equal("\u001b@\u001bt\u0010A\nB\n\n\n\n\n", preparar(Formato.Normal));
      Config.EscPos = false;
      Assert.Equal("A\r\nB\r\n\r\n\r\n\r\n\r\n", preparar(new Formato { Pequena = true }));
    }
  }
}
