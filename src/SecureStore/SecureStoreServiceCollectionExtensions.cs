using Microsoft.Extensions.DependencyInjection;

namespace SecureStore;

/// <summary>Registers the running platform's credential store.</summary>
public static class SecureStoreServiceCollectionExtensions
{
    /// <summary>Adds <see cref="ICredentialStore"/> as a singleton built by <see cref="CredentialStoreFactory"/>.</summary>
    public static IServiceCollection AddSecureStore(this IServiceCollection services, Action<SecureStoreOptions> configure)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configure);
        var options = new SecureStoreOptions();
        configure(options);
        options.Validate();
        services.AddSingleton(options);
        services.AddSingleton<ICredentialStore>(_ => CredentialStoreFactory.Create(options));
        return services;
    }
}
