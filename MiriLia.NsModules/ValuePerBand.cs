/*
 * Pairs one band frequency with its value.
 */
namespace MiriLia.NsModules;

public class ValuePerBand(double band, double value)
{
    public double Band { get; set; } = band;
    public double Value { get; set; } = value;
}
