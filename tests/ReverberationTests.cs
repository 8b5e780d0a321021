using MiriLia.NsModules;
using MiriLia.NsModules.Db;
using MiriLia.NsUtility;
using Xunit;

namespace MiriLia.Tests;

public class ReverberationTests
{
    static readonly DateTime T0 = new(2024, 1, 1, 10, 0, 0);

    // 10 ms rows, the same level in every band.
    static TimeHistory Storia(IEnumerable<double> livelli, int bande)
    {
        var v = livelli.ToArray();
        var th = new TimeHistory(v.Length) { Period = 10, Name = "th" };
        for (int i = 0; i < v.Length; i++) { th.Timestamps[i] = T0.AddMilliseconds(10 * i); th.Values[i] = Enumerable.Repeat(v[i], bande).ToArray(); }
        return th;
    }

    // 1 s of 30 dB floor, 1 s of 90 dB, 60 dB/s down to the floor (rows 200-299), 1 s of floor.
    static readonly double[] Sorgente = Enumerable.Repeat(30.0, 100).Concat(Enumerable.Repeat(90.0, 100))
        .Concat(Enumerable.Range(0, 100).Select(i => 90 - 0.6 * i)).Concat(Enumerable.Repeat(30.0, 100)).ToArray();

    [Fact]
    public void SourceDecayOf60dBPerSecond_GivesT20T30EdtOf1s_AndLundebyLimitWhereTheDecayMeetsTheFloor()
    {
        var th = Storia(Sorgente, 2);
        var rev = new Reverberation(5);
        foreach (var settore in new[] { SettoriDecadimento.T20, SettoriDecadimento.T30, SettoriDecadimento.EDT })
        {
            var dec = rev.GetDecayIntervals(th, [500, 1000], DecayType.Source, 0, new ReverberationSettings(), settore);
            Assert.Equal(2, dec.Count);
            Assert.All(dec, d => Assert.Equal(DecayType.Source, d.DecayType));
            // 60 dB at 60 dB/s: 1000 ms, the line read to the millisecond.
            Assert.InRange(dec[0].DecayLine[500].TempoDiRiverbero, 999.5, 1000.5);
            Assert.InRange(dec[1].DecayLine[1000].TempoDiRiverbero, 999.5, 1000.5);
        }
        // Steady part masked out: the decay line crosses the 30 dB floor at row 300 (within the averaging windows).
        var (limite, fondo) = rev.GetBackwardIntegrationLimit(th, 0, [new IntervalloDateTime(T0.AddSeconds(1), T0.AddSeconds(1.99))]);
        Assert.InRange(limite, 300, 304);
        Assert.Equal(30, fondo, 1);
    }

    [Fact]
    public void DinamicaMaxStrategy_GivesTheDropBelowTheDecayStart()
    {
        // The window runs from 90 dB down to the 30 dB floor; the dynamic range is the drop from the fitted start (about 88.5 dB) to 30 dB.
        var dec = new Reverberation(5).GetDecayIntervals(Storia(Sorgente, 2), [500, 1000], DecayType.Source, 0,
            new ReverberationSettings { IdentificazioneDinamicaMax = AlgoritmoIdentificazioneDinamicaMassima.DinamicaMax }, SettoriDecadimento.T20);
        Assert.InRange(dec[0].Valori.DinamicaMax, 55, 60);
    }

    [Fact]
    public void ShortFloorAfterTheDecay_LundebyRefinesTheFloorToItsLevel()
    {
        // As Sorgente, but only 0.17 s of the 30 dB floor after the decay: the refined noise window past the cross point finds 30 dB.
        var th = Storia(Sorgente.Take(317), 2);
        var (_, fondo) = new Reverberation(5).GetBackwardIntegrationLimit(th, 0, [new IntervalloDateTime(T0.AddSeconds(1), T0.AddSeconds(1.99))]);
        Assert.Equal(30, fondo, 1);
    }

    [Fact]
    public void ImpulseResponseDecay_StartsScartoBelowTheSourceDecayStart_AndGivesT30Of1s()
    {
        // 0.5 s of floor, then 90 dB falling at 60 dB/s (0.6 dB a row) to 30 dB, 0.5 s of floor.
        var th = Storia(Enumerable.Repeat(30.0, 50).Concat(Enumerable.Range(0, 100).Select(i => 90 - 0.6 * i)).Concat(Enumerable.Repeat(30.0, 50)), 1);
        var rev = new Reverberation(5);
        var dec = rev.GetSingleDecayIntervalsImpulse(th, rev.GetSingleDecayIntervals(th, DecayType.Impulse));
        Assert.Equal(DecayType.Impulse, dec.DecayType);
        // The source decay starts at row 60 (84 dB); the impulse decay at the first row below 84 - 5 (row 69), up to the last row.
        Assert.Equal(84, dec.Valori.Max, 6);
        Assert.Equal(T0.AddMilliseconds(690), dec.Intervallo.Start);
        Assert.Equal(T0.AddMilliseconds(1990), dec.Intervallo.End);
        var tratto = th.Filtra(dec.Valori.Settori[SettoriDecadimento.T30], false, false);
        rev.CalcolaTempiDiRiverbero(dec, 1000, DecayType.Impulse, SettoriDecadimento.T30, tratto.Timestamps.Select(t => t.ToOADate()).ToArray(), tratto.FirstValues.ToArray());
        Assert.InRange(dec.DecayLine[1000].TempoDiRiverbero, 999.5, 1000.5);
    }

