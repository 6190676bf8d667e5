using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MaintenanceMachine.Core.Feedback;

namespace MaintenanceMachine.Platform.Feedback;

/// <summary>
/// POSTs a feedback message to the website as JSON. Nothing else is on the wire: no device
/// identifier, no cookie, no token.
/// </summary>
public sealed class HttpFeedbackSender : IFeedbackSender, IDisposable
{
    /// <summary>
    /// Its value is "MaintenanceMachine/" followed by the app version.
    /// </summary>
    public const string AppHeader = "X-MM-App";

    /// <summary>
    /// How long a send waits for an answer before it is reported as not delivered.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

    private readonly Uri? _endpoint;
    private readonly HttpClient _http;

    public HttpFeedbackSender(
        Uri? endpoint,
        string appVersion,
        HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        // A null endpoint means sending is switched off. SendAsync then answers NotSwitchedOn
        // without touching the network.
        _endpoint = endpoint;

        // No cookie container, no UseDefaultCredentials, no proxy sharing: this talks to one
        // known endpoint, and ambient state is how a diagnostics tool ends up leaking.
        _http = new HttpClient(handler ?? new HttpClientHandler { UseCookies = false })
        {
            // A handler passed in keeps its own settings; UseCookies = false applies only to the
            // default one. Expiry of this timeout surfaces as OperationCanceledException, caught
            // in SendAsync.
            Timeout = timeout ?? DefaultTimeout,
        };

        // DefaultRequestHeaders.Add validates the value and throws FormatException when it is not
        // a valid header value.
        _http.DefaultRequestHeaders.Add(AppHeader, $"MaintenanceMachine/{appVersion}");
    }

    public async Task<FeedbackSendResult> SendAsync(
        FeedbackMessage message,
        CancellationToken cancellationToken = default)
    {
        if (_endpoint is null)
        {
            return new FeedbackSendResult(FeedbackSendOutcome.NotSwitchedOn, null);
        }

        // Transport errors and the timeout become Failed. Cancellation by the caller's token is
        // not caught and propagates.
        try
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync(
                _endpoint, Payload.From(message), cancellationToken).ConfigureAwait(false);

            // An error status does not throw. It comes back as Failed with the status code.
            return response.IsSuccessStatusCode
                ? new FeedbackSendResult(FeedbackSendOutcome.Sent, $"HTTP {(int)response.StatusCode}")
                : new FeedbackSendResult(FeedbackSendOutcome.Failed, $"HTTP {(int)response.StatusCode}");
        }
        catch (HttpRequestException ex)
        {
            return new FeedbackSendResult(FeedbackSendOutcome.Failed, ex.HttpRequestError.ToString());
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The HttpClient timeout, not the caller's cancellation.
            return new FeedbackSendResult(FeedbackSendOutcome.Failed, $"No answer within {_http.Timeout.TotalSeconds:0} s");
        }
    }

    public void Dispose()
    {
        // HttpClient disposes its handler too, including one passed to the constructor.
        _http.Dispose();
    }

    /// <summary>
    /// Lower-camel field names, matching the website's validator.
    /// </summary>
    internal sealed record Payload(
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("message")] string Message,
        [property: JsonPropertyName("email")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Email,
        [property: JsonPropertyName("appVersion")] string AppVersion,
        [property: JsonPropertyName("windowsVersion")] string WindowsVersion,
        [property: JsonPropertyName("report")] [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Report)
    {
        /// <summary>
        /// Email and report are left out of the JSON when null, not sent as null.
        /// </summary>
        public static Payload From(FeedbackMessage m) => new(
            FeedbackText.WireName(m.Kind),
            m.Message,
            m.Email,
            m.AppVersion,
            m.WindowsVersion,
            m.Report);
    }
}
