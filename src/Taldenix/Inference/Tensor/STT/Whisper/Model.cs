/*
 * Defines two internal interfaces: a loader that builds a whisper model from a pack definition,
 * lease, backend and GPU device, and the loaded model, which transcribes float samples and is
 * released through asynchronous disposal.
 */
using System;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Taldenix.Inference.Common;
using Taldenix.Inference.Tensor.Common;
using NAudio.Dsp;
using Whisper.net;
using Whisper.net.LibraryLoader;
namespace Taldenix.Inference.Tensor.STT.Whisper;

/// <summary>Internal whisper model abstraction (test seam).</summary>
internal interface IWhisperModel : IAsyncDisposable
{
   WhisperModelMetadata Metadata { get; }
   TensorBackendKind Backend { get; }
   /// <summary>
   /// Language and translate are passed on each call rather than fixed when the model is loaded.
   /// </summary>
   Task<WhisperTranscript> TranscribeAsync(float[] samples, string language, bool translate, CancellationToken token);
}

/// <summary>Internal loader abstraction (test seam).</summary>
internal interface IWhisperLoader
{
   Task<IWhisperModel> LoadAsync(TensorModelPackDefinition definition, TensorModelPackLease lease, TensorBackendKind backend, int gpuDevice, CancellationToken token);
}
