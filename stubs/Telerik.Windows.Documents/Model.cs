// Stand-in written for this project for the Telerik document model: a text span, a fragment
// holding rendered field text, and the marker attribute for serialized field properties.
namespace Telerik.Windows.Documents.Model
{
    public class Span
    {
        public Span(string text) { Text = text; }

        public string Text { get; }
    }

    public class DocumentFragment
    {
        private DocumentFragment(string text) { Text = text; }

        public string Text { get; }

        public static DocumentFragment CreateFromInline(Span span)
        {
            return new DocumentFragment(span.Text);
        }
    }

    // Marks a field property as written out with the document; no behaviour of its own.
    [AttributeUsage(AttributeTargets.Property)]
    public class XamlSerializableAttribute : Attribute
    {
    }
}
