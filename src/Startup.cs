using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// The web host's services and pipeline: Application Insights with its sampling, sign-in, and the
/// MVC controllers of this assembly.
/// </summary>
internal class Startup
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddApplicationInsightsTelemetry();
		ManicTimeAuthenticationModule.AddAuthentication(services);
		services.AddControllers().AddApplicationPart(typeof(Startup).Assembly).AddNewtonsoftJson();
	}

	public void Configure(IApplicationBuilder app)
	{
		app.ConfigureAppInsights();
		app.Use(async (context, next) =>
		{
			try
			{
				await next();
			}
			catch (UnauthorizedAccessException)
			{
				context.Response.StatusCode = 403;
			}
		});
		app.UseRouting();
		app.UseAuthentication();
		app.UseAuthorization();
		app.UseEndpoints(endpoints => endpoints.MapControllers());
	}
}
