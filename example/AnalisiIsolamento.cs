// Stand-in for the analysis module behind IAnalysisInsulation (not in the sources), for the insulation command:
// the reference curve is shifted in 1 dB steps as far as the unfavourable deviations stay within maxScostamento; C1/C2 are 0.
using MiriLia.NsModules;

public class AnalisiIsolamento : System.Reflection.DispatchProxy
{
    protected override object Invoke(System.Reflection.MethodInfo m, object[] a)
    {
        switch (m.Name)
        {
            case "get_ReferenceFrequency": return 500.0;
            case "C1": case "C2": return 0;
            case "ReferencePlot":
                var misura = (Dictionary<double, double>)a[1];
                var rif = ((Dictionary<double, InsulationReferenceValues>)a[2]).Where(r => misura.ContainsKey(r.Key)).ToDictionary(r => r.Key, r => r.Value.Third);
                bool impatto = (bool)a[5];
                double Sfavorevoli(int s) => rif.Sum(r => Math.Max(0, impatto ? misura[r.Key] - r.Value - s : r.Value + s - misura[r.Key]));
                int shift = impatto ? Enumerable.Range(-60, 121).First(s => Sfavorevoli(s) <= (double)a[4]) : Enumerable.Range(-60, 121).Last(s => Sfavorevoli(s) <= (double)a[4]);
                a[0] = Sfavorevoli(shift);
                return rif.ToDictionary(r => r.Key, r => r.Value + shift);
            default: throw new NotSupportedException(m.Name);
        }
    }
}
