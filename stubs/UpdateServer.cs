/*
 * Stand-in for the update server (updates.example), which no machine here reaches: a loopback
 * HttpListener. GET /app/latest answers the manifest that SetupHelpers.Latest reads, with version
 * and titles from its start arguments and sha256 and size computed from the served installer file;
 * GET /app/setup answers that file's bytes. It holds no developer key, so sig stays empty and the
 * setup's signature check refuses the version, as it must.
 *   mono ObeliskStubs.exe serve <port> <installer file> <version> <title> [<titleEn>]
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ObeliskStubs
{
    public class UpdateServer : IDisposable
    {
        private readonly HttpListener http = new HttpListener();
        private readonly string file, version, title, titleEn;

        public UpdateServer(int port, string file, string version, string title, string titleEn)
        {
            this.file = file; this.version = version; this.title = title; this.titleEn = titleEn;
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose() { http.Close(); }

        private static string Json(string s) { return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext x;
                try { x = http.GetContext(); } catch { return; }
                try
                {
                    byte[] data = File.ReadAllBytes(file), body = null;
                    string path = x.Request.Url.AbsolutePath;
                    if (x.Request.HttpMethod != "GET") x.Response.StatusCode = 405;
                    else if (path == "/app/setup") body = data;
                    else if (path == "/app/latest")
                        using (SHA256 sha = SHA256.Create())
                            body = Encoding.UTF8.GetBytes("{\"version\": " + Json(version) + ", \"title\": " + Json(title) + ", \"titleEn\": " + Json(titleEn)
                                + ", \"sha256\": \"" + BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant()
                                + "\", \"size\": " + data.Length + ", \"sig\": \"\"}");
                    else x.Response.StatusCode = 404;
                    if (body != null) { x.Response.ContentLength64 = body.Length; x.Response.OutputStream.Write(body, 0, body.Length); }
                }
                catch { x.Response.StatusCode = 500; }
                try { x.Response.Close(); } catch { }
            }
        }
    }
}
