/*
 * Immutable value-equality record of email error details; every field except title and message has
 * a default.
 */
namespace TalriRia.Services.Email;

public sealed record EmailErrorInfo(
    string Title,
    string Message,
    EmailIcon Icon = EmailIcon.Warning,
    long? WaitUntilMs = null,
    EmailRetry Retry = EmailRetry.None,
    string RetryTitle = "Попробовать снова",
    bool Support = false);
