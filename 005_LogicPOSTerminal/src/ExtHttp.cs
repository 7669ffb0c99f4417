/*
 * Lets a per-request timeout travel with an HttpRequestMessage and enforces it in a delegating
 * handler. SetTimeout stores the value in the request's property bag, and TimeoutHandler reads it
 * back through GetTimeout when the request passes through the pipeline. When no timeout is stored,
 * TimeoutHandler falls back to DefaultTimeout. When a request runs past its deadline, the handler
 * reports it as a TimeoutException rather than a cancellation.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Logic.POSTerminal
{

public static class HttpRequestExtensions
{
    private const string TimeoutPropertyKey = "RequestTimeout";

    public static void SetTimeout(this HttpRequestMessage request, TimeSpan? timeout)
    {
        if (request == null)
        {
            throw new ArgumentNullException("request");
        }

        // A null timeout is stored as a null entry, which GetTimeout reads back as absent, so the
        // handler then uses its default.
        request.Properties[TimeoutPropertyKey] = timeout;
    }

    public static TimeSpan? GetTimeout(this HttpRequestMessage request)
    {
        if (request == null)
        {
            throw new ArgumentNullException("request");
        }

        object value;
        // Only a boxed TimeSpan counts; a missing key, a null value or a value of another type all
        // give null.
        if (request.Properties.TryGetValue(TimeoutPropertyKey, out value) && value is TimeSpan)
        {
            return (TimeSpan)value;
        }

        return null;
    }
}

public class TimeoutHandler : DelegatingHandler
{
    /// <summary>
    /// Applies to requests that carry no timeout of their own; 100 seconds unless changed.
    /// </summary>
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(100);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        using (var cts = GetCancellationTokenSource(request, cancellationToken))
        {
            try
            {
                // With an infinite timeout there is no linked source, and the caller's token is
                // passed through unchanged.
                return await base.SendAsync(request, (cts?.Token ?? cancellationToken));
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Cancellation that did not come from the caller's token can only be the timer of
                // the linked source, so it is turned into a TimeoutException.
                throw new TimeoutException();
            }
        }
    }

    private CancellationTokenSource GetCancellationTokenSource(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var timeout = request.GetTimeout() ?? DefaultTimeout;

        // Timeout.InfiniteTimeSpan disables the timer; returning null is safe because the using
        // statement and the ?. in SendAsync both accept it.
        if (timeout == Timeout.InfiniteTimeSpan)
        {

            return null;
        }
        else
        {
            // The linked source cancels either when the caller cancels or when the timer fires,
            // and the caller can still tell which one happened.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(timeout);
            return cts;
        }
    }
}
}
