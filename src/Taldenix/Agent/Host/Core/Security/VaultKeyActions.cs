using System.Security.Cryptography;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Encryption;
using Taldenix.OAuthBroker.Client;

using Serilog;

namespace Taldenix.Agent.Host.Core.Security;

// The side of the vault work that needs the broker account: handing the key to the broker,
// handing one back over the key file, and saving the key. Kept apart so the vault settings
// page compiles on a host without a key to move, and so the unlock window can reuse the
// same hand-back.
// @param vault The vault file and its install rule.
// @param conversion The transfer both directions run over.
// @param broker The broker account the requests are signed in to.
// @param restart Clean stop and relaunch, so the transfer starts with nothing reading the
//                plaintext stores.
// @param logger Diagnostics sink.
// @param time Clock for the key export.
public sealed class VaultKeyActions
{
    private readonly VaultSecurityManager vault;
    private readonly VaultConversion conversion;
    private readonly BrokerAccount broker;
    private readonly IApplicationRestart restart;
    private readonly TimeProvider time;
    private readonly ILogger logger;

    public VaultKeyActions(
        VaultSecurityManager vault,
        VaultConversion conversion,
        BrokerAccount broker,
        IApplicationRestart restart,
        ILogger logger,
        TimeProvider time)
    {
        this.vault = vault;
        this.conversion = conversion;
        this.broker = broker;
        this.restart = restart;
        this.time = time;
        this.logger = logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Taldenix.Agent.Host.Vault");
    }

    // Counts the copies conversion could not remove, so the page can say how many.
    // @param cancellationToken Cancels the walk.
    // @returns The copies and their bytes.
    public Task<(int Count, long Bytes)> MeasureLeftoversAsync(CancellationToken cancellationToken = default)
    {
        return this.conversion.MeasureLeftoversAsync(cancellationToken);
    }

    // Saves the key to a file the user chooses, in the same format as the key file from a
    // first run. The copy is written atomically and then read back, so a choice that fails
    // late never leaves a half file there and the user still holds a key.
    // @param path Where to write the key.
    // @param cancellationToken Cancels the read back.
    public async Task ExportKeyFileAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // The export carries the key in plaintext, so the buffer is zeroed in the finally whether
        // parsing or writing fails.
        byte[] content = this.vault.ExportKeyFile(this.time.GetUtcNow());
        string expected;
        try
        {
            // The fingerprint is taken from the bytes about to be written, so the read back
            // compares like with like.
            using (VaultKey parsed = RecoveryKeyFile.Parse(content))
            {
                expected = parsed.Fingerprint;
            }

            await AtomicFile.WriteAsync(
                    path,
                    content,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite,
                    overwrite: true,
                    beforeCommit: null,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(content);
        }

        using VaultKey check = RecoveryKeyFile.Parse(await File.ReadAllBytesAsync(path, cancellationToken)
            .ConfigureAwait(false));
        if (check.Fingerprint != expected)
        {
            throw new InvalidDataException("The saved key file does not read back as the same key. Save it again.");
        }

        this.logger.Information("The encryption key was exported to a file the user chose");
    }

    // Gives the key to the broker of the signed-in account, under an explicit click. The key
    // comes from this device or from a file the user chose. The recovery secret on it is the
    // only way in once the account is gone, so the result decides the message the page
    // shows: an identical copy already there is a success, a different one is not written.
    // @param providerId Sign-in provider to reauthenticate with.
    // @param keyFile Where to read the key from, the file this machine holds when null.
    // @param cancellationToken Cancels the requests.
    // @returns What the broker holds after the offer.
    public async Task<StoreKeyResult> StoreKeyAsync(
        string providerId,
        string? keyFile = null,
        CancellationToken cancellationToken = default)
    {
        using VaultKey key = keyFile is null
            ? this.vault.CopyRoot()
            : RecoveryKeyFile.Parse(await File.ReadAllBytesAsync(keyFile, cancellationToken).ConfigureAwait(false));
        Uri url = await this.broker.GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        AuthTokenResponse response = await this.broker.SignInForPurposeAsync(url, providerId, "store", cancellationToken)
            .ConfigureAwait(false);
        string? session = response.BrokerSession;
        // No session means the account cannot act; pending approval gets its own message, any
        // other status reads as disabled.
        if (session is null)
        {
            throw new InvalidOperationException(
                response.AccountStatus == AccountStatus.Pending
                    ? "Your broker account waits for the operator's approval."
                    : "Your broker account is disabled.");
        }

        // Raw key material is copied into a 32 byte buffer only for the request and zeroed in the
        // finally on every path.
        byte[] root = new byte[32];
        try
        {
            key.CopyTo(root);
            BrokerClient client = await this.broker.ClientAsync(url, cancellationToken).ConfigureAwait(false);
            StoreKeyResponse stored = await client.StoreKeyAsync(
                    session,
                    new StoreKeyRequest(System.Convert.ToBase64String(root), key.KeyVersion, key.Fingerprint),
                    cancellationToken)
                .ConfigureAwait(false);
            // Any answer but "stored" counts as an identical copy already present, since a
            // different copy arrives as the key_conflict error.
            StoreKeyResult result = string.Equals(stored.Result, "stored", StringComparison.Ordinal)
                ? StoreKeyResult.Stored
                : StoreKeyResult.Unchanged;
            this.logger.Information("Storing the key on {Broker} returned {StoreKeyResult}", url.Host, result);
            return result;
        }
        catch (BrokerException error) when (error.Error == "key_conflict")
        {
            this.logger.Warning("{Broker} keeps a different key for the account; nothing changed", url.Host);
            return StoreKeyResult.Conflict;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(root);
        }
    }

    // Asks for encryption. Nothing changes until the next start, which runs the transfer
    // and asks the broker for the key; until then storage stays plaintext and closes
    // nothing.
    // @param cancellationToken Cancels the broker address read.
    public Task RequestEncryptionAsync(CancellationToken cancellationToken = default)
    {
        return this.RequestAsync(VaultRequest.Encrypt, cancellationToken);
    }

    // Asks to turn everything off again. A device storing a plaintext copy of the key a
    // broker still holds keeps it: under a disable secret nothing decrypts the copy, so
    // both go at the start.
    // @param cancellationToken Cancels the broker address read.
    public Task RequestSecurityOffAsync(CancellationToken cancellationToken = default)
    {
        return this.RequestAsync(VaultRequest.Disable, cancellationToken);
    }

    // Takes the request back before the next start consumes it.
    // @param cancellationToken Cancels the save.
    public Task CancelRequestAsync(CancellationToken cancellationToken = default)
    {
        return this.vault.SetRequestAsync(null, cancellationToken);
    }

    private async Task RequestAsync(VaultRequest request, CancellationToken cancellationToken)
    {
        Uri url = await this.broker.GetBrokerUrlAsync(cancellationToken).ConfigureAwait(false);
        // The broker address is saved before the request, so the next start knows which broker to
        // ask for the key.
        await this.vault.SetLastBrokerAsync(url, cancellationToken).ConfigureAwait(false);
        await this.vault.SetRequestAsync(request, cancellationToken).ConfigureAwait(false);
        // The restart comes last, after both saves, so the next start finds the request to act on.
        this.restart.RestartOrderly(request == VaultRequest.Encrypt
            ? "Encrypt private storage"
            : "Turn off encryption");
    }
}
