using Guardian.Service;

// Runs as the Windows service GuardianService; elsewhere (or from a console) as a plain process.
var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options => options.ServiceName = "GuardianService");
builder.Services.AddHostedService<Worker>();
builder.Build().Run();
