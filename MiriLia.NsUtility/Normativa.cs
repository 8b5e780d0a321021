// A noise standard: its name and its daily time bands.
namespace MiriLia.NsUtility
{
    public class Normativa
    {
        public string Name { get; set; } = string.Empty;
        public List<FasciaOraria> FasceOrarie { get; set; } = new List<FasciaOraria>();
    }
}
