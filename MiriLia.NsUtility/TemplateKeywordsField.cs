/*
 * Defines a custom Telerik rich-text field whose field type name is KEYWORDS and which keeps a
 * code string and a result string. RegisterType must run before documents are parsed, so that the
 * field factory can create this class for KEYWORDS fields. When the code text is parsed,
 * CopyPropertiesFromCodeExpression stores the field argument in Code. When the code is rebuilt,
 * BuildCodeOverride writes Code back as that argument. The result is shown as plain text.
 * InitFromRtf and GetRtfTag read and write one matching RTF field form.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Telerik.Windows.Documents.Model;
using Telerik.Windows.Documents.Model.Fields;
using Telerik.Windows.Documents.Model.Fields.CodeExpressions;

namespace MiriLia.NsUtility
{
    public class TemplateKeywordsField : CodeBasedField
    {
        private static readonly string FieldType = "KEYWORDS";

        public static readonly FieldPropertyDefinition CodeProperty = new("Code");
        public static readonly FieldPropertyDefinition ResultProperty = new("Result");

        private readonly FieldProperty _code;
        private readonly FieldProperty _result;

        public TemplateKeywordsField()
        {
            _code = new FieldProperty(this, CodeProperty);
            _result = new FieldProperty(this, ResultProperty);
            DisplayMode = FieldDisplayMode.Code;
        }

        public override string FieldTypeName
        {
            get { return FieldType; }
        }

        /// <summary>
        /// Changing the value calls InvalidateCode so the displayed code is rebuilt. When the value
        /// is plain text and unchanged, the setter returns early and no rebuild happens.
        /// </summary>
        [XamlSerializable]
        public string Code
        {
            get { return _code.GetValue(); }
            set
            {
                if (_code.IsNestedField == false && _code.GetValue() == value)
                {
                    return;
                }

                _code.SetValue(value);
                InvalidateCode();
            }
        }

        [XamlSerializable]
        public string Result
        {
            get { return _result.GetValue(); }
            set
            {
                if (_result.IsNestedField == false && _result.GetValue() == value)
                {
                    return;
                }

                _result.SetValue(value);
                InvalidateCode();
            }
        }

        public override Field CreateInstance()
        {
            return new TemplateKeywordsField();
        }

        public static void RegisterType()
        {
            CodeBasedFieldFactory.RegisterFieldType(TemplateKeywordsField.FieldType, () =>
            {
                return new TemplateKeywordsField();
            });
        }

        protected override DocumentFragment GetCodeFragment()
        {
            // Refreshes the builder from the current Code string before the base class produces
            // the fragment.
            CodeBuilder.RebuildFromCode(Code);

            return base.GetCodeFragment();
        }

        protected override void CopyPropertiesFromCodeExpression(FieldCodeExpression fieldCodeExpression)
        {
            base.CopyPropertiesFromCodeExpression(fieldCodeExpression);
            this._code.SetValue(((FieldNodeWithArgumentBase)fieldCodeExpression).FieldArgumentNode);
        }

        protected override void BuildCodeOverride()
        {
            base.BuildCodeOverride();
            CodeBuilder.SetFieldArgument(_code);
        }

        public override void CopyPropertiesFrom(Field fromField)
        {
            base.CopyPropertiesFrom(fromField);

            // The cast throws if fromField is of another field type.
            TemplateKeywordsField templatekeywordsField = (TemplateKeywordsField)fromField;
            _code.CopyPropertiesFrom(templatekeywordsField._code);
            _result.CopyPropertiesFrom(templatekeywordsField._result);
        }

        protected override DocumentFragment GetResultFragment()
        {
            // A null Result is shown as an empty span.
            return DocumentFragment.CreateFromInline(new Span(Result ?? string.Empty));
        }

        public void InitFromRtf(string tag)
        {
            // Captures the instruction text and the result text without their double brackets.
            // Neither part may contain a closing bracket.
            var regex = @"{\\field{\\\*\\fldinst keywords ""\[\[(?<code>[^\]]+)\]\]"" \\\\\* MERGEFORMAT}{\\fldrslt \[\[(?<result>[^\]]+)\]\] }}";
            Match m = Regex.Match(tag, regex);
            if (m.Success)
            {
                // If the match succeeds, the list holds the whole match plus the two named groups.
                if (m.Groups?.Count > 2)
                {
                    var code = m.Groups.Values.FirstOrDefault(v => v?.Name == "code");
                    if (code != null)
                    {
                        // The brackets are added back, so a tag containing [[Name]] gives Code
                        // "[[Name]]". A tag that does not match leaves both properties unchanged.
                        Code = "[[" + code.Value + "]]";
                    }
                    var result = m.Groups.Values.FirstOrDefault(v => v?.Name == "result");
                    if (result != null)
                    {
                        Result = "[[" + result.Value + "]]";
                    }
                }
            }
        }

        public static string GetRtfTag(string data)
        {
            // Places data unchanged in both the instruction and the result. InitFromRtf reads the
            // tag back only when data has the form [[text]] with no closing bracket inside.
            return "{\\field{\\*\\fldinst keywords \"" + data + "\" \\\\* MERGEFORMAT}{\\fldrslt " + data + " }}";
        }
    }
}
