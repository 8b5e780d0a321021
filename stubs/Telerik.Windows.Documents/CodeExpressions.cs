// Stand-in written for this project for the Telerik parsed field-code nodes: a node carries its
// text; a field node also carries its argument node (which may itself be a field node).
namespace Telerik.Windows.Documents.Model.Fields.CodeExpressions
{
    public class FieldCodeExpression
    {
        public FieldCodeExpression(string text) { Text = text; }

        public string Text { get; }
    }

    public class FieldNodeWithArgumentBase : FieldCodeExpression
    {
        public FieldNodeWithArgumentBase(string text, FieldCodeExpression argument) : base(text)
        {
            FieldArgumentNode = argument;
        }

        public FieldCodeExpression FieldArgumentNode { get; }
    }
}
