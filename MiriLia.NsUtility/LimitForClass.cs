// Limit of a building index for a class.
namespace MiriLia.NsUtility
{
    public class LimitForClass
    {
        /// <summary>Id of the building class (ClasseTerritoriale.Id) the limit applies to.</summary>
        public string ClassId { get; set; } = string.Empty;
        /// <summary>Limit value of the index for that class, in dB.</summary>
        public double Value { get; set; }
    }
}
