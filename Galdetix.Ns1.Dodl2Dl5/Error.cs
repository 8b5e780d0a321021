/*
 * Exception that carries an Errors code and builds its message text from that code and optional
 * parameters. The text is exposed both through the base Message and through a hiding Message
 * property.
 */
using System;

namespace Galdetix.Ns1.Dodl2Dl5;

public class Error : Exception
{
    public Errors Code { get; set; }
    /// <summary>
    /// Hides Exception.Message; the base text holds the same coded description unless this one is
    /// set later.
    /// </summary>
    public string Message { get; set; } = string.Empty;

    public Error(Errors code, params string[] parameters) : base(Describe(code, parameters))
    {
        Code = code;
        // Copies the text Describe produced into the hiding property, so code holding an Error
        // sees the same message as code holding an Exception.
        Message = base.Message;
    }

    /// <summary>
    /// Most codes insert parameters[0], so callers must pass at least one argument for them;
    /// NoError and any unlisted code give an empty message. Example: SourceFileNotFound with a.DODL
    /// gives "Source file a.DODL does not exist."
    /// </summary>
    private static string Describe(Errors code, string[] parameters)
    {
        string Message = string.Empty;
        switch (code)
        {
            case Errors.SourceFileNotFound:
                Message = $"Source file {parameters[0]} does not exist.";
                break;
            case Errors.ConversionError:
                Message = $"Failed to convert {parameters[0]} to Dl5 format.";
                break;
            case Errors.LocalParserNotFound:
                Message = $"Local parser not found";
                break;
            case Errors.LocalParsingFailed:
                Message = $"No files found after parsing {parameters[0]}";
                break;
            case Errors.InitializeDl5Failed:
                Message = $"Initialize dl5 failed for file {parameters[0]}";
                break;
            case Errors.ProfilePeriodNotSupported:
                Message = $"Period of {parameters[0]}s is not supported in Dl5";
                break;
            case Errors.TooManyParametersInSlm:
                Message = $"Too many parameters in slm: set {parameters[0]}, max 5{Environment.NewLine} Check Reports key in config";
                break;
            case Errors.TooManyParametersInReport:
                Message = $"Too many parameters in report: set {parameters[0]}, max 5{Environment.NewLine} Check Reports key in config";
                break;
            case Errors.NoError:
                break;
            case Errors.InstrumentInfoNotFound:
                Message = $"Instrument info not found";
                break;
        }
        return Message;
    }

    /// <summary>
    /// These constructors leave Code at its default value and the hiding Message empty, while the
    /// base Message holds any given text.
    /// </summary>
    public Error() : base() { }
    public Error(string message) : base(message) { }
    public Error(string message, Exception innerException) : base(message, innerException) { }
}
