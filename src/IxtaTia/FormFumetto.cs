/*
 * Shows a borderless, top-most notice near the bottom-right corner of the primary screen's work
 * area. It closes itself after 15 seconds, counting down once per second in a label. A click on
 * any label or on the form body runs the supplied action and marks the opening as user-driven.
 * After that, the Deactivate handler no longer closes the notice when focus moves away. The timer
 * starts only when the form is first shown, and it is stopped and disposed when the form closes.
 */
namespace IxtaTia;

internal sealed class FormFumetto : Form
{
    private const int secondidurata = 15;

    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly Action alclic;
    private readonly Label conto;
    private int secondirimasti = secondidurata;
    /// <summary>
    /// Set by the first click. From then on, losing focus leaves the notice open, though the
    /// countdown can still close it.
    /// </summary>
    private bool aperturadallutente;

    internal FormFumetto(string titolo, string testo, Action azioneclic)
    {
        alclic = azioneclic;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Gestore.glocolorecampo;
        ForeColor = Gestore.glocoloretesto;
        Font = Gestore.glofontbase;
        Size = new Size(330, 130);
        Cursor = Cursors.Hand;

        Panel barra = new();
        barra.Location = new Point(0, 0);
        barra.Size = new Size(4, 130);
        barra.BackColor = Gestore.glocoloreaccento;

        Label lblTitolo = new();
        lblTitolo.Text = titolo;
        lblTitolo.Font = Gestore.glofontgrassetto;
        lblTitolo.ForeColor = Gestore.glocoloreaccento;
        lblTitolo.AutoSize = true;
        lblTitolo.Location = new Point(16, 10);

        Label lblTesto = new();
        lblTesto.Text = testo;
        lblTesto.Location = new Point(16, 36);
        lblTesto.Size = new Size(300, 56);

        conto = new Label();
        conto.Text = "Chiusura tra " + secondirimasti + " s";
        conto.ForeColor = Gestore.glocolorenota;
        conto.AutoSize = true;
        conto.Location = new Point(16, 102);

        foreach (Control controllo in new Control[] { barra, lblTitolo, lblTesto, conto })
        {
            controllo.Cursor = Cursors.Hand;
            // Only labels get click handlers. The 4-pixel accent bar shows the hand cursor but has
            // no click handler of its own.
            if (controllo is Label)
            {
                controllo.Click += (s, e) => richiamaclicfnz();
            }
        }
        Click += (s, e) => richiamaclicfnz();

        Controls.Add(barra);
        Controls.Add(lblTitolo);
        Controls.Add(lblTesto);
        Controls.Add(conto);

        timer.Tick += (s, e) => tickfnz();
        Shown += (s, e) => timer.Start();
        Deactivate += (s, e) => { if (!aperturadallutente) Close(); };
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        Rectangle area = Screen.PrimaryScreen.WorkingArea;
        // Leaves a 12-pixel gap from the right and bottom edges. For example, a 1920x1040 work
        // area at the origin places the 330x130 notice at (1578, 898).
        Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
    }

    private void tickfnz()
    {
        // The count drops before the check, so the label shows 14 down to 1 and the fifteenth tick
        // closes the form.
        secondirimasti--;
        if (secondirimasti <= 0)
        {
            Close();
            return;
        }
        conto.Text = "Chiusura tra " + secondirimasti + " s";
    }

    private void richiamaclicfnz()
    {
        aperturadallutente = true;
        // Without an action, a click only marks the opening as user-driven.
        if (alclic != null)
        {
            alclic();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        timer.Stop();
        timer.Dispose();
        base.OnFormClosed(e);
    }
}