    [Fact]
    public void HistoryWithoutDecay_GivesNoDecaysAndTheLastRowAsLundebyLimit()
    {
        var th = Storia(Enumerable.Repeat(90.0, 300), 2);
        var rev = new Reverberation(5);
        Assert.Empty(rev.GetDecayIntervals(th, [500, 1000], DecayType.Source, 0, new ReverberationSettings(), SettoriDecadimento.T20));
        Assert.Null(rev.GetSingleDecayIntervals(th.GetSingleValueTimehistory(0), DecayType.Source).Intervallo);
        Assert.Equal((299, 0.0), rev.GetBackwardIntegrationLimit(th, 0, null));
    }

    static readonly double[] Bande = [100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600, 2000, 2500, 3150];
    static readonly double[] Aereo = [33, 36, 39, 42, 45, 48, 51, 52, 53, 54, 55, 56, 56, 56, 56, 56];
    static readonly double[] Calpestio = [62, 62, 62, 62, 62, 62, 61, 60, 59, 58, 57, 54, 51, 48, 45, 42];

    [Fact]
    public void GetIndexValues_ShiftsTheAirborneCurveForDnTAndTheImpactCurveForLprimoNT()
    {
        var analisi = System.Reflection.DispatchProxy.Create<MiriLia.NsModules.Interfaces.IAnalysisInsulation, AnalisiIsolamento>();
        var parete = new IndexesContainerBase();
        parete.Indexes.Bands = Bande;
        // DnT on the airborne curve but 10 dB under it at 2000-3150 Hz: 3 x 10 = 30 dB unfavourable at no shift,
        // 3 x 11 + 13 x 1 = 46 at +1 dB, so DnT,w = 52 (the curve at 500 Hz).
        parete.Indexes.AddValue(IndexEnum.DNT, Aereo.Select((v, i) => i >= 13 ? v - 10 : v).ToArray());
        // L'nT 4 dB over the impact curve everywhere: 16 x 2 = 32 dB unfavourable at +2, 48 at +1, so L'nT,w = 60 + 2 = 62.
        parete.Indexes.AddValue(IndexEnum.LprimoNT, Calpestio.Select(v => v + 4).ToArray());
        var rifAereo = Bande.Select((b, i) => (b, i)).ToDictionary(x => x.b, x => new InsulationReferenceValues { Third = Aereo[x.i] });
        var rifCalpestio = Bande.Select((b, i) => (b, i)).ToDictionary(x => x.b, x => new InsulationReferenceValues { Third = Calpestio[x.i] });

        var valori = InsulationIndexes.GetIndexValues(analisi, rifAereo, rifCalpestio, parete, Bande);

        Assert.Equal([IndexEnum.DNT, IndexEnum.LprimoNT], valori.Keys.Order());
        Assert.Equal(52, valori[IndexEnum.DNT].valueC[0]);
        Assert.Equal(30, valori[IndexEnum.DNT].neqC);
        Assert.Equal(62, valori[IndexEnum.LprimoNT].valueC[0]);
        Assert.Equal(32, valori[IndexEnum.LprimoNT].neqC);
        parete.Indexes.SetGlobalValues(IndexEnum.DNT, valori);
        Assert.Equal(52, parete.Indexes.Values[IndexEnum.DNT].Value);
    }

    [Fact]
    public void SetGlobalValues_TakesTheUnfavourableDeviationsOfItsOwnIndex()
    {
        var indici = new IndexesValues(new IndexesParameters()) { Bands = Bande };
        indici.AddValue(IndexEnum.DNT, Aereo);
        indici.SetGlobalValues(IndexEnum.DNT, new() { [IndexEnum.DNT] = (new double[9], new() { [500] = 52 }, 30) });
        Assert.Equal(30, indici.Values[IndexEnum.DNT].SommaSfavorevoli);
    }

    // The stand-in, with DnT and L'nT per band from the tests' curves and no values for the other indexes.
    public class AnalisiDaCurve : AnalisiIsolamento
    {
        protected override object Invoke(System.Reflection.MethodInfo m, object[] a) => m.Name switch
        {
            "DnT" => Aereo,
            "Lprimo_nT" => Calpestio.Select(v => v + 4).ToArray(),
            _ when m.ReturnType == typeof(double[]) => Bande.Select(_ => double.NaN).ToArray(),
            _ when m.Name.StartsWith("set_") => null,
            _ => base.Invoke(m, a),
        };
    }

    [Fact]
    public void InitIndexes_SetsTheSingleNumberLprimoNT()
    {
        var analisi = System.Reflection.DispatchProxy.Create<MiriLia.NsModules.Interfaces.IAnalysisInsulation, AnalisiDaCurve>();
        var parete = new BuildingPartition { Area = 10 };
        var livelli = Bande.Select(_ => 50.0).ToArray();
        var rifAereo = Bande.Select((b, i) => (b, i)).ToDictionary(x => x.b, x => new InsulationReferenceValues { Third = Aereo[x.i] });
        var rifCalpestio = Bande.Select((b, i) => (b, i)).ToDictionary(x => x.b, x => new InsulationReferenceValues { Third = Calpestio[x.i] });

        InsulationIndexes.InitIndexes(analisi, parete, livelli, livelli, livelli, livelli, Bande, new Room { Volume = 50, Area = 20 }, new Room(), parete,
            rifAereo, rifCalpestio, new IndexesParameters { ReferenceFrequency = 500, A0Lvalue = 10, A0Dvalue = 10, T0Dvalue = 0.5 });

        // 4 dB over the impact curve everywhere: L'nT,w = 60 + 2.
        Assert.Equal(62, parete.Indexes.Values[IndexEnum.LprimoNT].Value);
    }
}
