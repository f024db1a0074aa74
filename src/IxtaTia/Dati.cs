/*
 * Defines the settings data: a root holding global defaults, a dictionary of per-program settings
 * keyed by string, and a record of one attempt with names, versions and a time held as strings.
 * Every property is settable and starts with a default, so a freshly built object has no null
 * members. This includes the nested objects, the dictionary and empty strings.
 */
using System.Text.Json.Serialization;

namespace IxtaTia;

internal sealed class CfgGlobale
{
    public bool attivo { get; set; } = true;
    public int frequenzanumero { get; set; } = 1;
    public string frequenzaunita { get; set; } = "settimane";
    public string indirizzosito { get; set; } = "https://www.dorlafen.example";
    public string percorsomanifest { get; set; } = Gestore.glomanifestpredefinito;
    public int timeoutsecondi { get; set; } = 30;
    public int tentativi { get; set; } = 3;
    public string argomentoinstaller { get; set; } = "/aggiorna";
}

internal sealed class CfgAttesa
{
    public string percorso { get; set; } = "";
    public string versione { get; set; } = "";
    public string hash { get; set; } = "";
}

internal sealed class CfgProgramma
{
    /// <summary>
    /// Matches the "Usa impostazioni globali" checkbox. The program's own frequency and site fields
    /// sit beside this flag as the alternative to the global values.
    /// </summary>
    public bool usaglobali { get; set; } = true;
    public bool attivo { get; set; } = true;
    public int frequenzanumero { get; set; } = 1;
    public string frequenzaunita { get; set; } = "settimane";
    public string indirizzosito { get; set; } = "";
    public string ultimocontrollo { get; set; } = "";
    public string versionesaltata { get; set; } = "";
    public string versionedisponibile { get; set; } = "";
    /// <summary>
    /// Path, version and hash kept together for one program, created empty by default.
    /// </summary>
    public CfgAttesa attesa { get; set; } = new CfgAttesa();
}

internal sealed class CfgTentativo
{
    public string nome { get; set; } = "";
    public string versioneprima { get; set; } = "";
    public string versioneattesa { get; set; } = "";
    public string quando { get; set; } = "";
}

internal sealed class CfgRoot
{
    public CfgGlobale globale { get; set; } = new CfgGlobale();
    public Dictionary<string, CfgProgramma> programmi { get; set; } = new Dictionary<string, CfgProgramma>();
    public CfgTentativo tentativo { get; set; } = new CfgTentativo();
}
