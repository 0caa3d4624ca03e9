using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TalroLin.Agent;
using TalroLin.Agent.ViewModels;
using TalroLin.Stub;

[assembly: AvaloniaTestApplication(typeof(TalroLin.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalroLin.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>The stand-in server from stubs/, hosted on a loopback port, with the agent pointed at it.</summary>
public sealed class Stub : IAsyncDisposable
{
    private readonly WebApplication _app;

    private Stub(WebApplication app, string url)
    {
        _app = app;
        Url = url;
        State = app.Services.GetRequiredService<StubState>();
    }

    public string Url { get; }
    public StubState State { get; }

    /// <param name="use">A middleware that runs before each route, for a test that holds back an answer.</param>
    public static async Task<Stub> StartAsync(string url = "http://127.0.0.1:0", Func<HttpContext, RequestDelegate, Task>? use = null)
    {
        var app = StubServer.Create(["--urls", url]);
        if (use is not null) app.Use(use);
        await app.StartAsync();
        var bound = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("TALROLIN_SERVER", bound);
        return new Stub(app, bound);
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

public static class Harness
{
    /// <summary>A fresh, empty application-data folder, so no saved settings or queue leak in.</summary>
    public static string FreshConfig()
    {
        var dir = Directory.CreateTempSubdirectory("talrolin-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return dir;
    }

    public static string TempFolder() => Directory.CreateTempSubdirectory("talrolin-photos-").FullName;

    /// <summary>Bytes that the stand-in takes for a JPEG, different for each seed.</summary>
    public static byte[] Jpeg(int seed) => [0xFF, 0xD8, 0xFF, 0xE0, .. BitConverter.GetBytes(seed), 0xFF, 0xD9];

    /// <summary>A shell paired with the stand-in through the pairing page, as a user pairs.</summary>
    public static async Task<MainViewModel> PairedShellAsync(Stub stub)
    {
        var shell = new MainViewModel();
        var pairing = Assert.IsType<PairingViewModel>(shell.CurrentPage);
        pairing.Code = stub.State.PairingCode;
        await pairing.PairCommand.ExecuteAsync(null);
        Assert.True(shell.IsPaired, pairing.Message);
        return shell;
    }

    /// <summary>Waits on the UI thread, letting posted work run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            await Task.Delay(50);
        }
    }
}
