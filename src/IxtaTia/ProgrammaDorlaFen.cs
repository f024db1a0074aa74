/*
 * Plain record for one program: name, folder, path, executable, type, version and an update flag
 * that starts enabled.
 */
namespace IxtaTia;

internal sealed class ProgrammaDorlaFen
{
    public string nome = "";
    public string cartella = "";
    public string percorso = "";
    public string fileeseguibile = "";
    public string tipo = "";
    public string versione = "";
    public bool aggiornamentoattivo = true;
}
