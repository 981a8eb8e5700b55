using JalneTec.RalriTia.BusinessObject.Interfaces;
using JalneTec.RalriTia.Extensions;
using JalneTec.RalriTia.Services;
using JalneTec.WelvaLio;
using JalneTec.WelvaLio.Contract;
using Destructurama;
using Microsoft.AspNetCore.Authentication;
using Serilog;
using Serilog.Events;

namespace JalneTec.RalriTia;

/// <summary>
/// The web host: logging, services and the request pipeline
/// </summary>
public class WebStartup
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseSerilog((context, configuration) => ConfigureLogging(configuration));
        ConfigureServices(builder.Services);

        var app = builder.Build();
        Configure(app);
        return app;
    }

    public static LoggerConfiguration ConfigureLogging(LoggerConfiguration configuration)
    {
        return configuration
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft.AspNetCore", LogEventLevel.Warning)
            .Enrich.With(StartupService.BalenaInfoEnricherInstance)
            .Enrich.With(new SimpleClassNameEnricher())
            .Destructure.UsingAttributes()
            .Destructure.With(new NoTypeDestructuringPolicy())
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}");
    }

    public static void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers(options => { options.Filters.Add<HttpResponseExceptionFilter>(); options.Filters.Add<AuditInfoFilter>(); });
        services.AddAuthentication(TokenAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(TokenAuthenticationHandler.SchemeName, null);
        services.AddAuthorization();
        services.AddSignalR();
        services.AddSingleton<IOutputManager, OutputManager>();
        services.AddSingleton<IConfigManager, ConfigManager>();
        services.AddSingleton<IIoManager, LinuxIoManager>();
        services.AddHostedService<NetworkChangeMonitorService>();
    }

    public static void Configure(WebApplication app)
    {
        app.UseSerilogRequestLogging();
        // URL triggers are open: they answer before authentication
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapHub<ConnectionHub>("/hub");
        app.MapControllers();
        ConfigManager.Start(app.Services);
    }
}
