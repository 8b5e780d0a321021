/*
 * Three choices with explicit values 0 to 2, each tagged with a Description attribute string.
 */
using System.ComponentModel;

namespace MiriLia.NsModules;

public enum AlgoritmoIdentificazioneDinamicaMassima
{
    [Description("CorrelazioneMaxLabel")]
    CorrelazioneMax = 0,
    [Description("DinamicaMaxLabel")]
    DinamicaMax = 1,
    [Description("MixedModeLabel")]
    MixedMode = 2,
}
