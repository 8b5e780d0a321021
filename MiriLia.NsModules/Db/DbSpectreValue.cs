/*
 * Links a measure id to its list of decay results.
 */
using NodaTime;
using System.Linq;
using System.Resources;
using System.Collections.Generic;
using Raven.Client.Documents.Indexes.Spatial;
using Newtonsoft.Json;

namespace MiriLia.NsModules.Db
{
    public class DbSpectreValue
    {
        /// <summary>
        /// Each Decadimento goes through its copy constructor, so the new list shares no decay
        /// objects with dbsv.
        /// </summary>
        public DbSpectreValue(DbSpectreValue dbsv)
        {
            MisuraId = dbsv.MisuraId;
            Decadimenti = new List<Decadimento>(dbsv.Decadimenti.Select(d => new Decadimento(d)));
        }

        /// <summary>
        /// Json.NET uses this constructor when deserializing; the given list is stored as is, not
        /// copied.
        /// </summary>
        [JsonConstructor]
        public DbSpectreValue(string misuraId, List<Decadimento> decs)
        {
            MisuraId = misuraId;
            Decadimenti = decs;
        }

        public string MisuraId { get; set; }

        public List<Decadimento> Decadimenti { get; set; }
    }
}
