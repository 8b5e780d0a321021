// The library's start: runs the jobs of the four folders on the input it is given.
using System.Globalization;
using Galdetix.Ns1.Dodl2Dl5;
using MiriLia.NsUtility;

var culture = CultureInfo.InvariantCulture;
if (args.Length == 0)
{
    Console.WriteLine("commands: pattern <index> | bytes <value> | store <name> | field <tag> | fieldtype <name> | fieldcopy <code>");
    return 1;
}
switch (args[0])
{
    case "pattern":
        Console.WriteLine(PatternGenerator.NextPattern(int.Parse(args[1], culture)));
        break;
    case "bytes":
        var buffer = new byte[2];
        Utility.Set2ByteValue(double.Parse(args[1], culture), buffer, 0);
        Console.WriteLine(Convert.ToHexString(buffer));
        break;
    case "store":
        // In-process document store; the url setting points at this machine.
        var store = MiriLia.NsModules.DocumentStoreHolder.CreateStore(Environment.GetEnvironmentVariable("MIRILIA_DB_URL") ?? "http://127.0.0.1:8080");
        var doc = new Dictionary<string, string> { ["Name"] = args[1] };
        string id;
        using (var s = store.OpenSession()) { s.Store(doc, "docs/1"); s.SaveChanges(); id = "docs/1"; }
        using (var s = store.OpenSession()) Console.WriteLine($"{id}: {s.Load<Dictionary<string, string>>(id)["Name"]}");
        break;
    case "field":
        // An RTF keywords tag read into a report template field; prints the tag for it again.
        var tagField = new TemplateKeywordsField();
        tagField.InitFromRtf(args[1]);
        Console.WriteLine($"code: {tagField.Code ?? "(none)"} result: {tagField.Result ?? "(none)"}");
        if (tagField.Code != null) Console.WriteLine(TemplateKeywordsField.GetRtfTag(tagField.Code));
        break;
    case "fieldtype":
        TemplateKeywordsField.RegisterType();
        var created = Telerik.Windows.Documents.Model.Fields.CodeBasedFieldFactory.CreateField(args[1]);
        Console.WriteLine(created == null ? $"no field type {args[1]}" : $"{created.GetType().Name} ({created.FieldTypeName}, {created.DisplayMode})");
        break;
    case "fieldcopy":
        var source = new TemplateKeywordsField { Code = args[1], Result = args[1] };
        var copy = (TemplateKeywordsField)source.CreateInstance();
        copy.CopyPropertiesFrom(source);
        Console.WriteLine($"copy code: {copy.Code} result: {copy.Result}");
        break;
    default:
        Console.WriteLine($"unknown command {args[0]}");
        return 1;
}
return 0;
