/*
 * Shows a stack of titled header buttons, each above a body panel that starts hidden, inside a
 * scrolling panel, and keeps at most one body open. Adding a section appends a header and body to
 * two parallel lists at the same index. A header click toggles which index is open, and every add,
 * toggle or resize re-runs the layout pass, which places each pair from the top.
 */
namespace IxtaTia;

internal sealed class AccordionDorlaFen : Panel
{
    private readonly List<Button> teste = new();
    private readonly List<Panel> corpi = new();
    /// <summary>
    /// Index of the open section; -1 means every body is closed.
    /// </summary>
    private int aperta = -1;

    internal AccordionDorlaFen()
    {
        AutoScroll = true;
        BackColor = Gestore.glocolorefondo;
    }

    internal void aggiungisezionefnz(string titolo, Control contenuto, int altezzacorpo)
    {
        int indice = teste.Count;

        Button testa = Gestore.creabottonefnz(titolo, Gestore.glocoloreintestazione);
        testa.TextAlign = ContentAlignment.MiddleLeft;
        testa.Padding = new Padding(12, 0, 0, 0);
        testa.Height = 34;
        // indice is captured separately for each call, so each header toggles its own section even
        // after more sections are added.
        testa.Click += (s, e) => alternafnz(indice);

        Panel corpo = new Panel();
        corpo.BackColor = Gestore.glocolorearea;
        corpo.Height = altezzacorpo;
        corpo.Visible = false;
        contenuto.Location = new Point(12, 10);
        corpo.Controls.Add(contenuto);

        Controls.Add(testa);
        Controls.Add(corpo);
        teste.Add(testa);
        corpi.Add(corpo);

        disponifnz();
    }

    private void alternafnz(int indice)
    {
        // Clicking the open header closes it. Clicking any other header opens that section and
        // hides the rest.
        aperta = aperta == indice ? -1 : indice;
        for (int i = 0; i < corpi.Count; i++)
        {
            corpi[i].Visible = i == aperta;
        }
        disponifnz();
    }

    private void disponifnz()
    {
        int y = 0;
        int largo = ClientSize.Width;
        for (int i = 0; i < teste.Count; i++)
        {
            teste[i].Location = new Point(0, y);
            teste[i].Width = largo;
            y += teste[i].Height;

            corpi[i].Location = new Point(0, y);
            corpi[i].Width = largo;
            // A header always takes space, but a body adds its height only while visible, and a
            // 2-pixel gap follows each pair. For example, with 34-pixel headers and a first body
            // of 110 open, the second header lands at 34 + 110 + 2 = 146.
            if (corpi[i].Visible)
            {
                y += corpi[i].Height;
            }
            y += 2;
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        disponifnz();
    }
}
