using System.IO;
using System.Security.Cryptography;
using Taldenix.Agent.Host.Core;
using SecureStore;

namespace Taldenix.Agent.Host.Desktop;

/// <summary>
/// Opens the headless settings root's credential store: a 256-bit key sits beside an
/// encrypted file store in a directory only this user can enter, so the sealed secrets
/// survive restarts under the same per-user confidentiality the platform keychains give
/// a desktop session, leaving only the machine administrator to whom such service hosts
/// answer.
/// </summary>
internal static class HeadlessCredentials
{
	/// <summary>
	/// A 32-byte key, the 256-bit key size AES-GCM is given here; any other stored length is
	/// rejected when read.
	/// </summary>
	private const int KeyLength = 32;

	private const UnixFileMode FolderMode = UnixFileMode.UserRead
		| UnixFileMode.UserWrite
		| UnixFileMode.UserExecute;

	private const UnixFileMode KeyMode = UnixFileMode.UserRead
		| UnixFileMode.UserWrite;

	internal static ICredentialStore Create(string settingsHome)
	{
		var folder = Path.Combine(settingsHome, "headless");

		Directory.CreateDirectory(folder);
		// Applied even when the folder already exists, so an existing directory is narrowed to
		// owner-only access.
		FileModes.Current.Write(folder, FolderMode);

		var key = ReadOrCreateKey(Path.Combine(folder, "credential.key"));

		try
		{
			// The key is zeroed in the finally block after construction, whether construction
			// succeeds or throws.
			return new EncryptedFileCredentialStore(
				new AesGcmSecretProtector(key),
				Path.Combine(folder, "credentials"));
		}
		finally
		{
			CryptographicOperations.ZeroMemory(key);
		}
	}

	private static byte[] ReadOrCreateKey(string path)
	{
		if (!File.Exists(path))
		{
			var fresh = RandomNumberGenerator.GetBytes(KeyLength);

			try
			{
				// CreateNew fails if the file exists, so two processes racing here never overwrite
				// each other's key.
				using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
				// Narrowed before any key byte is written, so the key is never on disk under wider
				// permissions.
				FileModes.Current.Write(path, KeyMode);
				stream.Write(fresh);
				stream.Flush(flushToDisk: true);

				return fresh;
			}
			catch (IOException) when (File.Exists(path))
			{
				// Another process generated the key first; its key stands.
				CryptographicOperations.ZeroMemory(fresh);
			}
		}

		var key = File.ReadAllBytes(path);

		// A truncated or foreign file fails loudly instead of producing a store that cannot open
		// existing secrets.
		if (key.Length != KeyLength)
		{
			throw new InvalidDataException(
				$"The headless credential key {path} is {key.Length} bytes; it must be {KeyLength}.");
		}

		return key;
	}
}
