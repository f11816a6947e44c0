// Stand-in licence server. It is not the vendor's server and knows no keys: it answers every
// activation and validation request with success=false, in the JSON shapes PST Viewer uses
// (request: licenseKey, product, macAddress[, appVersion]; reply: success, message, license).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace LicenseServer
{
    public sealed class StandInLicenseServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public StandInLicenseServer(int port)
        {
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(BaseAddress.ToString());
        }

        public Uri BaseAddress { get; }

        public event Action<string>? RequestHandled;

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is IOException)
                {
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string action = request.Url?.Segments.Length > 0 ? request.Url.Segments[^1].Trim('/').ToLowerInvariant() : "";
            string product = "";
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                try
                {
                    using var json = JsonDocument.Parse(reader.ReadToEnd());
                    if (json.RootElement.ValueKind == JsonValueKind.Object && json.RootElement.TryGetProperty("product", out var p))
                        product = p.GetString() ?? "";
                }
                catch (JsonException)
                {
                }
            }

            string message = action switch
            {
                "activate" => "Activation refused: this licence key is not valid.",
                "validate" => "Validation refused: this licence is not active.",
                _ => "Unknown request: use POST activate or validate."
            };
            var reply = JsonSerializer.SerializeToUtf8Bytes(new { success = false, message, license = (object?)null });
            var response = context.Response;
            response.StatusCode = request.HttpMethod == "POST" && (action == "activate" || action == "validate") ? 200 : 404;
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = reply.Length;
            response.OutputStream.Write(reply, 0, reply.Length);
            response.Close();
            RequestHandled?.Invoke($"{request.HttpMethod} {request.Url?.AbsolutePath} product={product} -> refused");
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }
    }
}
