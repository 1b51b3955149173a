/*
 * Send-message error categories; None, value 0, is the default value.
 */
namespace TalriRia.Services;

public enum SendMessageErrorType
{
    None,
    ValidationError,
    NetworkError,
    Timeout,
    ServerError,
    ParsingError,
    EncryptionError,
    Cancelled,
    UnknownError,
}
