using System.Runtime.CompilerServices;
using MiriLia.NsModules.Db;

static class StoreSettings
{
    // Store url setting for every test: this machine only (the store runs in-process).
    [ModuleInitializer]
    internal static void Set()
    {
        SessionBase.DbUrl ??= Environment.GetEnvironmentVariable("MIRILIA_DB_URL") ?? "http://127.0.0.1:8080";
        SessionBase.DbName ??= "MiriLiaTests";
    }
}
