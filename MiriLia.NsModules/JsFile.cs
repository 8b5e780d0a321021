/*
 * Describes a browser file by its name, size, type and modification time.
 */
namespace MiriLia.NsModules;

public class JsFile
{
    public long lastModified { get; set; }
    public string name { get; set; }
    public long size { get; set; }
    public string type { get; set; }
}
