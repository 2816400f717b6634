/*
 * Dialog that asks for the linking code and exposes it, trimmed, through Codigo; Enter and Esc
 * close it as OK or Cancel through AcceptButton and CancelButton.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WelneRex
{
  // Pide el código de vinculación que genera el sistema en "Puntos de impresión".
  class VentanaCodigo : Form
  {
    readonly TextBox caja;
    /// <summary>
    /// Trimmed so that spaces around a pasted code do not become part of it.
    /// </summary>
    public string Codigo { get { return caja.Text.Trim(); } }

    public VentanaCodigo()
    {
      Text = "Vincular con punto de impresión";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      MinimizeBox = MaximizeBox = false;
      TopMost = true;
      ClientSize = new Size(380, 150);

      Label l = new Label { Text = "Escriba el código de vinculación que muestra el sistema\nen el menú \"Puntos de impresión\" (por ejemplo ABCD-2345):",
        Location = new Point(12, 12), Size = new Size(356, 36) };
      // Upper casing turns typed letters into capitals, and MaxLength limits input to 12
      // characters.
      caja = new TextBox { Location = new Point(12, 56), Size = new Size(356, 30),
        CharacterCasing = CharacterCasing.Upper, Font = new Font(FontFamily.GenericMonospace, 14), MaxLength = 12 };
      Button ok = new Button { Text = "Vincular", DialogResult = DialogResult.OK, Location = new Point(212, 108), Size = new Size(75, 28) };
      Button no = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(293, 108), Size = new Size(75, 28) };
      Controls.AddRange(new Control[] { l, caja, ok, no });
      AcceptButton = ok;
      CancelButton = no;
    }
  }
}
