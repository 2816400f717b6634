/*
 * Drives the tray's context menu the way a user does, finding items by the start of their text,
 * and checks that the choices reach Config.Archivo and that the test print reaches a file printer.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace WelneRex.Pruebas
{
  // Bandeja's own menu items, clicked under Xvfb.
  public class PruebasBandeja
  {
    static ToolStripItem Item(ToolStripItemCollection items, string inicio)
    {
      return items.Cast<ToolStripItem>().First(i => i.Text != null && i.Text.StartsWith(inicio));
    }

    [Fact]
    public void AjustesEImprimirPrueba()
    {
      Entorno.Reiniciar();
      var bandeja = new Bandeja(new Servidor(), new Cola());
      // icono is private, so reflection fetches it to reach its ContextMenuStrip.
      var icono = (NotifyIcon)typeof(Bandeja).GetField("icono", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bandeja);
      try
      {
        ToolStripItemCollection menu = icono.ContextMenuStrip.Items;
        // Item uses First, so a missing label throws and fails the test rather than clicking
        // nothing.
        Item(((ToolStripMenuItem)Item(menu, "Impresora")).DropDownItems, "PDF").PerformClick();
        Item(((ToolStripMenuItem)Item(menu, "Modo de impresión")).DropDownItems, "Directo").PerformClick();
        Item(menu, "Cortar papel").PerformClick();
        string ini = File.ReadAllText(Config.Archivo);
        Assert.Contains("impresora=PDF", ini);
        Assert.Contains("modo=directo", ini);
        Assert.Contains("cortar=0", ini);

        string salida = Entorno.Archivo("prueba.bin");
        // An archivo: printer sends the test print to a file that the test reads back.
        Config.Impresora = "archivo:" + salida;
        Item(menu, "Imprimir prueba").PerformClick();
        Assert.Contains("AGENTE DE IMPRESION", Entorno.Bytes(File.ReadAllBytes(salida)));
      }
      finally
      {
        icono.Dispose();
      }
    }
  }
}
