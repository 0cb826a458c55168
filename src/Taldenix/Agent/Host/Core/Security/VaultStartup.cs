using System.Security.Cryptography;
using Taldenix.Agent.Host.Core.OAuth;
using Taldenix.Agent.Host.Core.Settings;
using Taldenix.Encryption;
using Taldenix.OAuthBroker.Client;
using Serilog;

namespace Taldenix.Agent.Host.Core.Security;

/// <summary>
/// Opens the vault before the core starts anything else. Enabling encryption, turning it off, and supplying
/// the key to resume an interrupted conversion all run here, through screens rather than a blocking
/// terminal.
/// </summary>
public sealed class VaultStartup : IChangeNotifier, IDisposable
{
	private const string DefaultBrokerUrl = "https://broker.example";

	private readonly VaultSecurityManager vault;
	private readonly VaultConversion conversion;
	private readonly BrokerAccount broker;
	private readonly IFilePicker files;
	private readonly TimeProvider time;
	private readonly ChangeSignal changes;
	private readonly TaskCompletionSource opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
	private readonly SemaphoreSlim busy = new(1, 1);
	private readonly ILogger logger;
	private VaultStartupView view;
	private VaultKey? createdKey;

	/// <param name="logger">Its own source, so every event of the vault screens can be filtered as a set.</param>
	public VaultStartup(VaultSecurityManager vault, VaultConversion conversion, BrokerAccount broker,
		IFilePicker files, ILogger logger, TimeProvider time)
	{
		this.vault = vault;
		this.conversion = conversion;
		this.broker = broker;
		this.files = files;
		this.time = time;
		changes = new ChangeSignal("VaultStartup", logger);
		this.logger = logger.ForContext(Serilog.Core.Constants.SourceContextPropertyName, "Taldenix.Agent.Host.Vault");
		view = new VaultStartupView(VaultStartupStage.None, DefaultBrokerUrl,
			System.Array.Empty<IdentityProviderInfo>(), false, null, null, false);
	}

	public void Dispose()
	{
		// A key that was created but never saved is disposed here.
		createdKey?.Dispose();
		createdKey = null;
		busy.Dispose();
	}

	public VaultStartupView View => view;

	/// <inheritdoc/>
	public ValueTask<IAsyncDisposable> SubscribeChangesAsync(Func<CancellationToken, ValueTask> callback, CancellationToken cancellationToken = default)
		=> changes.SubscribeAsync(callback, cancellationToken);

