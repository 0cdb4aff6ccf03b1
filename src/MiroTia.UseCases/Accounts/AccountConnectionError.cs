/*
 * Decides whether an exception, or any exception in its inner-exception chain, means the server
 * could not be reached at all rather than that it answered with an error.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace MiroTia.UseCases.Accounts;

/// <summary>
/// Distinguishes an unreachable Web API from valid account/authorization errors.
/// </summary>
public static class AccountConnectionError
{
    public static bool IsConnectionFailure(Exception exception)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            // A request exception that carries a status code means the server replied, so the
            // answer is false at once, even when a deeper inner exception would have matched a
            // check below.
            if (current is HttpRequestException { StatusCode: not null })
            {
                return false;
            }

            if (current is HttpRequestException or
                WebException or
                IOException or
                SocketException or
                TimeoutException or
                OperationCanceledException)
            {
                return true;
            }

            // Platform exceptions are recognised only by the prefix of their full type name or by
            // an exact message compared without case.
            var typeName = current.GetType().FullName ?? string.Empty;
            if (typeName.StartsWith("Java.Net.", StringComparison.Ordinal) ||
                typeName.StartsWith("Java.IO.", StringComparison.Ordinal) ||
                typeName.StartsWith("Javax.Net.", StringComparison.Ordinal) ||
                current.Message.Equals("Connection failure", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        // Reached when no exception in the chain matched.
        return false;
    }
}
