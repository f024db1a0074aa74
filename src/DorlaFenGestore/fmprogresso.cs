/*
 * Runs a caller-supplied job on the thread pool behind a modal progress dialog. The caller sets
 * lavoro before showing the form. When the form is shown, the job starts with a progress reporter
 * and a cancellation token. A continuation on the UI thread stores the returned string in
 * risultato and closes the dialog with OK, or with Cancel when there is no result. The Annulla
 * button and any close cancel the token.
 */
namespace IxtaTia {
    internal sealed class CfgLauncher {
        public Dictionary<string, string> ultimiusati { get; set; } = new Dictionary<string, string>();
        public List<string> nascosti { get; set; } = new List<string>();
    }

    // ================================================================= FINESTRA PROGRESSO
    internal sealed class FormProgresso : FormBaseDorlaFen {
        private readonly ProgressBar barra = new ProgressBar();
        private readonly Label etichetta = new Label();
        private readonly Button annulla;
        private readonly CancellationTokenSource annullamento = new CancellationTokenSource();
        internal string risultato;
        internal bool annullato;
        internal Func<IProgress<int>, CancellationToken, string> lavoro;

        internal FormProgresso(string titolo) : base(titolo) {
            Text = titolo;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(420, 130);
            etichetta.Text = "Scarico in corso..."; etichetta.AutoSize = true; etichetta.Location = new Point(12, 12);
            barra.Location = new Point(12, 46); barra.Size = new Size(396, 22);
            barra.Minimum = 0; barra.Maximum = 100;
            annulla = Gestore.creabottonefnz("Annulla", Gestore.globottoneneutro); annulla.Location = new Point(312, 84); annulla.Size = new Size(96, 30);
            annulla.Click += (s, e) => { annullato = true; annullamento.Cancel(); };
            Controls.Add(etichetta); Controls.Add(barra); Controls.Add(annulla);
            CancelButton = annulla;
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The Progress is created on the UI thread, so each report runs there. Values are
            // clamped because ProgressBar.Value rejects anything outside 0..100; for example, 130
            // shows as 100 and -5 as 0.
            IProgress<int> progresso = new Progress<int>(v => AggiornaAvanzamentofnz(Math.Max(0, Math.Min(100, v))));
            CancellationToken token = annullamento.Token;
            // The job is copied to a local, so the run uses the delegate set at show time. If
            // lavoro is null, the task faults and the dialog ends with Cancel.
            Func<IProgress<int>, CancellationToken, string> lavoroDaEseguire = lavoro;
            Task.Run(() => lavoroDaEseguire(progresso, token)).ContinueWith(t => {
                // A faulted or cancelled task leaves risultato null, and that null selects
                // DialogResult.Cancel.
                risultato = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
                // Setting DialogResult closes the modal dialog. The guard skips this when the form
                // is already gone.
                if (!IsDisposed && IsHandleCreated) DialogResult = risultato != null ? DialogResult.OK : DialogResult.Cancel;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void AggiornaAvanzamentofnz(int valore) {
            barra.Value = valore;
            etichetta.Text = "Scarico in corso... " + valore + "%";
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Closing before any result arrives, for example with the title-bar X, counts as a
            // cancellation.
            if (risultato == null) annullato = true;
            annullamento.Cancel(); base.OnFormClosing(e);
        }
    }
}
