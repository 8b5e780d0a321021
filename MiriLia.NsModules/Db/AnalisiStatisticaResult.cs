/*
 * Holds the result of one statistical analysis: entries sorted by value, percentiles keyed by
 * integer, per-statistic styling lists, cursors, and spectral or per-period time data. The (int,
 * string) constructor sizes the styling lists to one slot per statistic. The list constructor
 * fills Entries from pairs. ClassRange and GetIndexById both read Parameters, and GetIndexById
 * maps an analysis id back to a position within this result. Members marked JsonIgnore, such as
 * Sorgente and Serie, are not serialized; only the source's Id is written, through SorgenteId.
 */
using MiriLia.NsUtility;
using log4net;
using NodaTime;
using Newtonsoft.Json;
using DateTime = System.DateTime;
using System;
using System.Collections.Generic;
using System.Transactions;
using System.Linq;
using System.IO.Compression;

namespace MiriLia.NsModules.Db
{
    public class AnalisiStatisticaResult
    {
        public SortedDictionary<decimal, double> Entries { get; set; } = new SortedDictionary<decimal, double>();

        public string Id { get; set; } = Guid.NewGuid().ToString();

        public SortedDictionary<int, double> Percentili { get; set; } = new SortedDictionary<int, double>();

        public List<System.Drawing.Color> Color { get; set; } = new List<System.Drawing.Color>();
        public List<int> Opacity { get; set; } = new List<int>();
        public List<int> LineWeight { get; set; } = new List<int>();
        public DensitàProbabilitàResult DensitàProbabilità { get; set; } = new DensitàProbabilitàResult();
        public List<CursorStatistic> Cursors { get; set; } = new List<CursorStatistic>();

        [JsonIgnore]
        public SortedDictionary<decimal, double> EntriesAssolute { get; set; } = new SortedDictionary<decimal, double>();
        // Analisi spettrale per periodo

        public (IntervalloDateTime, Intervallo<double>, double[,]) TimeEntries;
        public List<TimeHistory> SpectralAnalysisPerPeriod { get; set; } = new List<TimeHistory>();
        public List<string> Labels { get; set; } = new List<string>();

        public AnalisiStatisticaResult()
        {
        }

        public AnalisiStatisticaResult(int numStatistics, string docId)
        {
            // Each list gets numStatistics default slots (0 opacity, 0 weight, empty Color), so
            // styling can then be assigned by index.
            Opacity = Enumerable.ToList(new int[numStatistics]);
            LineWeight = Enumerable.ToList(new int[numStatistics]);
            Color = Enumerable.ToList(new System.Drawing.Color[numStatistics]);

            DocumentId = docId;
        }

        public AnalisiStatisticaResult(List<(decimal, double)> list)
        {
            // SortedDictionary.Add throws on a repeated key, so the list must hold distinct
            // decimals; the entries end up ordered by key whatever order the list has.
            foreach (var item in list)
                Entries.Add(item.Item1, item.Item2);
        }

        public double[][] SpectralEntries { get; set; }

        public List<double> Bande { get; set; }

        public decimal ClassRange
        {
            get
            {
                // A result without Parameters reports a class range of 0 instead of throwing.
                if (Parameters == null)
                    return 0;
                return Parameters.ClassRange;
            }
        }

        public StatisticType Type { get; set; }
        public string DocumentId { get; set; }
        public string Name { get; set; }
        public StatisticParameters Parameters { get; set; }

        public AnalisiStatisticaResult ProbabilitàCumulativa { get; set; }
        public bool HasTimeScale { get; set; }

        [JsonIgnore]
        public Sorgente? Sorgente { get; set; }
        public string SorgenteId => Sorgente?.Id;

        [JsonIgnore]
        public List<TimeHistory> Serie { get; set; }

        public int NumCampioni { get; set; }
        public int PercentilePerPeriodoSelected { get; set; }

        public ReportStatistica GetReport(Document doc, string parName)
        {
            // Parameters must be set here, because its ClassRange is read directly.
            string name = $"{doc.Name} - {parName} - {Parameters.ClassRange}";
            string reportId = $"{name} {Guid.NewGuid()}";
            return new ReportStatistica()
            {
                Name = name,
                Percentili = Percentili
            };
        }

        public int GetIndexById(string idAnalisi)
        {
            // Stays -1 when the id is not this result's Id and the type is not spectral.
            int index = -1;

            if (idAnalisi == Id)
                index = 0;
            else if (Type == StatisticType.StatisticaSpettrale)
            {
                // Spectral ids carry a percentile after a 36-character GUID and one separator
                // character. For a GUID followed by "_95", the substring is "95" and percentile is
                // 95. An id shorter than 37 characters makes Substring throw.
                double percentile = Convert.ToDouble(idAnalisi.Substring(Guid.NewGuid().ToString().Length + 1));
                index = Parameters.Percentili.IndexOf(percentile);
            }
            return index;
        }
    }
  
   
}
