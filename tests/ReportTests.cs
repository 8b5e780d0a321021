/*
 * Checks how report tags are reduced to selectable values and how a table report turns its rows
 * into the legacy table form.
 */
using MiriLia.NsModules.Db;
using Xunit;

public class ReportTests
{
    [Fact]
    public void EnvironmentalLevelTags_ReduceToTheirIndex_AndATableBecomesItsLegacyTable()
    {
        var livello = new ReportLivelloAmbientale();
        // Tags with the same index (1_LA, 1_LR) collapse to one entry. The TABLE tag is not a
        // level tag and is dropped, and the list starts with an empty entry.
        livello.SetTagsDisponibili(["[[LIVELLO_AMBIENTALE_1_LA]]", "[[LIVELLO_AMBIENTALE_1_LR]]", "[[LIVELLO_AMBIENTALE_2_LA]]", "[[TABLE_Livelli]]"]);
        Assert.Equal(["", "1", "2"], livello.TagsDisponibili);
        Assert.Equal("2", livello.GetTagSelezionato("[[LIVELLO_AMBIENTALE_2_LA]]"));
        // The suffix after the table name is dropped from the selected tag.
        Assert.Equal("TABLE_Livelli", new ReportTabella().GetTagSelezionato("[[TABLE_Livelli_Titolo]]"));
        List<List<object>> righe = [["A", 1.0], ["B", 2.0]];
        var legacy = new ReportTabella(righe, "Livelli", "Livelli", null).GetLegacyTable();
        // The legacy table keeps the same row list instead of a copy.
        Assert.Same(righe, legacy!.ObjTable);
        // Columns come from the cells of the first row, one per cell, named by index.
        Assert.Equal(["0", "1"], legacy.Columns.Select(c => c.Name));
        Assert.Equal([typeof(string), typeof(double)], legacy.Columns.Select(c => c.Type));
        // A table built without rows gives no legacy table.
        Assert.Null(new ReportTabella().GetLegacyTable());
    }
}
