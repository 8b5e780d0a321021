/*
 * Implements IAssemblyProvider by returning the process entry assembly, which can be null.
 */
using System.Reflection;

namespace MiriLia.NsModules.Interfaces;

public class DefaultAssemblyProvider : IAssemblyProvider
{
    public Assembly? GetEntryAssembly()
    {
        return Assembly.GetEntryAssembly();
    }
}
