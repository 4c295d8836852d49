/*
 * The message handler the online services use while UiCaptureMode.Active is set. It refuses every
 * request without touching the network, so a capture run never signs in, uploads, posts feedback
 * or checks for updates; callers see the same HttpRequestException an offline machine gives.
 */
namespace MeltaVik.Diagnostics;

internal sealed class CaptureBlockedNetwork : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken) =>
        Task.FromException<HttpResponseMessage>(new HttpRequestException(
            $"Network access is blocked in UI capture mode ({request.RequestUri?.Host})."));
}
