/*
 * Plain holder for four numeric parameters, with no logic or checks.
 */
namespace MiriLia.NsModules;

public class LpParameters
{
    public double Alfa_f { get; set; }
    public double Lu { get; set; }
    public double Tf { get; set; }
    public double bf { get; set; }
}
