/*
 * Settings for reverberation analysis; minimum correlation defaults to 0.95.
 */
namespace MiriLia.NsModules
{
    public class ReverberationSettings
    {
        public AlgoritmoIdentificazioneDinamicaMassima IdentificazioneDinamicaMax { get; set; }
        public Double CorrelazioneMinima { get; set; } = 0.95;
    }
}
