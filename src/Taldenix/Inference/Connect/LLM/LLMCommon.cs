/*
 * Describes an LLM provider connection and client, and holds the HTTP logging setup for the
 * inference SDKs until it is applied. ConfigureLogging queues one logging builder per client name.
 * Apply on the options then registers each name as a named HttpClient on the service collection
 * and replays that builder's queued actions against it, passing the shared SdkHttpConfiguration.
 * Both options and builders seal themselves during Apply, so later setters and adds throw
 * ObjectDisposedException, and their queues are emptied after replay. A JSON converter factory
 * lets both runtime types be written or read only as null.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM
{
   /// <summary>
   /// When serialized, Azure is omitted while it is null. Plain headers and secret headers are kept
   /// in two separate lists of the same pair type.
   /// </summary>
   internal sealed record ConnectContinuationScopeIdentity(
      LlmTransport Transport,
      string Endpoint,
      string ApiKey,
      string OAuthIdentity,
      IReadOnlyList<ConnectContinuationScopeHeader> Headers,
      IReadOnlyList<ConnectContinuationScopeHeader> SecretHeaders,
      [property: System.Text.Json.Serialization.JsonIgnore( Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull )]
      LlmAzureConfiguration? Azure = null );

   internal sealed record ConnectContinuationScopeHeader(
      string Name,
      string Value );

   /// <summary>
   /// Every operation receives the connection as an argument instead of taking it from client
   /// state.
   /// </summary>
   internal interface ILlmClient
   {
      LlmTransport Transport
      {
         get;
      }

      LlmProviderDefinition ProviderDefinition
      {
         get;
      }

      string DisplayName {
          // Default interface member: an implementer that does not declare DisplayName reports the
          // provider definition's display name.
          get => ProviderDefinition.DisplayName;
      }

      LlmProviderCapabilities GetCapabilities(
         LlmConnection connection,
         string? modelId = null );

      IAsyncEnumerable<LlmStreamEvent> StreamAsync(
         LlmConnection connection,
         LlmChatRequest request,
         CancellationToken cancellationToken = default );

      Task<IReadOnlyList<LlmModel>> ListModelsAsync(
         LlmConnection connection,
         CancellationToken cancellationToken = default );
   }

   /// <summary>
   /// Ordered tokenizer output.
   /// </summary>
   public sealed record LlmTokenization(
      IReadOnlyList<LlmToken> Tokens );

   /// <summary>
   /// HTTP stack decision made before constructing SDK clients. The options are sealed once
   /// they have been applied and cannot change afterwards.
   /// </summary>
   /// <example>
   /// <code>
   /// var options = new InferenceHttpPipelineOptions
   /// {
   ///    CreationMode = InferenceHttpCreationMode.BorrowHostFactory
   /// };
   /// options.ConfigureLogging( "Inference", logging => logging.AddDefaultLogger() );
   /// </code>
   /// </example>
   [System.Text.Json.Serialization.JsonConverter(typeof( InferenceHttpConfigurationJsonConverterFactory ))]
   public sealed class InferenceHttpPipelineOptions
   {
      /// <summary>
      /// Selects how the HTTP clients for the inference SDKs are created.
      /// </summary>
      public InferenceHttpCreationMode CreationMode
      {
         get => _mode;
         set {
            // Once Apply has run, changing the mode throws, because the mode has already been
            // handed to the configuration.
            ObjectDisposedException.ThrowIf( _sealed, this );
            // Rejects numeric casts with no named member, such as (InferenceHttpCreationMode)99.
            if( !Enum.IsDefined( value ) ) {
               throw new ArgumentOutOfRangeException( nameof( value ) );
            }
            _mode = value;
         }
      }

      /// <summary>
      /// Configures the logging of one named HTTP client used by an inference SDK.
      /// </summary>
      /// <remarks>
      /// Configure every logger for an SDK before constructing that SDK.
      /// </remarks>
      public void ConfigureLogging( string name, Action<InferenceHttpLoggingBuilder> configure )
      {
         ObjectDisposedException.ThrowIf( _sealed, this );
         ArgumentNullException.ThrowIfNull( name );
         ArgumentNullException.ThrowIfNull( configure );
         var logging = new InferenceHttpLoggingBuilder();
         // The callback runs immediately, but it only queues actions on the builder; nothing
         // reaches a service collection until Apply. Two calls with the same name add two entries,
         // and both are later replayed in order onto the same named client.
         configure( logging );
         _logging.Add( (name, logging) );
      }

      internal void Apply(
         Microsoft.Extensions.DependencyInjection.IServiceCollection services,
         Internal.SdkHttpConfiguration configuration )
      {
         // Sealing comes first, so any ConfigureLogging or CreationMode change after Apply throws.
         _sealed = true;
         // The mode is selected before the replay because the AddLogger actions read
         // configuration.Mode to pick their branch.
         configuration.SelectMode( _mode );
         foreach( var (name, builder) in _logging ) {
            configuration.RecordConfigured( name );
            builder.Apply(
               Microsoft.Extensions.DependencyInjection.HttpClientFactoryServiceCollectionExtensions.AddHttpClient( services, name ),
               configuration );
         }
         // Clearing the list means a second Apply registers no named clients again; it only
         // reselects the mode.
         _logging.Clear();
      }

      public override string ToString()
         => nameof( InferenceHttpPipelineOptions );

      private InferenceHttpCreationMode
         _mode;

      private readonly List<(string Name, InferenceHttpLoggingBuilder Builder)>
         _logging = [];

      private bool
         _sealed;
   }

   /// <summary>
   /// Captures Microsoft's public IHttpClientBuilder logging delegation methods without copying
   /// Microsoft.Extensions implementation code into this assembly.
   /// </summary>
   [System.Text.Json.Serialization.JsonConverter(typeof( InferenceHttpConfigurationJsonConverterFactory ))]
   public sealed class InferenceHttpLoggingBuilder
   {
      /// <summary>
      /// The constructor is internal, so builders are obtained only through ConfigureLogging.
      /// </summary>
      internal InferenceHttpLoggingBuilder()
      {
      }

      public InferenceHttpLoggingBuilder AddLogger(
         Func<IServiceProvider, Microsoft.Extensions.Http.Logging.IHttpClientLogger> loggerFactory,
         bool wrapHandlersPipeline = false )
      {
         ArgumentNullException.ThrowIfNull( loggerFactory );
         // The branch is chosen when Apply replays the action, not when AddLogger is called. So
         // the mode in force at Apply time decides where the logger goes.
         return Add( (builder, configuration) => {
            // With BorrowHostFactory, the logger is registered through Microsoft's
            // IHttpClientBuilder extension. Otherwise it is recorded on the configuration as an
            // SdkHttpLoggerDefinition for that builder.
            if( configuration.Mode == InferenceHttpCreationMode.BorrowHostFactory ) {
               Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.AddLogger(
                  builder,
                  loggerFactory,
                  wrapHandlersPipeline );
            }
            else {
               configuration.AddLogger( builder, new Internal.SdkHttpLoggerDefinition( loggerFactory, wrapHandlersPipeline ) );
            }
         } );
      }

      public InferenceHttpLoggingBuilder AddLogger<TLogger>( bool wrapHandlersPipeline = false )
         where TLogger : class, Microsoft.Extensions.Http.Logging.IHttpClientLogger
         => AddLogger( static provider => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<TLogger>( provider ), wrapHandlersPipeline );

      public InferenceHttpLoggingBuilder RemoveAllLoggers()
         => Add( (builder, configuration) => {
            // Actions replay in order, so loggers added earlier on this builder are removed and
            // loggers added later survive. RemoveLoggers is also called with the client name so
            // the configuration-side record for the non-borrowed path is covered.
            Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.RemoveAllLoggers( builder );
            configuration.RemoveLoggers( builder.Name );
         } );

      public InferenceHttpLoggingBuilder AddDefaultLogger()
         => Add( (builder, _) => Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.AddDefaultLogger( builder ) );

      public InferenceHttpLoggingBuilder RedactLoggedHeaders( Func<string, bool> shouldRedactHeaderValue )
      {
         ArgumentNullException.ThrowIfNull( shouldRedactHeaderValue );
         return Add( (builder, _) => Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.RedactLoggedHeaders( builder, shouldRedactHeaderValue ) );
      }

      public InferenceHttpLoggingBuilder RedactLoggedHeaders( IEnumerable<string> redactedHeaderNames )
      {
         ArgumentNullException.ThrowIfNull( redactedHeaderNames );
         // The names are copied into an array now, so later changes to the caller's sequence do
         // not change what Apply registers.
         var names = redactedHeaderNames.ToArray();
         return Add( (builder, _) => Microsoft.Extensions.DependencyInjection.HttpClientBuilderExtensions.RedactLoggedHeaders( builder, names ) );
      }

      private InferenceHttpLoggingBuilder Add(
         Action<Microsoft.Extensions.DependencyInjection.IHttpClientBuilder, Internal.SdkHttpConfiguration> action )
      {
         // Every fluent method goes through Add, so all of them throw once Apply has sealed the
         // builder.
         ObjectDisposedException.ThrowIf( _sealed, this );
         _actions.Add( action );
         return this;
      }

      internal void Apply(
         Microsoft.Extensions.DependencyInjection.IHttpClientBuilder builder,
         Internal.SdkHttpConfiguration configuration )
      {
         // The builder is sealed before replay, and its actions are cleared afterwards, so each
         // queued action runs at most once.
         _sealed = true;
         foreach( var action in _actions ) {
            action( builder, configuration );
         }
         _actions.Clear();
      }

      public override string ToString()
         => nameof( InferenceHttpLoggingBuilder );

      private readonly List<Action<Microsoft.Extensions.DependencyInjection.IHttpClientBuilder, Internal.SdkHttpConfiguration>>
         _actions = [];

      private bool
         _sealed;
   }

   /// <summary>
   /// Blocks every runtime HTTP configuration type instead of falling through to public-property
   /// serialization.
   /// </summary>
   public sealed class InferenceHttpConfigurationJsonConverterFactory
      : System.Text.Json.Serialization.JsonConverterFactory
   {
      /// <summary>
      /// Matches exactly these two types; both are sealed, so no derived type can reach the
      /// factory.
      /// </summary>
      public override bool CanConvert( Type typeToConvert )
         => typeToConvert == typeof( InferenceHttpPipelineOptions ) || typeToConvert == typeof( InferenceHttpLoggingBuilder );

      public override System.Text.Json.Serialization.JsonConverter CreateConverter(
         Type typeToConvert,
         System.Text.Json.JsonSerializerOptions options )
      {
         if( typeToConvert == typeof( InferenceHttpPipelineOptions ) ) {
            return new RuntimeRefusalConverter<InferenceHttpPipelineOptions>();
         }
         if( typeToConvert == typeof( InferenceHttpLoggingBuilder ) ) {
            return new RuntimeRefusalConverter<InferenceHttpLoggingBuilder>();
         }
         // Reached only if a caller bypasses CanConvert with some other type.
         throw new NotSupportedException( "Only the two HTTP runtime configuration types use this converter factory." );
      }

      private sealed class RuntimeRefusalConverter<T>
         : System.Text.Json.Serialization.JsonConverter<T>
         where T : class
      {
         /// <summary>
         /// Setting HandleNull to true makes the serializer pass null values and null tokens to
         /// Read and Write instead of handling them itself.
         /// </summary>
         public override bool HandleNull
            => true;

         public override T Read(
            ref System.Text.Json.Utf8JsonReader reader,
            Type typeToConvert,
            System.Text.Json.JsonSerializerOptions options )
         {
            // A JSON null deserializes to null; any other token, for example {} or a string,
            // throws.
            if( reader.TokenType != System.Text.Json.JsonTokenType.Null ) {
               throw new NotSupportedException( "HTTP runtime configuration is not portable data." );
            }
            return null!;
         }

         public override void Write(
            System.Text.Json.Utf8JsonWriter writer,
            T value,
            System.Text.Json.JsonSerializerOptions options )
         {
            // Null is written as JSON null; any live instance throws, so configuration objects
            // never leave the process as JSON.
            if( value is null ) {
               writer.WriteNullValue();
            }
            else {
               throw new NotSupportedException( "HTTP runtime configuration is not portable data." );
            }
         }
      }
   }
}
