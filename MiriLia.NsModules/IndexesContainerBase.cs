/*
 * Base of the building elements that hold acoustic indexes (partitions, equipments, source
 * positions): the measured Indexes (per band and per octave), the modification status and the
 * IndexesReview list, i.e. the indexes to review against the limits of the building's class.
 */
namespace MiriLia.NsModules;

using System.Collections.Generic;
using System.Linq;
using log4net;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;

public class IndexesContainerBase : ViewModelBase, IIndexesContainer
{
    /// <summary>Shared logger, as BaseLogged.log, for the derived elements.</summary>
    protected static ILog log => BaseLogged.log;

    public IndexesValues Indexes { get; set; } = new IndexesValues(new IndexesParameters());

    public IndexesValues IndexesOct { get; set; } = new IndexesValues(new IndexesParameters());

    private ModifyStatus _status;

    public virtual ModifyStatus Status
    {
        get => _status;
        set
        {
            _status = value;
            OnPropertyChanged(nameof(Status));
        }
    }

    /// <summary>Indexes to review, one per limited index, built by InitIndexList.</summary>
    public List<IndexValues> IndexesReview { get; set; } = [];

    /// <summary>
    /// Rebuilds IndexesReview: one entry per (index, limit) pair, carrying the measured values of
    /// that index in Indexes (lined up to Indexes.Bands, with the airborne or impact reference
    /// curve by the index's noise type) and the verdict against the limit. An index with a limit
    /// but no measured values gets an entry with its description and limit and no verdict. With
    /// null limits, every measured index gets an entry without limit.
    /// </summary>
    public virtual void InitIndexList(Dictionary<IndexEnum, string> descriptions, Dictionary<double, double> airborneRef, Dictionary<double, double> impactRef, IEnumerable<(IndexEnum, LimitForClass)> limits)
    {
        descriptions ??= [];
        airborneRef ??= [];
        impactRef ??= [];
        var wanted = limits?.Select(l => (l.Item1, (double?)l.Item2?.Value)).ToList()
            ?? Indexes.Values.Keys.Select(k => (k, (double?)null)).ToList();

        IndexesReview.Clear();
        foreach (var (index, limit) in wanted)
        {
            var measured = Indexes.Values.GetValueOrDefault(index);
            IndexValues review;
            if (measured is not null)
            {
                review = new IndexValues(index, descriptions, measured.Value, measured.ValueC, measured.ValueC_50_3150, measured.ValueC_50_5000, measured.ValueC_100_5000,
                    measured.ValueCtr, measured.ValueCtr_50_3150, measured.ValueCtr_50_5000, measured.ValueCtr_100_5000, Indexes.Bands,
                    measured.Values.Where(v => v is not null).ToArray(), measured.ShiftedReference?.Where(v => v is not null).ToArray() ?? [],
                    airborneRef, impactRef, limit, measured.TotalUntowardDeviation);
            }
            else
            {
                review = new IndexValues
                {
                    Id = index,
                    Name = index.ToDescription(),
                    Description = descriptions.GetValueOrDefault(index, index.ToDescription()),
                    Limit = limit,
                };
            }

            IndexesReview.Add(review);
        }
    }
}