	/// <summary>
	/// Returns once the vault can be opened: at once when nothing is waiting and nothing can be enrolled,
	/// after it is open otherwise.
	/// </summary>
	public async Task RunAsync(CancellationToken cancellationToken)
	{
		vault.Initialize();
		var record = vault.Record;
		// A pending Encrypt or Disable request takes precedence over the need for a key. A vault
		// left in DecryptingPlugins is finished through the Decrypt screen.
		var stage = record switch
		{
			{ Request: VaultRequest.Encrypt } => VaultStartupStage.Encrypt,
			{ Request: VaultRequest.Disable } => VaultStartupStage.Decrypt,
			{ State: VaultStorageState.DecryptingPlugins } => VaultStartupStage.Decrypt,
			{ RequiresKey: true } => VaultStartupStage.Unlock,
			_ => VaultStartupStage.None,
		};
		if (stage == VaultStartupStage.None)
		{
			return;
		}
		// A stored URL that cannot be parsed falls back to the default broker. A trailing slash is
		// removed so the URL compares equal to the view's BrokerUrl.
		var url = CoreSettings.ParseBrokerUrl(record!.LastBrokerUrl)?.AbsoluteUri.TrimEnd('/') ?? DefaultBrokerUrl;
		logger.Information("Startup waits for the vault: {VaultStage}", stage);
		// Turning encryption off is offered only when the vault is already enrolled.
		Publish(view with { Stage = stage, BrokerUrl = url, CanTurnOff = record.State == VaultStorageState.Enrolled });
		// This call is not awaited, so the screen is shown while the providers load.
		// LoadProvidersAsync catches its own broker and network errors.
		LoadProvidersAsync(url, cancellationToken);
		await opened.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Points unlocking and enrolling at another broker, for deployments whose key sits at their own broker
	/// or under another identity provider.
	/// </summary>
	public async Task SetBrokerAsync(string url, CancellationToken cancellationToken = default)
	{
		var uri = CoreSettings.ParseBrokerUrl(url);
		if (uri is null)
		{
			Publish(view with { Error = $"Enter the broker's HTTPS address, such as {DefaultBrokerUrl}." });
			return;
		}
		var normalized = uri.AbsoluteUri.TrimEnd('/');
		// Providers from the previous broker are cleared right away, so the user cannot pick one
		// that belongs to another broker.
		Publish(view with { BrokerUrl = normalized, Providers = Array.Empty<IdentityProviderInfo>(), Error = null });
		await LoadProvidersAsync(normalized, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Signs in with a provider's page, reads the key, and opens.</summary>
	public Task UnlockAsync(string providerId, CancellationToken cancellationToken = default)
		=> RunActionAsync(VaultStartupStage.Unlock, async token =>
		   {
			   using var key = await ReleaseKeyAsync(providerId, "unlock", token).ConfigureAwait(false);
			   vault.Unlock(key);
			   await vault.SetLastBrokerAsync(Broker, token).ConfigureAwait(false);
			   await ResumeOrOpenAsync(token).ConfigureAwait(false);
		   }, cancellationToken);

	/// <summary>
	/// Creates a key, holds it in memory, and leaves the confirmation screen. The key is written down
	/// before any plaintext moves.
	/// </summary>
	public Task CreateKeyAsync(string providerId, CancellationToken cancellationToken = default)
		=> RunActionAsync(VaultStartupStage.Encrypt, async token =>
		{
			// This key is not wrapped in using, because it has to outlive this action until it has
			// been saved. Ownership moves to createdKey.
			var key = await ReleaseKeyAsync(providerId, "create", token).ConfigureAwait(false);
			// A key from an earlier sign-in is dropped so that only one key is held in memory.
			createdKey?.Dispose();
			createdKey = key;
			await vault.SetLastBrokerAsync(Broker, token).ConfigureAwait(false);
			Publish(view with { Stage = VaultStartupStage.SaveKey, Error = null });
		}, cancellationToken);

	/// <summary>
	/// Writes the key to a file the user chooses, reads it back, and only then moves plaintext into it.
	/// Cancelling the picker keeps the key and moves nothing.
	/// </summary>
	public Task SaveKeyAndEncryptAsync(CancellationToken cancellationToken = default)
		=> RunActionAsync(VaultStartupStage.SaveKey, async token =>
		{
			var key = createdKey ?? throw new InvalidOperationException("No key is held. Sign in first.");
			var path = await files.PickSaveAsync("Save your Taldenix key", "taldenix.agentds-key").ConfigureAwait(false);
			if (path is null)
			{
				// Encryption cannot start without a saved copy, and nothing has moved.
				Publish(view with { Error = "Save your key to continue. Encryption has not started." });
				return;
			}
			var content = RecoveryKeyFile.Serialize(key, time.GetUtcNow());
			try
			{
				await AtomicFile.WriteAsync(path, content, UnixFileMode.UserWrite | UnixFileMode.UserRead,
					true, null, token).ConfigureAwait(false);
			}
			finally
			{
				// The serialized key bytes are wiped even when the write throws.
				CryptographicOperations.ZeroMemory(content);
			}
			// What was written gets read back and compared before a single file of plaintext has moved: a key
			// that was never saved would lock the vault for good.
			using var readBack = RecoveryKeyFile.Parse(await File.ReadAllBytesAsync(path, token).ConfigureAwait(false));
			if (readBack.Fingerprint != key.Fingerprint)
			{
				throw new InvalidDataException("The saved key file does not read back as the same key. Save it again.");
			}
			logger.Information("The key file was saved and read back; encryption starts");
			// The field is cleared only after the conversion succeeds. If the conversion fails,
			// the key stays held, so the user can retry or cancel without signing in again.
			await ConvertAsync(progress => conversion.EncryptAsync(key, progress, token)).ConfigureAwait(false);
			createdKey = null;
			key.Dispose();
		}, cancellationToken);

	/// <summary>Reads the stored key from the provider's page and turns encryption off.</summary>
	public Task DecryptWithBrokerAsync(string providerId, CancellationToken cancellationToken = default)
		=> RunActionAsync(VaultStartupStage.Decrypt, async token =>
		   {
			   using var key = await ReleaseKeyAsync(providerId, "unlock", token).ConfigureAwait(false);
			   await vault.SetLastBrokerAsync(Broker, token).ConfigureAwait(false);
			   await DecryptAsync(key, token).ConfigureAwait(false);
		   }, cancellationToken);

	/// <summary>Turns encryption off with a key file the user chooses.</summary>
	public Task DecryptWithKeyFileAsync(CancellationToken cancellationToken = default)
		=> RunActionAsync(VaultStartupStage.Decrypt, async token =>
		{
			var chosen = await files.PickFilesAsync("Choose your Taldenix key file").ConfigureAwait(false);
			if (chosen.Count == 0)
			{
				return;
			}
			if (chosen.Count != 1)
			{
				throw new InvalidDataException("Choose one key file.");
			}
			using var key = RecoveryKeyFile.Parse(await File.ReadAllBytesAsync(chosen[0], token).ConfigureAwait(false));
			await DecryptAsync(key, token).ConfigureAwait(false);
		}, cancellationToken);

	/// <summary>
	/// Continues the interrupted conversion.
	/// </summary>
	public Task RetryAsync(CancellationToken cancellationToken = default)
		=> RunActionAsync(VaultStartupStage.Converting, token => ResumeOrOpenAsync(token), cancellationToken);

	/// <summary>
	/// Turns encryption off instead of unlocking, from the unlock screen of an enrolled vault. Switching
	/// writes nothing.
	/// </summary>
	public void ChooseTurnOff()
	{
		if (view.Stage == VaultStartupStage.Unlock && view.CanTurnOff)
		{
			Publish(view with { Stage = VaultStartupStage.Decrypt, Error = null });
		}
	}

	/// <summary>
	/// Stops waiting: drops a held key and the vault's pending request, then asks for the key again where
	/// the vault still needs one, or opens.
	/// </summary>
	public Task CancelAsync(CancellationToken cancellationToken = default)
		=> RunActionAsync(null, async token =>
		{
			createdKey?.Dispose();
			createdKey = null;
			await vault.SetRequestAsync(null, token).ConfigureAwait(false);
			// Once the request is dropped, a vault that still needs a key returns to Unlock.
			// Otherwise startup simply continues.
			if (vault.Record.RequiresKey && !vault.IsOpen)
			{
				Publish(view with { Stage = VaultStartupStage.Unlock, Error = null });
			}
			else
			{
				Open();
			}
		}, cancellationToken);

	private Uri Broker => CoreSettings.ParseBrokerUrl(view.BrokerUrl) ?? new Uri(DefaultBrokerUrl);

	/// <summary>
	/// Signs in to release the key. The returned key is the caller's to dispose once it is done with it.
	/// </summary>
	private async Task<VaultKey> ReleaseKeyAsync(string providerId, string purpose, CancellationToken cancellationToken)
	{
		var url = Broker;
		// Held while the sign-in page is open.
		vault.SetAuthenticating(true);
		try
		{
			var tokens = await broker.SignInForPurposeAsync(url, providerId, purpose, cancellationToken).ConfigureAwait(false);
			// A missing session means the broker did not grant access. Pending gets its own
			// message; any other status is reported as disabled.
			if (tokens.BrokerSession is null)
			{
				// A pending or disabled account is a broker decision, not a code fault.
				throw new VaultStartupException(tokens.AccountStatus == AccountStatus.Pending
					? "Your broker account waits for the operator's approval. Ask them to approve it, then sign in again."
					: "Your broker account is disabled.");
			}
			var client = await broker.ClientAsync(url, cancellationToken).ConfigureAwait(false);
			var response = purpose == "create"
				? await client.CreateKeyAsync(tokens.BrokerSession, cancellationToken).ConfigureAwait(false)
				: await client.UnlockKeyAsync(tokens.BrokerSession, cancellationToken).ConfigureAwait(false);
			var raw = Convert.FromBase64String(response.RootKey);
			try
			{
				var key = VaultKey.FromBytes(raw, response.KeyVersion);
				// A key whose fingerprint differs from the broker's is rejected before anything
				// uses it, so nothing gets converted under a damaged key.
				if (key.Fingerprint != response.Fingerprint)
				{
					key.Dispose();
					throw new VaultStartupException("The broker returned a damaged key. Nothing was changed.");
				}
				return key;
			}
			finally
			{
				// The decoded key bytes are wiped whether the key is returned or rejected.
				// VaultKey is built from them, and the rest of this method never uses them again.
				CryptographicOperations.ZeroMemory(raw);
			}
		}
		catch (BrokerException error) when (error.Error == "no_key")
		{
			throw new VaultStartupException($"{url.Host} holds no key for this account. Choose the broker or account that holds your key.");
		}
		finally
		{
			vault.SetAuthenticating(false);
		}
	}

	private async Task DecryptAsync(VaultKey key, CancellationToken cancellationToken)
	{
		// There is no encrypted data left to convert, so unlocking is what opens the folder.
		if (vault.Record.State == VaultStorageState.DecryptingPlugins)
		{
			vault.Unlock(key);
			Open();
			return;
		}
		await ConvertAsync(progress => conversion.DecryptAsync(key, progress, cancellationToken)).ConfigureAwait(false);
	}

	/// <summary>
	/// Only an interrupted Encrypting or Decrypting state resumes. Any other state opens directly.
	/// </summary>
	private async Task ResumeOrOpenAsync(CancellationToken cancellationToken)
	{
		switch (vault.Record.State)
		{
			case VaultStorageState.Encrypting or VaultStorageState.Decrypting:
				await ConvertAsync(progress => conversion.ResumeAsync(progress, cancellationToken)).ConfigureAwait(false);
				break;
			default:
				Open();
				break;
		}
	}

	private async Task ConvertAsync(Func<IProgress<VaultConversionProgress>, Task> run)
	{
		// Any old progress is cleared, so the new conversion does not start by showing the
		// previous run's figures.
		Publish(view with { Stage = VaultStartupStage.Converting, Error = null, Progress = null });
		await run(new Progress(this)).ConfigureAwait(false);
		Open();
	}

	private void Open()
	{
		Publish(view with { Stage = VaultStartupStage.None, Busy = false, Error = null, Progress = null });
		// TrySetResult is used because Open can be reached more than once, for example after a
		// retry. Only the first call releases RunAsync.
		opened.TrySetResult();
	}

	/// <summary>
	/// A call made from a stage other than the one given is dropped, so a stale button cannot act
	/// on a later screen. A null stage means any waiting screen except Converting.
	/// </summary>
	private async Task RunActionAsync(VaultStartupStage? stage, Func<CancellationToken, Task> action, CancellationToken cancellationToken)
	{
		if (!await busy.WaitAsync(0, cancellationToken).ConfigureAwait(false))
		{
			return;
		}
		var before = view.Stage;
		// For example, CancelAsync during Converting, or after the vault has opened, does nothing.
		if (stage is null ? before is VaultStartupStage.None or VaultStartupStage.Converting : before != stage)
		{
			busy.Release();
			return;
		}
		Publish(view with { Busy = true, Error = null });
		try
		{
			await action(cancellationToken).ConfigureAwait(false);
		}
		catch (Exception error) when (error is not OperationCanceledException)
		{
			logger.Error(error, "The vault startup step {VaultStage} failed", before);
			// A failed conversion on an unlocked vault is resumed from the conversion screen.
			var converting = vault.Record.State is VaultStorageState.Encrypting or VaultStorageState.Decrypting
				&& vault.State != VaultSecurityState.Locked;
			Publish(view with { Stage = converting ? VaultStartupStage.Converting : before, Error = Describe(error) });
		}
		finally
		{
			Publish(view with { Busy = false });
			busy.Release();
		}
	}

	private async Task LoadProvidersAsync(string url, CancellationToken cancellationToken)
	{
		try
		{
			var providers = await broker.GetIdentityProvidersAsync(new Uri(url), cancellationToken).ConfigureAwait(false);
			// The result is published only if the broker has not changed in the meantime.
			// Otherwise a slow reply from an old broker would overwrite the current list or error.
			if (view.BrokerUrl == url)
			{
				Publish(view with { Providers = providers.Providers });
			}
		}
		catch (Exception error) when (error is BrokerException or HttpRequestException or TaskCanceledException)
		{
			var cause = ExceptionLogText.Cause(error);
			logger.Warning("The identity providers of {Broker} could not be read {Cause}", url, cause);
			if (view.BrokerUrl == url)
			{
				Publish(view with { Error = $"Check the address and your connection. Reading the sign-in choices of {new Uri(url).Host} failed {cause}" });
			}
		}
	}

	/// <summary>
	/// Turns a failed step into words a user can act on.
	/// </summary>
	private static string Describe(Exception error) => error switch
	{
		VaultStartupException or VaultKeyMismatchException or InvalidDataException => error.Message,
		BrokerException { Error: "account_pending" } => "Your broker account waits for the operator's approval.",
		BrokerException { Error: "account_disabled" } => "Your broker account is disabled.",
		BrokerException denial => $"The broker refused the sign-in ({denial.Error}).",
		EncryptionException decline => $"The key does not open your data ({decline.Failure}). Nothing was changed.",
		_ => "The step failed " + ExceptionLogText.Cause(error),
	};

	private void Publish(VaultStartupView next)
	{
		view = next;
		changes.Send();
	}

	private sealed class Progress(VaultStartup owner) : IProgress<VaultConversionProgress>
	{
		public void Report(VaultConversionProgress value) => owner.Publish(owner.view with { Progress = value });
	}
}

/// <summary>A wrong key or a denied provider, said in words a user can act on.</summary>
public sealed class VaultStartupException(string message) : Exception(message);
