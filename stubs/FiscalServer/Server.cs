// Stand-in of the tax service's fiscal server: the HTTP side on 127.0.0.1 (/fs/doc, /fs/pck, /fs/cmd and the
// time-stamping service /tsp named by the certificates it issues).
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace FiscalServer
{
    public static class Server
    {
        /// <summary>Запускає сервер на 127.0.0.1:port з файлом даних dataFile; Dispose зупиняє його.</summary>
        public static Running Start(int port, string dataFile)
        {
            var fiscal = new Fiscal(dataFile);
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();
            app.MapPost("/fs/doc", ctx => Answer(ctx, fiscal.Document, "application/octet-stream"));
            app.MapPost("/fs/pck", ctx => Answer(ctx, fiscal.Package, "application/octet-stream"));
            app.MapPost("/fs/cmd", ctx => Answer(ctx, fiscal.Command, "application/json; charset=utf-8"));
            app.MapPost("/tsp", ctx => Answer(ctx, fiscal.TimeStamp, "application/timestamp-reply"));
            app.Start();
            return new Running(app);
        }

        static async Task Answer(HttpContext ctx, Func<byte[], byte[]> handler, string contentType)
        {
            var body = new MemoryStream();
            await ctx.Request.Body.CopyToAsync(body);
            byte[] answer;
            try
            {
                answer = handler(body.ToArray());
                ctx.Response.ContentType = contentType;
            }
            catch (FiscalError e)
            {
                ctx.Response.StatusCode = 400;
                ctx.Response.Headers["X-ErrorCode"] = e.Code.ToString();
                ctx.Response.ContentType = "text/plain; charset=utf-8";
                answer = System.Text.Encoding.UTF8.GetBytes(e.Message);
            }
            await ctx.Response.Body.WriteAsync(answer);
        }

        public class Running : IDisposable
        {
            readonly WebApplication app;
            internal Running(WebApplication app) { this.app = app; }
            /// <summary>Чекає, доки сервер не зупинять (Ctrl+C, SIGTERM).</summary>
            public void Wait() => app.WaitForShutdown();
            public void Dispose()
            {
                app.StopAsync().GetAwaiter().GetResult();
                ((IDisposable)app).Dispose();
            }
        }
    }
}
