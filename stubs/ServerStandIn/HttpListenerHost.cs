// Stand-ins: an HTTP listener that hands each request to Answer on its own task; shared by the
// server stand-in and the device stand-in.
using System.Net;

namespace StandInHttp;

public abstract class HttpListenerHost : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    protected HttpListenerHost(params string[] prefixes)
    {
        foreach (var prefix in prefixes)
            _listener.Prefixes.Add(prefix);
        _listener.Start();
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>Writes and closes the response.</summary>
    protected abstract void Answer(HttpListenerContext context);

    /// <summary>Sends the body with its status and content type and closes the response.</summary>
    protected static void Reply(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            catch (HttpListenerException)
            {
                continue;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
    }
}
