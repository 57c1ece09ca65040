/*
 * Tests AppLicence against its own temporary folder: activation answered by a local HttpListener
 * standing in for the shop, activation when nothing answers, and a licence file that fails to
 * verify or isn't JSON. Dispose deletes the folder and everything in it, so an empty folder after
 * a call shows the licence saved nothing.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using SomedayDesk.Licensing;

namespace SomedayDesk.Tests;

public sealed class AppLicenceTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("licence").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Binding to port 0 makes the system pick an unused loopback port. Reading it and then
    /// stopping the listener frees that port, so the shop can take it or it can be left with
    /// nothing answering.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task ARefusedKeyBringsBackTheShopsMessageAndSavesNothing()
    {
        var port = FreePort();
        using var shop = new HttpListener();
        shop.Prefixes.Add($"http://127.0.0.1:{port}/");
        shop.Start();
        // Serves one request in the background and answers 403 with a refusal that echoes the key.
        // It returns the path that was asked for, so the test can check where the licence posted.
        var answered = Task.Run(async () =>
        {
            var context = await shop.GetContextAsync();
            using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
            // GetProperty matches names case-sensitively, so this also checks that the key is sent
            // as "Key".
            var key = body.RootElement.GetProperty("Key").GetString();
            var reply = Encoding.UTF8.GetBytes($$"""{"ok":false,"message":"No such key: {{key}}"}""");
            context.Response.StatusCode = 403;
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
            return context.Request.Url!.AbsolutePath;
        });

        var licence = new AppLicence(folder, $"http://127.0.0.1:{port}/api/activate");
        var result = await licence.ActivateAsync("  KEY-1  ");

        // The padded key arrives trimmed as KEY-1, and the shop's message comes back unchanged
        // despite the 403.
        Assert.Equal(new ActivationResult(false, "No such key: KEY-1"), result);
        Assert.Equal("/api/activate", await answered);
        Assert.Empty(Directory.GetFiles(folder));
        Assert.False(licence.IsOwned);
    }

    [Fact]
    public async Task AnUnreachableShopSaysSo()
    {
        // The port is freed and nothing listens on it, so the request can't connect.
        var licence = new AppLicence(folder, $"http://127.0.0.1:{FreePort()}/api/activate");
        var result = await licence.ActivateAsync("KEY-1");
        Assert.False(result.Ok);
        Assert.Contains("couldn't be reached", result.Message);
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task ALicenceWhoseSignatureDoesNotVerifyIsNotOwned()
    {
        // A base64 signature that the test expects not to verify.
        var signature = Convert.ToBase64String(new byte[384]);
        File.WriteAllText(Path.Combine(folder, "licence.json"), JsonSerializer.Serialize(new
        {
            Device = AppLicence.DeviceId, Purchase = "P-1", Issued = "2026-01-01", Signature = signature,
        }));
        var licence = new AppLicence(folder, $"http://127.0.0.1:{FreePort()}/api/activate");
        Assert.False(licence.IsOwned);
        Assert.Null(await licence.CheckInAsync());
        // A file that isn't JSON must also leave the licence not owned.
        File.WriteAllText(Path.Combine(folder, "licence.json"), "not json");
        Assert.False(licence.IsOwned);
    }
}
