/*
 * Declares an empty base class for project view models, adding nothing to ViewModelBase.
 */
using MiriLia.NsUtility;

namespace MiriLia.NsModules.ViewModel;
// ***************************************
// Tutti i View Model 
// ***************************************
#region View Model
// Classe base dei View Model di un progetto
public class ProjectVMBase : ViewModelBase
{
    public ProjectVMBase() { }
}

#endregion
