/*
 * Base window that applies the shared colors, font and icon, then darkens the title bar once the
 * native handle exists.
 */
namespace IxtaTia;

internal class FormBaseDorlaFen : Form
{
    internal FormBaseDorlaFen(string titolo)
    {
        Text = titolo;
        BackColor = Gestore.glocolorefondo;
        ForeColor = Gestore.glocoloretesto;
        Font = Gestore.glofontbase;
        Icon = Gestore.iconadiapplicazionefnz();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Gestore.applicatitlebarscurafnz(Handle);
    }
}
