using MiriLia.NsModules;
using MiriLia.NsUtility;
using Xunit;

namespace MiriLia.Tests;

public class BuildingTests
{
    [Fact]
    public void InitIndexListBuildsOneReviewEntryPerLimitWithValuesReferenceAndVerdict()
    {
        var container = new IndexesContainerBase();
        container.Indexes.Bands = [500, 1000];
        container.Indexes.AddValue(IndexEnum.DNT, [48, 52]);
        container.Indexes.Values[IndexEnum.DNT].Value = 51.5;
        container.Indexes.Values[IndexEnum.DNT].ShiftedReference = [new ValuePerBand(500, 49), new ValuePerBand(1000, 52)];
        var airborne = new Dictionary<double, double> { { 500, 52 }, { 1000, 55 } };
        var descriptions = new Dictionary<IndexEnum, string> { { IndexEnum.DNT, "Isolamento di facciata" } };

        container.InitIndexList(descriptions, airborne, [], [(IndexEnum.DNT, new LimitForClass { ClassId = "A", Value = 50 }), (IndexEnum.LprimoNT, new LimitForClass { ClassId = "A", Value = 63 })]);

        Assert.Equal(2, container.IndexesReview.Count);
        var dnt = container.IndexesReview[0];
        Assert.Equal("Isolamento di facciata", dnt.Description);
        Assert.Equal([48.0, 52.0], dnt.ValuesPerBand);
        Assert.Equal([52.0, 55.0], dnt.ReferencePerBand);
        Assert.Equal(50, dnt.Limit);
        Assert.Equal(PassFailEnum.Pass, dnt.Compliance);
        // Limited but not measured: listed with its limit, no verdict.
        var ln = container.IndexesReview[1];
        Assert.Equal(IndexEnum.LprimoNT, ln.Id);
        Assert.Equal(63, ln.Limit);
        Assert.Null(ln.Compliance);

        // No limits: every measured index, without a limit.
        container.InitIndexList(descriptions, airborne, [], null);
        Assert.Equal(IndexEnum.DNT, Assert.Single(container.IndexesReview).Id);
        Assert.Null(container.IndexesReview[0].Limit);
    }
}
