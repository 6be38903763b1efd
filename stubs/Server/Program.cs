// Stand-in for the servers Sydabex talks to, which these machines can't reach: Discord's REST API,
// gateway and voice (Discord.cs), YouTube and the Steam store's search (Catalog.cs). It is no
// rebuild of them: one guild with a text channel "general", a voice channel "General", the bot
// and one user "tester", a small catalog, and only what the bot's libraries ask for. It serves HTTPS on 127.0.0.1:443 alone, maps the
// servers' names to that address in /etc/hosts and writes its own CA to the file named by its
// argument, for the bot's SSL_CERT_FILE. Each line typed on stdin is a message from tester in
// #general; what the servers see is printed on stdout.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace StandIn
{
    class Program
    {
        static readonly string[] Names = { "discord.com", "www.youtube.com", "store.steampowered.com" };
        static readonly SemaphoreSlim sendLock = new SemaphoreSlim(1);

        static async Task Main(string[] args)
        {
            string hostsLine = "127.0.0.1 " + string.Join(" ", Names);
            if (!File.ReadAllLines("/etc/hosts").Contains(hostsLine))
            {
                File.AppendAllText("/etc/hosts", hostsLine + Environment.NewLine);
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = MakeCertificate(out string caPem);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
            await using var app = builder.Build();
            app.UseWebSockets();
            var discord = new Discord();
            discord.Map(app);
            var catalog = new Catalog();
            catalog.Map(app);
            app.MapFallback(context =>
            {
                Console.Error.WriteLine($"stand-in: no answer for {context.Request.Method} {context.Request.Host}{context.Request.Path}{context.Request.QueryString}");
                context.Response.StatusCode = 404;
                return Task.CompletedTask;
            });
            await app.StartAsync();
            File.WriteAllText(args.Length > 0 ? args[0] : "standin-ca.pem", caPem);
            Console.WriteLine($"stand-in: listening on 127.0.0.1:443; {discord.Describe()}");
            Console.WriteLine($"catalog: {catalog.Describe()}");

            // Ends when stdin closes, or on a signal.
            var shutdown = app.WaitForShutdownAsync();
            for (var line = Task.Run(Console.ReadLine); await Task.WhenAny(line, shutdown) == line && line.Result != null; line = Task.Run(Console.ReadLine))
            {
                await discord.Say(line.Result);
            }
            // Open WebSockets hold a graceful stop; it gives them a second.
            await app.StopAsync(new CancellationTokenSource(1000).Token);
        }

        /// <summary>
        /// A fresh CA, and a server certificate that it signs for the servers' names.
        /// </summary>
        static X509Certificate2 MakeCertificate(out string caPem)
        {
            var from = DateTimeOffset.UtcNow.AddDays(-1);
            using var caKey = RSA.Create(2048);
            var caRequest = new CertificateRequest("CN=Sydabex stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            using var ca = caRequest.CreateSelfSigned(from, from.AddYears(1));
            caPem = ca.ExportCertificatePem();

            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + Names[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            foreach (string name in Names)
            {
                names.AddDnsName(name);
            }
            request.CertificateExtensions.Add(names.Build());
            using var signed = request.Create(ca, from, from.AddDays(30), RandomNumberGenerator.GetBytes(8));
            return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
        }

        public static IResult Json(object value) => Results.Content(JsonSerializer.Serialize(value), "application/json");

        public static async Task Send(WebSocket socket, object payload)
        {
            await sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException)
            {
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>
        /// The next JSON text frame, or null once the socket is closed.
        /// </summary>
        public static async Task<JsonNode> Receive(WebSocket socket)
        {
            var buffer = new byte[8192];
            var text = new MemoryStream();
            try
            {
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    text.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
            }
            catch (Exception ex) when (ex is WebSocketException || ex is IOException || ex is OperationCanceledException)
            {
                return null;
            }
            return JsonNode.Parse(text.ToArray());
        }
    }
}
