using MiriLia.NsUtility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace MiriLia.NsModules.Db
{
    /// <summary>
    /// Interfaccia (IReportComponent) per singolo componente di un ReportItem 
    /// </summary>
    /// <remarks>
    /// Contiene proprieta` base di componenti di un ReportItem
    /// sia per la sintassi xtext. Sia utilizzate per la formattazione nagibile da parte 
    /// del Server NS (.net) a partire dalla sintassi xtext. 
    /// Ogni ReportItem può essere composto da piu sintassi Xtext a loro volta composte
    /// da elementi Word ad es: Titolo, Didascalia,  Testo.
    /// Ad esempio il ReportItem Testo, "Pianta della Matrice(Situazione Attuale)" è composto da 
    /// sintassi Xtext => Testo("Pianta della Matrice", Grassetto) + Testo("(Situazione Attuale)")
    /// Testo("Pianta della Matrice", Grassetto) =  { Name: <Testo>, Tags: <Pianta della Matrice>, [Arguments: <[Grassetto]>, Included: <false> }
    /// Testo("(Situazione Attuale)") = { Name: <Testo>, Tags: <[(Situazione Attuale)]>, [Arguments: <>], Included: <true>, near "," is optional }
    /// Le Proprieta` utilizzate per trasformare la sintassi Xtext sono:
    /// </remarks>
    public interface IReportComponent
    {
        /// <summary>
        /// Name: Nome del comando xtext ad esempio Testo
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Included: indica se l'elemento Word è obbligatorio. Default: true. Nel caso di false l'elemento è opzionale e la virgola dipendente dall'argomento successivo all'elemento e` opzionale  
        /// </summary>
        bool Included { get; set; }
        /// <summary>
        /// Esempio di sintassi N5 del componente
        /// </summary>
        [JsonIgnore]
        string ArgumentSyntax { get; }
        /// <summary>
        /// Lista dei Tags disponibili relativi all'attuale Name di un RepoortItem
        /// Ad esempio  sintassi Espressione poiche' Name=Espressione:
        /// TagsDisponibili: { "Ben distribuita su tutta la superficie",
        ///                     "Raramente distribuita su tutta la superficie",
        ///                     "Distribuita solo in alcune porzioni della superficie"}
        /// La sintassi Xtext generata sara' perciò: Espressione(" ", Ben distribuita su tutta la superficie") 
        /// </summary>
        [JsonIgnore]
        ObservableCollection<string> TagsDisponibili { get; set; }
        /// <summary>
        /// Tag selezionato dalla lista di TagsDisponibili
        /// Ad esempio: Espressione(" ", <Ben distribuita su tutta la superficie>)
        /// </summary>
        string TagSelezionato { get; set; }

        /// <summary>
        /// Imposta il valore di Tags solo se contenuta all'interno della proprietà TagsDisponibili
        /// </summary>
        /// <param name="fields">Il tag da settare</param>
        void SetTagsDisponibili(List<string> fields);

        /// <summary>
        /// Proprietà che restituisce la didascalia, se contenuta all'interno del root corrispondente
        /// </summary>
        string Didascalia { get; }
        /// <summary>
        /// Root type utilizzato nel comando xtext
        /// </summary>
        ReportElement Root { get; set; }
        /// <summary>
        /// Prefisso della sintassi xtext del comando N5
        /// </summary>
        [JsonIgnore]
        string Prefix { get; }
        /// <summary>
        /// Ottiene il valore del tag passato solo nel caso sia contenuto all'interno dei tags disponibili 
        /// </summary>
        /// <param name="tag">Il tag che e' stato passato</param>
        /// <returns>Restituisce il tag passato solo se contenuto all'interno della proprietà TagsDisponibili</returns>
        string GetTagSelezionato(string tag);

        /// <summary>
        /// Lista generica contenente i parametri del comando generato tramite la sintassi xtext
        /// </summary>
        List<List<string>> Arguments { get; set; }
    }
}
