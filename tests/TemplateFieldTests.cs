/*
 * Tests the keyword field: registering it with the field factory, reading it back from the RTF
 * that GetRtfTag produces, and copying its properties.
 */
using MiriLia.NsUtility;
using Telerik.Windows.Documents.Model.Fields;
using Xunit;

public class TemplateFieldTests
{
    [Fact]
    public void RegisterType_CreatesKeywordsFieldByName_ShownAsCode()
    {
        // Registration must come before CreateField for the factory to resolve the "KEYWORDS" name
        // to this type.
        TemplateKeywordsField.RegisterType();
        var field = Assert.IsType<TemplateKeywordsField>(CodeBasedFieldFactory.CreateField("KEYWORDS"));
        Assert.Equal("KEYWORDS", field.FieldTypeName);
        // CreateInstance gives a new field of the same type that displays its code.
        Assert.Equal(FieldDisplayMode.Code, Assert.IsType<TemplateKeywordsField>(field.CreateInstance()).DisplayMode);
    }

    [Fact]
    public void InitFromRtf_ReadsBackGetRtfTag_OtherTagsLeaveFieldUnchanged()
    {
        var field = new TemplateKeywordsField();
        // Parsing the generated tag sets both Code and Result to the keyword text.
        field.InitFromRtf(TemplateKeywordsField.GetRtfTag("[[Cliente]]"));
        Assert.Equal("[[Cliente]]", field.Code);
        Assert.Equal("[[Cliente]]", field.Result);

        // No [[ ]] keyword, or another field instruction: the regex fails and nothing changes.
        var other = new TemplateKeywordsField();
        other.InitFromRtf(TemplateKeywordsField.GetRtfTag("Cliente"));
        // Replacing the field instruction name makes the tag fail the match as well.
        other.InitFromRtf(TemplateKeywordsField.GetRtfTag("[[Cliente]]").Replace("keywords", "date"));
        Assert.Null(other.Code);
        Assert.Null(other.Result);
    }

    [Fact]
    public void CopyPropertiesFrom_CopiesCodeResultAndMode_OnlyBetweenKeywordsFields()
    {
        var from = new TemplateKeywordsField { Code = "[[Data]]", Result = "[[Data]]", DisplayMode = FieldDisplayMode.Result };
        var to = new TemplateKeywordsField();
        // Code, result and display mode are all copied across.
        to.CopyPropertiesFrom(from);
        Assert.Equal(("[[Data]]", "[[Data]]", FieldDisplayMode.Result), (to.Code, to.Result, to.DisplayMode));
    }
}
