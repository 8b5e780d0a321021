/*
 * Tests how building elements build their index review lists from measured values, reference
 * curves and class limits. It also covers how an apartment picks the limits of its own class, how
 * a building collects partitions and equipment across apartments, and what a source position does.
 * The review list is rebuilt on every InitIndexList call, and its entries follow the order of the
 * given limits.
 */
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
        // There are two bands, 500 and 1000, and DNT has one value per band plus the single-number
        // value 51.5 that is judged against the limit.
        container.Indexes.Bands = [500, 1000];
        container.Indexes.AddValue(IndexEnum.DNT, [48, 52]);
        container.Indexes.Values[IndexEnum.DNT].Value = 51.5;
        container.Indexes.Values[IndexEnum.DNT].ShiftedReference = [new ValuePerBand(500, 49), new ValuePerBand(1000, 52)];
        // The asserted ReferencePerBand is 52 and 55, taken from this per-band dictionary, not the
        // shifted reference of 49 and 52.
        var airborne = new Dictionary<double, double> { { 500, 52 }, { 1000, 55 } };
        var descriptions = new Dictionary<IndexEnum, string> { { IndexEnum.DNT, "Isolamento di facciata" } };

        // The two limits give two entries: DNT is measured and gets a verdict, while LprimoNT has
        // no measured values.
        container.InitIndexList(descriptions, airborne, [], [(IndexEnum.DNT, new LimitForClass { ClassId = "A", Value = 50 }), (IndexEnum.LprimoNT, new LimitForClass { ClassId = "A", Value = 63 })]);

        Assert.Equal(2, container.IndexesReview.Count);
        var dnt = container.IndexesReview[0];
        Assert.Equal("Isolamento di facciata", dnt.Description);
        Assert.Equal([48.0, 52.0], dnt.ValuesPerBand);
        Assert.Equal([52.0, 55.0], dnt.ReferencePerBand);
        Assert.Equal(50, dnt.Limit);
        // The value 51.5 checked against the limit of 50 gives Pass.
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

    /// <summary>
    /// Only DNT has a limit for class A; LprimoNT has a limit for class B only.
    /// </summary>
    private static readonly NormativaBuilding Normativa = new()
    {
        Indexes =
        [
            new() { Key = IndexEnum.DNT, Limits = [new() { ClassId = "A", Value = 50 }, new() { ClassId = "B", Value = 55 }] },
            new() { Key = IndexEnum.LprimoNT, Limits = [new() { ClassId = "B", Value = 58 }] },
        ]
    };

    [Fact]
    public void ApartmentInitIndexesKeepsOnlyTheLimitsOfItsClass()
    {
        var partition = new BuildingPartition { Name = "Parete", NoiseType = NoiseType.Airborne };
        partition.Posizioni.Add(new SourcePosition("P1", partition));
        var apartment = new Apartment { Name = "A1", ClasseEdificioId = "A", Rooms = [new Room { Name = "Soggiorno", Partitions = [partition] }] };

        // For a class A apartment the partition keeps only DNT with 50, because LprimoNT has no
        // class A limit. The source position of that airborne partition gets the same single
        // entry.
        apartment.InitIndexes([], [], [], Normativa);

        Assert.Equal(50, Assert.Single(partition.IndexesReview).Limit);
        Assert.Equal(IndexEnum.DNT, Assert.Single(partition.Posizioni[0].IndexesReview).Id);
    }

    [Fact]
    public void BuildingGathersPartitionsAndEquipmentsOfAllApartmentsByRoomName()
    {
        var apartments = new[]
        {
            new Apartment { Rooms = [new Room { Name = "Zeta", Partitions = [new BuildingPartition { Name = "P-Z" }] }] },
            new Apartment { Rooms = [new Room { Name = "Alfa", Partitions = [new BuildingPartition { Name = "P-A1" }, new BuildingPartition { Name = "P-A2" }], Impianti = [new BuildingEquipment { Name = "Ascensore" }] }, new Room { Name = "Beta" }] },
        };

        // Partitions come sorted by room name, so Alfa's two come before Zeta's. Beta, which sets
        // no partitions, adds none.
        Assert.Equal(["P-A1", "P-A2", "P-Z"], Building.GetAllPartitions(apartments).Select(p => p.Name));
        Assert.Equal("Ascensore", Assert.Single(Building.GetAllEquipments(apartments)).Name);
    }

    [Fact]
    public void SourcePositionDropsIndexesOfAnotherNoiseTypeThanItsPartition()
    {
        var partition = new BuildingPartition { NoiseType = NoiseType.Impact };
        var position = new SourcePosition("P1", partition);

        // The position's partition is Impact, so DNT is dropped and only LprimoNT is kept.
        position.InitIndexList([], [], [], [(IndexEnum.DNT, new LimitForClass { Value = 50 }), (IndexEnum.LprimoNT, new LimitForClass { Value = 58 })]);

        Assert.Equal(IndexEnum.LprimoNT, Assert.Single(position.IndexesReview).Id);
    }

    [Fact]
    public void SourcePositionOrdinalName_IsTheLetterOfItsNumber()
    {
        // The name "P2" gives "C", the third letter.
        Assert.Equal("C", new SourcePosition("P2", new BuildingPartition()).GetOrdinalName());
    }

    [Fact]
    public void SourcePositionMarkedModifiedReadsBackModified()
    {
        var position = new SourcePosition("P1", new BuildingPartition());
        // The measure is added to the list at index 1, the same index then passed to
        // SetMisuraActive.
        position.Misure[1].Misure.Add(new MiriLia.NsModules.Db.OctaveMeasureDoc { Id = "m1" });

        position.SetMisuraActive(false, "m1", 1);

        Assert.Equal(ModifyStatus.Modified, position.Status);
    }
}
