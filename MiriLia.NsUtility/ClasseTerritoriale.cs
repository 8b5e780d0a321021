// A land-use class of the noise limits, referenced by its Id.
namespace MiriLia.NsUtility
{
    public class ClasseTerritoriale
    {
        public string Id { get; set; } = string.Empty;
    }
}
