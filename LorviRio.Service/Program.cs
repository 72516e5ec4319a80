/*
 * Hosts the service as a Windows service. ConfigStore and BlockEventQueue are shared singletons
 * that connect the config pipe, enforcement, the block pages and the event pipe, which the host
 * runs as background services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using LorviRio.Service;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = "LorviRio Service");
builder.Services.AddSingleton<ConfigStore>();
builder.Services.AddSingleton<BlockEventQueue>();
builder.Services.AddSingleton<DnsProxy>();
// The factory makes the hosted DnsProxy the same singleton that is injected elsewhere, not a
// second instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<DnsProxy>());
builder.Services.AddHostedService<EnforcementWorker>();
builder.Services.AddHostedService<WatchdogWorker>();
builder.Services.AddHostedService<UpdateWorker>();
builder.Services.AddHostedService<ConfigIpcServer>();
builder.Services.AddHostedService<IpcServer>();
builder.Services.AddHostedService<BlockPageServer>();
builder.Services.AddHostedService<HttpsBlockServer>();

builder.Build().Run();
