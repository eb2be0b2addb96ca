/*
 * Configures the ASP.NET Core web host. It registers MVC controllers and a singleton-lifetime
 * factory for DatabaseContext, then builds a pipeline that serves static files and routes the
 * remaining requests to controllers.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Landanix.Plugin.Models;

namespace Landanix.Plugin;

public class Startup
{
    public Startup(IConfiguration configuration)
    {
        this.Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    public static void ConfigureServices(IServiceCollection services)
    {
        services.AddControllers();
        services.AddDbContextFactory<DatabaseContext>(lifetime: ServiceLifetime.Singleton);
    }

    public static void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
        if (env.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
        }

        // UseDefaultFiles only rewrites the path to a default document, so it must precede
        // UseStaticFiles, which serves that document. Authorization sits between routing and
        // endpoints, as ASP.NET Core requires.
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.UseHttpsRedirection();

        app.UseRouting();

        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapControllers();
        });
    }
}
