/*
 * Empty view-model subclass that adds nothing to its base class.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules.ViewModel;

public class ProjectVMBase : ViewModelBase
{
    public ProjectVMBase()
    {
    }
}
