using System.Runtime.CompilerServices;
using Destek.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Destek.Tests;

internal static class TestDataDir
{
    // İstemci kodundan önce: AppLog ve güncelleme işareti ev klasörüne değil geçici klasöre yazar.
    [ModuleInitializer]
    internal static void Init()
    {
        var dir = Directory.CreateTempSubdirectory("destek-veri-").FullName;
        Environment.SetEnvironmentVariable("DESTEK_DATA_DIR", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}

/// <summary>Sunucu yerine geçeni süreç içinde, boş bir yerel portta çalıştırır.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("destek-sunucu-").FullName;
    private WebApplication? _app;
    public string Url { get; private set; } = "";
    public string UpdatesDir => Path.Combine(_dir, "updates");
    public Store Store => _app!.Services.GetRequiredService<Store>();

    public async Task InitializeAsync()
    {
        _app = ServerApp.Build(["--urls", "http://127.0.0.1:0", "--DataFile", Path.Combine(_dir, "veri.json"),
            "--UpdatesDir", UpdatesDir, "--Logging:LogLevel:Default", "Warning"]);
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
        Directory.Delete(_dir, true);
    }
}

// Testlerden biri süreç saat dilimini değiştirir: bu koleksiyon başka testlerle aynı anda koşmaz.
[CollectionDefinition("sunucu", DisableParallelization = true)]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
