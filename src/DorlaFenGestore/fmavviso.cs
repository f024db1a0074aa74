/*
 * Shows the user which programs have updates and lets them act on each one. ContestoNotifica keeps
 * a message loop alive around a floating balloon. When the balloon's callback runs, it shows a
 * modal FormAvviso for each result in list order and stops early if the user picks "Annulla
 * tutto". It then closes the balloon, and that close ends the loop. FormAvviso shows the installed
 * and new versions and the release notes, and routes each button to a Gestore call.
 */
namespace IxtaTia {
    internal sealed class VoceManifest {
        /// <summary>
        /// The string fields start as "", so a VoceManifest built without data can still be read as
        /// l4 does (v.novita.Length) without a null check.
        /// </summary>
        public string versione = "";
        public string installer = "";
        public string url = "";
        public string sha256 = "";
        public long dimensione;
        public string novita = "";
    }

    internal sealed class RisultatoControllo {
        public ProgrammaDorlaFen programma;
        public VoceManifest voce;
        public EsitoControllo esito;
    }

    // ================================================================= FINESTRA AVVISO
    internal sealed class FormAvviso : FormBaseDorlaFen {
        /// <summary>
        /// apriavvisifnz reads annullatutto after ShowDialog returns to decide whether to skip the
        /// remaining programs.
        /// </summary>
        private readonly ProgrammaDorlaFen programma; private readonly VoceManifest voce; internal bool annullatutto;
        internal FormAvviso(ProgrammaDorlaFen p, VoceManifest v, bool giaaggiornato) : base("IxtaTia v" + Gestore.versionegestorefnz()) {
            programma = p; voce = v; annullatutto = false;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen; ClientSize = new Size(650, 380);
            Panel intest = Gestore.creaintestazionefnz(giaaggiornato ? "Programma aggiornato" : "Aggiornamento disponibile");
            Panel piede = Gestore.creapiedefnz("Analyst: DorlaFen | Dev: Claude AI | v" + Gestore.versionegestorefnz() + " | CC BY 4.0 - dorlafen.example");
            Label l1 = new Label { Text = "Programma: " + p.nome, AutoSize = true, Location = new Point(16, 70) };
            Label l2 = new Label { Text = "Versione installata: " + p.versione, AutoSize = true, Location = new Point(16, 92) };
            // When giaaggiornato is true, l3 is hidden, because the installed version is already
            // current.
            Label l3 = new Label { Text = "Versione nuova: " + (v != null ? v.versione : "-"), AutoSize = true, Location = new Point(16, 114), Visible = !giaaggiornato };
            Label l4 = new Label { Text = "Novita': " + (v != null && v.novita.Length > 0 ? v.novita : "nessuna descrizione"), AutoSize = false, Location = new Point(16, 142), Size = new Size(618, 110) };
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(10, 10, 10, 8), BackColor = Gestore.glocolorepiede, FlowDirection = FlowDirection.LeftToRight };
            Button ann = Gestore.creabottonefnz("Annulla tutto", Gestore.globottonedistruttivo); ann.Size = new Size(140, 32);
            ann.Click += (s, e) => { annullatutto = true; Close(); };
            if (giaaggiornato) {
                Button ch = Gestore.creabottonefnz("Chiudi", Gestore.globottoneprimario); ch.Size = new Size(120, 32);
                ch.Click += (s, e) => Close();
                bar.Controls.Add(ch); bar.Controls.Add(ann);
                // Both Enter and Esc are mapped to "Chiudi", so either key only closes the dialog.
                AcceptButton = ch; CancelButton = ch;
            } else {
                Button uora = Gestore.creabottonefnz("Aggiorna ora", Gestore.globottoneprimario); uora.Size = new Size(110, 32);
                Button prox = Gestore.creabottonefnz("Aggiorna al prossimo avvio", Gestore.glocoloreaccento); prox.Size = new Size(170, 32);
                Button salta = Gestore.creabottonefnz("Salta questo aggiornamento", Gestore.globottoneneutro); salta.Size = new Size(170, 32);
                uora.Click += (s, e) => eseguiaggiornaorafnz();
                // The dialog closes even when voce is null; Gestore.saltafnz is skipped in that
                // case.
                salta.Click += (s, e) => { if (voce != null) Gestore.saltafnz(programma, voce); Close(); };
                // The dialog closes only when Gestore.rimandafnz returns true; on false it stays
                // open so the user can pick another action.
                prox.Click += (s, e) => { if (voce != null && Gestore.rimandafnz(programma, voce, this)) Close(); };
                bar.Controls.Add(uora); bar.Controls.Add(prox); bar.Controls.Add(salta); bar.Controls.Add(ann);
                // Esc triggers "Salta questo aggiornamento", so dismissing with the keyboard runs
                // the skip action, not a plain close.
                AcceptButton = uora; CancelButton = salta;
            }
            Controls.Add(l1); Controls.Add(l2); Controls.Add(l3); Controls.Add(l4); Controls.Add(bar); Controls.Add(piede); Controls.Add(intest);
        }

        private void eseguiaggiornaorafnz() {
            if (voce == null) return;
            if (!Gestore.aggiornaorafnz(programma, voce, this)) return;
            // When Gestore.sonoiofnz returns true, the whole application exits instead of just
            // this dialog closing.
            if (Gestore.sonoiofnz(programma)) { Application.Exit(); return; }
            Close();
        }
    }

    // ================================================================= NOTIFICA FLOATING
    internal sealed class ContestoNotifica : ApplicationContext {
        private readonly List<RisultatoControllo> elenco;
        private readonly FormFumetto fumetto;
        internal ContestoNotifica(List<RisultatoControllo> risultati) {
            elenco = risultati;
            fumetto = new FormFumetto("Aggiornamenti DorlaFen", testonotificafnz(risultati), apriavvisifnz);
            // Closing the balloon, whether by the user or by apriavvisifnz, ends the message loop
            // this context runs.
            fumetto.FormClosed += (s, e) => ExitThread();
            fumetto.Show();
        }

        private static string testonotificafnz(List<RisultatoControllo> risultati) {
            string nomi = string.Join(", ", risultati.Select(r => r.programma.nome));
            return "Aggiornamenti disponibili per: " + nomi;
        }

        private void apriavvisifnz() {
            foreach (RisultatoControllo r in elenco) {
                using (FormAvviso f = new FormAvviso(r.programma, r.voce, false)) {
                    f.ShowDialog();
                    // Once one dialog reports annullatutto, the remaining programs in elenco get
                    // no dialog.
                    if (f.annullatutto) break;
                }
            }
            // Closing the balloon fires the FormClosed handler above, which ends the application
            // context.
            fumetto.Close();
        }
    }
}
