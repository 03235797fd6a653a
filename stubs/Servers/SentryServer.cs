// Stand-in for Sentry (the error and performance service): POST /api/<project>/envelope/ takes an envelope (gzip, deflate or br as the SDK sends it) and prints each transaction's name; it keeps nothing.
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace StandInServers
{
    public static class SentryServer
    {
        const string Name = "sentry";

        public static Task<RunningServer> Start(int port)
        {
            return Host.Start(Name, port, app => app.MapPost("/api/{project}/envelope/", Accept));
        }

        static async Task Accept(HttpContext ctx)
        {
            Stream body = ctx.Request.Headers.ContentEncoding.ToString() switch
            {
                "gzip" => new GZipStream(ctx.Request.Body, CompressionMode.Decompress),
                "deflate" => new ZLibStream(ctx.Request.Body, CompressionMode.Decompress),
                "br" => new BrotliStream(ctx.Request.Body, CompressionMode.Decompress),
                _ => ctx.Request.Body,
            };
            using var envelope = new MemoryStream();
            await body.CopyToAsync(envelope);
            byte[] data = envelope.ToArray();
            int at = 0;
            Line(data, ref at); // the envelope's header
            // Items: a header line, then the payload (its "length" bytes, or up to the line's end).
            while (at < data.Length)
            {
                byte[] itemHeader = Line(data, ref at);
                if (itemHeader.Length == 0) continue;
                using JsonDocument item = JsonDocument.Parse(itemHeader);
                byte[] payload;
                if (item.RootElement.TryGetProperty("length", out JsonElement length))
                {
                    payload = data.AsSpan(at, length.GetInt32()).ToArray();
                    at += payload.Length + 1;
                }
                else
                {
                    payload = Line(data, ref at);
                }
                if (item.RootElement.GetProperty("type").GetString() != "transaction") continue;
                using JsonDocument transaction = JsonDocument.Parse(payload);
                Log.Write(Name, "transaction " + transaction.RootElement.GetProperty("transaction").GetString());
            }
        }

        static byte[] Line(byte[] data, ref int at)
        {
            int end = Array.IndexOf(data, (byte)'\n', at);
            if (end < 0) end = data.Length;
            byte[] line = data.AsSpan(at, end - at).ToArray();
            at = end + 1;
            return line;
        }
    }
}
