/*
 * Error codes numbered by position, from NoError = 0 up to InstrumentInfoNotFound = 9.
 */
namespace Galdetix.Ns1.Dodl2Dl5;

public enum Errors
{
    NoError = 0,
    SourceFileNotFound,
    LocalParserNotFound,
    ConversionError,
    LocalParsingFailed,
    InitializeDl5Failed,
    ProfilePeriodNotSupported,
    TooManyParametersInSlm,
    TooManyParametersInReport,
    InstrumentInfoNotFound
}
