/*
 * A building element identified by an int Id, in addition to the IBuildingElement members.
 */
namespace MiriLia.NsModules
{
    public interface IBuildingElementIntId : IBuildingElement
    {
        int Id { get; set; }
    }
}
