using Microsoft.Extensions.Options;
using Zenvitor.SyncAgent.Configuration;
using Zenvitor.SyncAgent.Data;
using Zenvitor.SyncAgent.Services;

// --contentRoot <folder> picks the company's settings folder, as the wizard's service command says.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService();
builder.Services.Configure<SyncAgentOptions>(builder.Configuration.GetSection(SyncAgentOptions.SectionName));
builder.Services.AddSingleton<ErpConnectionProbe>();
builder.Services.AddSingleton<ErpMasterDataRepository>();
builder.Services.AddSingleton<PosWebRepository>();
builder.Services.AddSingleton<MasterDataSyncService>();
builder.Services.AddSingleton<PosToErpSyncService>();
builder.Services.AddSingleton<ReservationSyncService>();
builder.Services.AddSingleton<ProductImageFtpSyncService>();
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddHostedService<PosCatalogSnapshotWorker>();

using var host = builder.Build();
if (host.Services.GetRequiredService<IOptions<SyncAgentOptions>>().Value.RunOnce)
{
    // Each worker makes one pass and returns; the process then ends by itself.
    await host.StartAsync();
    await Task.WhenAll(host.Services.GetServices<IHostedService>().OfType<BackgroundService>().Select(worker => worker.ExecuteTask ?? Task.CompletedTask));
    await host.StopAsync();
}
else
{
    await host.RunAsync();
}
