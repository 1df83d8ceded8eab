/*
 * Adds OpenTelemetry logging, metrics and tracing to a generic host, but only when configuration
 * turns it on. The logging and service hooks each check the same switch when the host is built.
 * Metrics take three fixed meters plus any the caller adds, tracing listens to a source named
 * after the application, and OTLP export is wired only when an endpoint is set.
 */
using OpenTelemetry;
using OpenTelemetry.Logs;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ELBELIA.Alta;

/// <summary>
/// This class provides extensions to standardize the setup and initialization of OpenTelemetry in unified ELBELIA.Alta applications.
/// </summary>
public static class UnifiedMetrics
{
    /// <summary>
    /// Same as the overload below with no extra metric setup.
    /// </summary>
    public static TBuilder ConfigureOpenTelemetry<TBuilder>( this TBuilder builder ) where TBuilder : IHostBuilder
        => builder.ConfigureOpenTelemetry( _ => { } );

    public static TBuilder ConfigureOpenTelemetry<TBuilder>( this TBuilder builder, Action<MeterProviderBuilder> configure ) where TBuilder : IHostBuilder
    {
        builder.ConfigureLogging( ( hostContext, loggingBuilder ) =>
                                  {
                                      // Returning leaves the logging pipeline untouched when
                                      // telemetry is off.
                                      if ( !hostContext.Configuration.EnableOpenTelemetry() )
                                      {
                                          return;
                                      }

                            // Configure OpenTelemetry logger defaults.
                            loggingBuilder.AddOpenTelemetry( logging =>
                                                             {
                                                                 // Sends the rendered message text and any active
                                                                 // logging scopes with each log record.
                                                                 logging.IncludeFormattedMessage = true;
                                                                 logging.IncludeScopes = true;
                                                             } );
                                  } )
                 .ConfigureServices( ( context, services ) =>
                                     {
                                         if ( !context.Configuration.EnableOpenTelemetry() )
                                             return;

                                         // The resource names the service after the host's
                                         // ApplicationName, so exported data can be told apart by
                                         // application.
                                         OpenTelemetryBuilder otelBuilder = services.AddOpenTelemetry()
                                                                                    .ConfigureResource( resource => resource.AddService( context.HostingEnvironment.ApplicationName ) )
                                                                                    .WithMetrics( metrics =>
                                                                                    {
                                                                                        metrics.AddMeter( "jslib.serialport" );
                                                                                        metrics.AddMeter( "hm.can" );
                                                                                        metrics.AddMeter( "hm.vcg" );
                                                                                        // Runs after the fixed meters, so the caller can add
                                                                                        // more meters or other metric settings on top of
                                                                                        // them.
                                                                                        configure( metrics );
                                                                                    } )
                                                                                    .WithTracing( tracing =>
                                                                                    {
                                                                                        // Only activities from a source named exactly after
                                                                                        // the application are traced.
                                                                                        tracing.AddSource( context.HostingEnvironment.ApplicationName );
                                                                                    } );

                                         // With ENABLE_OTEL set but no endpoint, instrumentation
                                         // is registered but no OTLP exporter is added.
                                         var useOtlpExporter = !String.IsNullOrWhiteSpace( context.Configuration.GetOpenTelemetryEndpoint() );
                                         if ( useOtlpExporter )
                                             otelBuilder.UseOtlpExporter();
                                     } );

        return builder;
    }

    /// <summary>
    /// On when an endpoint is set or ENABLE_OTEL reads true; for example ENABLE_OTEL=true with no
    /// endpoint turns it on, while a blank endpoint and no flag leave it off.
    /// </summary>
    private static bool EnableOpenTelemetry( this IConfiguration configuration )
        => !String.IsNullOrWhiteSpace( configuration.GetOpenTelemetryEndpoint() ) || configuration.GetValue( "ENABLE_OTEL", false );

    /// <summary>
    /// A missing key, or one that reads as null, becomes an empty string, so callers can test it
    /// with IsNullOrWhiteSpace.
    /// </summary>
    private static string GetOpenTelemetryEndpoint( this IConfiguration configuration )
        => configuration.GetValue( "OTEL_EXPORTER_OTLP_ENDPOINT", string.Empty ) ?? string.Empty;
}
