using MiriLia.NsModules.Db;
using Xunit;

public class ReportTests
{
    [Fact]
    public void EnvironmentalLevelTags_ReduceToTheirIndex_AndATableBecomesItsLegacyTable()
    {
        var livello = new ReportLivelloAmbientale();
        livello.SetTagsDisponibili(["[[LIVELLO_AMBIENTALE_1_LA]]", "[[LIVELLO_AMBIENTALE_1_LR]]", "[[LIVELLO_AMBIENTALE_2_LA]]", "[[TABLE_Livelli]]"]);
        Assert.Equal(["", "1", "2"], livello.TagsDisponibili);
        Assert.Equal("2", livello.GetTagSelezionato("[[LIVELLO_AMBIENTALE_2_LA]]"));
        Assert.Equal("TABLE_Livelli", new ReportTabella().GetTagSelezionato("[[TABLE_Livelli_Titolo]]"));
        List<List<object>> righe = [["A", 1.0], ["B", 2.0]];
        var legacy = new ReportTabella(righe, "Livelli", "Livelli", null).GetLegacyTable();
        Assert.Same(righe, legacy!.ObjTable);
        // Columns come from the properties of the first row's type, List<object>.
        Assert.Equal(["Capacity", "Count", "Item"], legacy.Columns.Select(c => c.Name));
        Assert.Null(new ReportTabella().GetLegacyTable());
    }
}
