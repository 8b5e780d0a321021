/*
 * Pairs an identification-algorithm choice with a minimum correlation that defaults to 0.95.
 */
using MiriLia.NsModules.Db;

namespace MiriLia.NsModules;

public class ReverberationSettings
{
    public AlgoritmoIdentificazioneDinamicaMassima IdentificazioneDinamicaMax { get; set; }
    public double CorrelazioneMinima { get; set; } = 0.95;
}
