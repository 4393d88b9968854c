/*
 * Starts the stub server lazily, once per test run, on a free loopback port with fixed TSA
 * credentials that the timestamp tests reuse.
 */
using System.Net;
using System.Net.Sockets;
using StubProgram = GaldaLor.StubServer.StubServer;
using Microsoft.AspNetCore.Builder;

namespace GaldaLor.Tests;

/// <summary>The stand-in servers (stubs/Server), started once on a free loopback port.</summary>
public static class Servers
{
    public const string CustomerNo = "12345";
    public const string Password = "test-parola";

    private static readonly Lazy<(WebApplication App, string Url)> Started = new(() =>
    {
        // Binding to port 0 lets the operating system pick a free port. The listener is stopped
        // before the server starts so that the server can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        var app = StubProgram.Create(new[] { "--urls", url, "--Tsa:CustomerNo", CustomerNo, "--Tsa:Password", Password });
        // StartAsync runs on the thread pool and is waited on synchronously because a Lazy factory
        // cannot be async.
        Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        return (app, url);
    });

    public static string Url => Started.Value.Url;
    public static string TsaUrl => Url + "/tsa";
}
