/*
 * Small fixed dialog that shows a message under a title chosen by its category. The category's
 * color tints both the title and a 6-pixel stripe down the left edge. The only button is both
 * AcceptButton and CancelButton and returns DialogResult.OK, so Enter and Escape each act as
 * clicking OK.
 */
namespace IxtaTia;

internal sealed class FormMessaggio : FormBaseDorlaFen
{
    internal FormMessaggio(string messaggio, CategoriaAvviso categoria) : base("IxtaTia")
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 160);

        Panel barra = new();
        barra.Location = new Point(0, 0);
        barra.Size = new Size(6, 160);
        barra.BackColor = Gestore.coloredicategoriafnz(categoria);

        Label titolo = new();
        titolo.Text = Gestore.etichettacategoriafnz(categoria);
        titolo.Font = Gestore.glofontgrassetto;
        titolo.ForeColor = Gestore.coloredicategoriafnz(categoria);
        titolo.Location = new Point(24, 16);
        titolo.AutoSize = true;

        Label testo = new();
        testo.Text = messaggio;
        testo.Location = new Point(24, 44);
        testo.Size = new Size(396, 70);
        testo.ForeColor = Gestore.glocoloretesto;

        Button bottoneok = Gestore.creabottonefnz("OK", Gestore.globottoneprimario);
        bottoneok.Location = new Point(332, 120);
        bottoneok.Size = new Size(96, 30);
        bottoneok.DialogResult = DialogResult.OK;
        AcceptButton = bottoneok;
        CancelButton = bottoneok;

        Controls.Add(barra);
        Controls.Add(titolo);
        Controls.Add(testo);
        Controls.Add(bottoneok);
    }
}
