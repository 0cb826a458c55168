/*
 * Wraps each HTTP call of an SDK pipeline with start, stop and failure logging, and registers
 * named pipelines whose typed clients get their HttpClient from a shared SdkHttpGenerationPool.
 * The handler times each request from one Stopwatch timestamp. On failure it collects the original
 * exception, any failure of the logger itself and any failure to dispose the response into one
 * list for SdkHttpGenerationPool.ThrowFailures. Registration reuses one SdkHttpConfiguration
 * instance per service collection, so repeated library registrations add their pipeline names to
 * the same object.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Http.Logging;

namespace Taldenix.Inference.Connect.LLM.Internal
{
    /// <summary>Delegating handler that forwards request logging to the configured logger.</summary>
    internal sealed class SdkHttpLoggerHandler : DelegatingHandler
    {
        private IHttpClientLogger _logger;
        private SdkHttpGenerationPool _owner;
        private SdkHttpPipelineEntry _entry;

        public SdkHttpLoggerHandler(IHttpClientLogger logger,
            SdkHttpGenerationPool owner, SdkHttpPipelineEntry entry)
        {
            _logger = logger;
            _owner = owner;
            _entry = entry;
        }

        /// <summary>
        /// The catch also covers LogRequestStop throwing. In that case response is already set, so
        /// the failure log sees it and Fail disposes it. If base.Send throws, response is still
        /// null and nothing is disposed.
        /// </summary>
        protected override HttpResponseMessage Send(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var start = Stopwatch.GetTimestamp();
            var context = _logger.LogRequestStart(request);
            HttpResponseMessage? response = null;
            try
            {
                response = base.Send(request, cancellationToken);
                _logger.LogRequestStop(context, request, response, Stopwatch.GetElapsedTime(start));
                return response;
            }
            catch (Exception failure)
            {
                // A throwing logger must not hide the request failure, so its exception is kept
                // and reported after the original one.
                Exception? logging = null;
                try
                {
                    _logger.LogRequestFailed(context, request, response, failure, Stopwatch.GetElapsedTime(start));
                }
                catch (Exception error)
                {
                    logging = error;
                }
                Fail(failure, logging, response);
                // Reached only if ThrowFailures returns; it rethrows the original exception with
                // its stack.
                throw;
            }
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var start = Stopwatch.GetTimestamp();
            // The logger is tested once, and that choice is used for the start, stop and failed
            // calls, so a context created through one interface is completed through the same one.
            var asynchronous = _logger as IHttpClientAsyncLogger;
            HttpResponseMessage? response = null;
            var context = asynchronous is null
                ? _logger.LogRequestStart(request)
                : await asynchronous.LogRequestStartAsync(request, cancellationToken).ConfigureAwait(false);
            try
            {
                response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (asynchronous is null)
                    _logger.LogRequestStop(context, request, response, Stopwatch.GetElapsedTime(start));
                else
                {
                    await asynchronous.LogRequestStopAsync(
                        context, request, response, Stopwatch.GetElapsedTime(start), cancellationToken)
                        .ConfigureAwait(false);
                }
                return response;
            }
            catch (Exception failure)
            {
                Exception? logging = null;
                try
                {
                    if (asynchronous is null)
                        _logger.LogRequestFailed(context, request, response, failure, Stopwatch.GetElapsedTime(start));
                    else
                    {
                        await asynchronous.LogRequestFailedAsync(
                            context, request, response, failure, Stopwatch.GetElapsedTime(start), cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                catch (Exception error)
                {
                    logging = error;
                }
                Fail(failure, logging, response);
                throw;
            }
        }

        /// <summary>
        /// Builds the failure list in a fixed order: the request or stop failure first, then the
        /// logging failure, then any response disposal failure, which is also recorded with the
        /// pool against this handler's entry.
        /// </summary>
        private void Fail(Exception original, Exception? loggingFailure, HttpResponseMessage? response)
        {
            List<Exception> failures = [original];
            if (loggingFailure is not null) failures.Add(loggingFailure);
            if (response is not null)
            {
                try
                {
                    response.Dispose();
                }
                catch (Exception responseFailure)
                {
                    _owner!.RecordFailure(_entry!, response, responseFailure);
                    failures.Add(responseFailure);
                }
            }
            SdkHttpGenerationPool.ThrowFailures(failures);
        }
    }

    internal static class SdkHttpRegistration
    {
        internal static SdkHttpConfiguration Register(IServiceCollection services)
        {
            services.AddHttpClient();
            // An SdkHttpConfiguration already added as an instance is reused, so every library
            // registered into one collection records its pipeline in the same object.
            // SingleOrDefault throws if more than one such descriptor exists.
            var configuration = services
                .SingleOrDefault(descriptor => descriptor.ServiceType == typeof(SdkHttpConfiguration))
                ?.ImplementationInstance as SdkHttpConfiguration;
            if (configuration is null)
            {
                configuration = new SdkHttpConfiguration();
                services.AddSingleton(configuration);
            }
            // TryAdd keeps a TimeProvider or pool that is already registered instead of replacing
            // it.
            services.TryAddSingleton(TimeProvider.System);
            services.TryAddSingleton<SdkHttpGenerationPool>();
            return configuration;
        }

        /// <summary>
        /// Registers a library client as a named SDK pipeline and a transient typed
        /// client whose HTTP client is created by the generation pool.
        /// </summary>
        internal static IHttpClientBuilder AddInferenceHttpClient<[System.Diagnostics.CodeAnalysis
            .DynamicallyAccessedMembers(
                System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicConstructors)] T>(
            this IServiceCollection services, Action<HttpClient>? configure = null)
            where T : class
        {
            // The pipeline is keyed by the type's simple name without namespace, and ValidateName
            // later accepts only names recorded here.
            var name = typeof(T).Name;
            Register(services).RecordPipeline(name);
            var builder = services.AddHttpClient(name);
            if (configure is not null) builder.ConfigureHttpClient(configure);
            // TryAdd means the first registration of T decides its factory. Each resolution asks
            // the pool for an HttpClient for this name and lets the typed factory construct T
            // around it, which is why the trimming attribute keeps T's public constructors.
            services.TryAddTransient<T>(provider =>
                provider.GetRequiredService<ITypedHttpClientFactory<T>>().CreateClient(
                    provider.GetRequiredService<SdkHttpGenerationPool>().CreateClient(name)));
            return builder;
        }
    }

    /// <summary>
    /// Factory builds the logger from the service provider; SdkHttpConfiguration holds a list of
    /// these per pipeline name.
    /// </summary>
    internal sealed record SdkHttpLoggerDefinition(
        Func<IServiceProvider, IHttpClientLogger> Factory, bool Wrap);
}
