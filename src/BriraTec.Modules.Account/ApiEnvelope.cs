/*
 * Wraps a typed response payload with a numeric code and message.
 */
namespace BriraTec.Modules.Account;

public sealed record ApiEnvelope<T>(int Code, string Message, T Data);
