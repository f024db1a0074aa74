/*
 * Fixed-size help dialog with a header, a footer, a strip holding the close button and an
 * accordion of six text sections. Each section body is a 600x80 label built by testo. The height
 * passed with each section sets how tall its body opens. The title and footer both read the
 * version from Gestore.versionegestorefnz.
 */
namespace IxtaTia;

internal sealed class FormManuale : FormBaseDorlaFen
{
    internal FormManuale() : base("Manuale - IxtaTia v" + Gestore.versionegestorefnz())
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(660, 500);

        Panel intestazione = Gestore.creaintestazionefnz("Manuale rapido");
        Panel piede = Gestore.creapiedefnz("Analyst: DorlaFen | Dev: Claude AI | v" + Gestore.versionegestorefnz() + " | CC BY 4.0 - dorlafen.example");

        // Right-to-left flow pins the close button to the strip's right edge, inside an 8-pixel
        // padding.
        FlowLayoutPanel fondobottoni = new()
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            BackColor = Gestore.glocolorepiede
        };
        Button chiudi = Gestore.creabottonefnz("Chiudi", Gestore.globottoneneutro);
        chiudi.Size = new Size(100, 32);
        chiudi.Click += (s, e) => Close();
        fondobottoni.Controls.Add(chiudi);
        // Escape triggers the close button.
        CancelButton = chiudi;

        AccordionDorlaFen fisarmonica = new() { Dock = DockStyle.Fill };

        // The last argument is the body height. A 90-pixel body exactly fits the 80-pixel label at
        // its 10-pixel offset (10 + 80 = 90), and 110 leaves 20 pixels spare below.
        fisarmonica.aggiungisezionefnz("Elenco dei programmi", testo("Mostra i programmi DorlaFen trovati nella cartella. Doppio clic su una riga o il pulsante Avvia apre il programma; se e' gia' aperto lo porta in primo piano. Clic destro per il menu della riga."), 110);
        fisarmonica.aggiungisezionefnz("Avvia un programma", testo("Seleziona una riga e premi Avvia, oppure fai doppio clic. Il launcher ricorda l'ultimo avvio per ordinare l'elenco."), 90);
        fisarmonica.aggiungisezionefnz("Stato e aggiornamenti", testo("La colonna Stato indica se un programma e' aggiornato, se c'e' una nuova versione o se un aggiornamento e' in attesa. Clicca lo Stato su un aggiornamento disponibile per aprire l'avviso con le scelte: aggiorna ora, aggiorna al prossimo avvio o salta."), 110);
        fisarmonica.aggiungisezionefnz("Controlla tutti", testo("Il pulsante Controlla tutti verifica subito gli aggiornamenti di tutti i programmi. Durante il controllo il pulsante e' disattivato."), 90);
        fisarmonica.aggiungisezionefnz("Impostazioni", testo("L'ingranaggio apre le impostazioni: controllo automatico, frequenza, indirizzo del sito, percorso del manifest, timeout e tentativi di rete. Ogni programma puo' usare le impostazioni globali o le proprie."), 110);
        fisarmonica.aggiungisezionefnz("Icona nell'area di notifica", testo("Chiudendo la finestra il launcher resta attivo nell'area di notifica se ci sono aggiornamenti in attesa. Un clic sull'icona riapre la finestra; il menu dell'icona elenca gli avvii e le voci Esci."), 110);

        Gestore.stilizzacontrollifnz(fisarmonica);

        // WinForms docks the last-added control first. So the header, footer and button strip
        // claim their edges before the accordion, added first, fills what remains.
        Controls.Add(fisarmonica);
        Controls.Add(fondobottoni);
        Controls.Add(piede);
        Controls.Add(intestazione);
    }

    /// <summary>
    /// Label with a fixed size and no auto-sizing, so text taller than 80 pixels is clipped.
    /// </summary>
    private static Label testo(string contenuto)
    {
        return new Label
        {
            Text = contenuto,
            AutoSize = false,
            Size = new Size(600, 80),
            Location = new Point(12, 10),
            ForeColor = Gestore.glocoloretesto
        };
    }
}
