// Stand-in written for this project for the Telerik field model: fields shown as code or result,
// their named properties, the field-code builder and the factory creating registered field types by name.
using Telerik.Windows.Documents.Model.Fields.CodeExpressions;

namespace Telerik.Windows.Documents.Model.Fields
{
    public enum FieldDisplayMode
    {
        Result,
        Code
    }

    public class FieldPropertyDefinition
    {
        public FieldPropertyDefinition(string name) { Name = name; }

        public string Name { get; }
    }

    public class FieldProperty
    {
        private string _value;

        // The owner and definition only name where the value belongs; the value is kept here.
        public FieldProperty(Field owner, FieldPropertyDefinition definition)
        {
        }

        // True when the value came from a field node nested as the argument.
        public bool IsNestedField { get; private set; }

        public string GetValue() { return _value; }

        public void SetValue(string value)
        {
            _value = value;
            IsNestedField = false;
        }

        public void SetValue(FieldCodeExpression node)
        {
            _value = node?.Text;
            IsNestedField = node is FieldNodeWithArgumentBase;
        }

        public void CopyPropertiesFrom(FieldProperty from)
        {
            _value = from._value;
            IsNestedField = from.IsNestedField;
        }
    }

    public abstract class Field
    {
        public FieldDisplayMode DisplayMode { get; set; }

        public abstract string FieldTypeName { get; }

        public abstract Field CreateInstance();

        public virtual void CopyPropertiesFrom(Field fromField)
        {
            DisplayMode = fromField.DisplayMode;
        }

        protected abstract DocumentFragment GetCodeFragment();

        protected abstract DocumentFragment GetResultFragment();
    }

    // Builds a field's code text: the field type name followed by its quoted argument.
    public class FieldCodeBuilder
    {
        private readonly string _fieldName;
        private string _argument;

        internal FieldCodeBuilder(string fieldName) { _fieldName = fieldName; }

        public void RebuildFromCode(string argument) { _argument = argument; }

        public void SetFieldArgument(FieldProperty property) { _argument = property.GetValue(); }

        public override string ToString()
        {
            return _argument == null ? _fieldName : _fieldName + " \"" + _argument + "\"";
        }
    }

    public abstract class CodeBasedField : Field
    {
        private FieldCodeBuilder _codeBuilder;
        private bool _codeValid;

        protected FieldCodeBuilder CodeBuilder
        {
            get { return _codeBuilder ??= new FieldCodeBuilder(FieldTypeName); }
        }

        // The code text is rebuilt from the properties the next time it is asked for.
        protected void InvalidateCode() { _codeValid = false; }

        protected virtual void BuildCodeOverride()
        {
            CodeBuilder.RebuildFromCode(null);
        }

        protected override DocumentFragment GetCodeFragment()
        {
            if (!_codeValid)
            {
                BuildCodeOverride();
                _codeValid = true;
            }
            return DocumentFragment.CreateFromInline(new Span(CodeBuilder.ToString()));
        }

        protected virtual void CopyPropertiesFromCodeExpression(FieldCodeExpression fieldCodeExpression)
        {
            InvalidateCode();
        }

        public override void CopyPropertiesFrom(Field fromField)
        {
            base.CopyPropertiesFrom(fromField);
            InvalidateCode();
        }
    }

    // Field types by name (names of field codes are matched ignoring case).
    public static class CodeBasedFieldFactory
    {
        private static readonly Dictionary<string, Func<CodeBasedField>> Types = new(StringComparer.OrdinalIgnoreCase);

        public static void RegisterFieldType(string fieldTypeName, Func<CodeBasedField> create)
        {
            lock (Types) Types[fieldTypeName] = create;
        }

        // Returns null when no type is registered under the name.
        public static CodeBasedField CreateField(string fieldTypeName)
        {
            Func<CodeBasedField> create;
            lock (Types) Types.TryGetValue(fieldTypeName, out create);
            return create?.Invoke();
        }
    }
}
