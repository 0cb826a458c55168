/*
 * Runs an external decoder with a list of arguments. It streams optional input to stdin while
 * reading stdout into memory and stderr into a string at the same time, and returns stdout only on
 * exit code zero. Cancellation and any pipe failure kill the whole process tree. Failures come
 * back as IOException carrying the last stderr line, while an OS launch failure becomes
 * EngineUnavailableException.
 */
using System.Diagnostics;
using Taldenix.Search.Platform;

namespace Taldenix.Search.Service.Processing.Engines.Ffmpeg;

/// <summary>Runs an FFmpeg process that streams input and collects its output.</summary>
internal static class FfmpegProcess
{
   /// <summary>Runs <paramref name="executable" /> and returns its stdout.</summary>
   internal static async Task<byte[]> RunAsync(string executable, IEnumerable<string> arguments, Stream? input, CancellationToken token)
   {
      token.ThrowIfCancellationRequested();
      ProcessStartInfo start = new(executable)
      {
         UseShellExecute = false,
         RedirectStandardInput = true,
         RedirectStandardOutput = true,
         RedirectStandardError = true,
         CreateNoWindow = true,
      };
      // Each argument goes in as a separate entry, so spaces or quotes inside it need no escaping.
      foreach (string argument in arguments)
      {
         start.ArgumentList.Add(argument);
      }
      Process process;
      try
      {
         process = Process.Start(start) ?? throw new IOException("The stored media could not be decoded.");
      }
      catch (System.ComponentModel.Win32Exception exception)
      {
         // A Win32Exception at launch, such as an executable that cannot be started, means the
         // engine is unavailable rather than a decode failure.
         throw new EngineUnavailableException("Local media processing is unavailable on this operating system.", exception);
      }
      using (process)
      using (CancellationTokenRegistration registration = token.Register(() =>
      {
         // Kill errors are ignored because the process may already have exited.
         try { process.Kill(entireProcessTree: true); }
         catch (InvalidOperationException) { }
         catch (System.ComponentModel.Win32Exception) { }
      }))
      using (MemoryStream output = new())
      {
         // All four tasks start before any await so the pipes drain together. Awaiting them one at
         // a time could stall once a pipe buffer fills.
         Task write = WriteAsync();
         Task read = process.StandardOutput.BaseStream.CopyToAsync(output);
         Task<string> error = process.StandardError.ReadToEndAsync();
         Task exit = process.WaitForExitAsync();
         try
         {
            await Task.WhenAll(write, read, error, exit).ConfigureAwait(false);
         }
         catch (Exception failed)
         {
            // The process is killed and the tasks are awaited again so none outlive the disposed
            // process. IO and cancellation errors from them are dropped.
            try { process.Kill(entireProcessTree: true); }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            try { await Task.WhenAll(write, read, error, exit).ConfigureAwait(false); }
            catch (Exception abandoned) when (abandoned is IOException || abandoned is OperationCanceledException) { }
            // A cancelled token takes precedence, so callers see cancellation rather than a
            // wrapped decode error.
            token.ThrowIfCancellationRequested();
            throw new IOException("The stored media could not be decoded: " + failed.Message, failed);
         }
         token.ThrowIfCancellationRequested();
         // For example, exit code 1 with stderr ending in "Invalid data" gives "...exited with
         // code 1: Invalid data".
         return process.ExitCode == 0 ? output.ToArray() : throw new IOException($"The stored media could not be decoded: FFmpeg exited with code {process.ExitCode}{ErrorText(error.Result)}");

         async Task WriteAsync()
         {
            try
            {
               if (input is not null)
               {
                  await input.CopyToAsync(process.StandardInput.BaseStream, token).ConfigureAwait(false);
               }
            }
            catch
            {
               // Killing the process on a write failure also ends the read and exit tasks, so
               // WhenAll can finish.
               try { process.Kill(entireProcessTree: true); }
               catch (InvalidOperationException) { }
               catch (System.ComponentModel.Win32Exception) { }
               throw;
            }
            finally
            {
               // Stdin is closed in every case to signal end of input; otherwise the process could
               // wait forever for more data.
               process.StandardInput.Close();
            }
         }
      }
   }

   internal static string ErrorText(string text)
   {
      // Only the last nonempty trimmed stderr line is kept, cut to 300 characters. Empty stderr
      // yields just a period to end the message.
      string? lastLine = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
      return string.IsNullOrEmpty(lastLine) ? "." : ": " + (lastLine.Length <= 300 ? lastLine : lastLine[..300]);
   }
}
