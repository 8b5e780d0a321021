// A report table as the template writer takes it: rows of objects and their columns.
namespace MiriLia.NsModules.Legacy
{
    public class LegacyReportTabella
    {
        public List<List<object>> ObjTable { get; set; }
        public List<LegacyReportTabellaColumn> Columns { get; set; }
    }

    public class LegacyReportTabellaColumn
    {
        public LegacyReportTabellaColumn(string name, Type type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; set; }
        public Type Type { get; set; }
    }
}
