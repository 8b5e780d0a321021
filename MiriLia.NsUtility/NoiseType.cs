// Kind of noise a building index or partition refers to; the callers' names for one kind share its value.
namespace MiriLia.NsUtility
{
    public enum NoiseType
    {
        None = 0,
        Airborne = 1,
        Impact = 2,
        IMPACT = Impact,
        FloorReching = Impact,
        Facade = 3,
        FAC = Facade,
        Pressure = 4
    }
}
