/*
 * An IOException subtype with a message and optional inner cause, so IOException handlers also
 * catch it.
 */
using Taldenix.Inference.Common.Media;
using Taldenix.Search.Contracts;
namespace Taldenix.Search.Platform;
public sealed class EngineUnavailableException:IOException
{public EngineUnavailableException(string message,Exception? innerException=null):base(message,innerException){}}
