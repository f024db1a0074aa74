/*
 * Bundles the editors, status labels and check-now button for one program's update settings as
 * public fields, each created when an instance is built, next to the program they belong to.
 */
namespace IxtaTia;

internal sealed class ControlliProgramma
{
    public ProgrammaDorlaFen programma;
    public CheckBox usaglobali = new CheckBox { Text = "Usa impostazioni globali", AutoSize = true };
    public CheckBox attivo = new CheckBox { Text = "Controllo automatico attivo", AutoSize = true };
    /// <summary>
    /// The frequency can only be set from 1 through 999 units.
    /// </summary>
    public NumericUpDown frequenza = new NumericUpDown { Minimum = 1, Maximum = 999, Width = 70 };
    public ComboBox unita = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
    public TextBox indirizzo = new TextBox { Width = 300 };
    public Label ultimo = new Label { AutoSize = true };
    public Label saltata = new Label { AutoSize = true };
    public Button controllaora = Gestore.creabottonefnz("Controlla aggiornamento ora", Gestore.globottoneneutro);
}
