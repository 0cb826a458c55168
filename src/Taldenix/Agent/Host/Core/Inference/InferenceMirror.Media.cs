/*
 * Converts media sources between the library InferenceMediaSource family and the Sdk.Inference
 * equivalents, with one ToSdk/ToLibrary pair per concrete kind. The two dispatchers over the base
 * types pick a concrete overload by runtime type. The file and resource overloads recurse into the
 * nested reference conversions. Each concrete ToLibrary overload hands the SDK object's
 * ExtensionData to RejectUnmapped before copying the known properties; the ToSdk overloads have no
 * such step.
 */
using Taldenix.Inference.Common.Media;

namespace Taldenix.Agent.Host.Core.Inference;

internal static partial class InferenceMirror
{
    internal static Sdk.Inference.BinaryMediaSource ToSdk(BinaryMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.BinaryMediaSource(value.ContentType, value.Data, value.FileName);
    }

    internal static BinaryMediaSource ToLibrary(Sdk.Inference.BinaryMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // ExtensionData is never carried into the library object; it goes to RejectUnmapped with
        // the SDK type name before any field is read.
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.BinaryMediaSource));
        return new BinaryMediaSource(value.ContentType, value.Data, value.FileName);
    }

    internal static Sdk.Inference.FileMediaSource ToSdk(FileMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // File is converted by the nested overload rather than assigned, so a null File raises
        // ArgumentNullException from that inner call.
        return new Sdk.Inference.FileMediaSource(ToSdk(value.File));
    }

    internal static FileMediaSource ToLibrary(Sdk.Inference.FileMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.FileMediaSource));
        return new FileMediaSource(ToLibrary(value.File));
    }

    internal static Sdk.Inference.InferenceMediaSource ToSdk(InferenceMediaSource value)
    {
        // The first matching arm wins, so a library subclass of one of the four named classes maps
        // as that class. Any other kind is wrapped by ToSdkUnrecognized as the SDK unrecognized
        // type.
        return value switch
        {
            BinaryMediaSource binary => ToSdk(binary),
            FileMediaSource file => ToSdk(file),
            ResourceMediaSource resource => ToSdk(resource),
            UrlMediaSource url => ToSdk(url),
            _ => ToSdkUnrecognized<Sdk.Inference.InferenceMediaSourceUnrecognized>(value)
        };
    }

    internal static InferenceMediaSource ToLibrary(Sdk.Inference.InferenceMediaSource value)
    {
        // An SDK unrecognized wrapper hands its Type and Content to ToLibraryUnrecognized. Any
        // other SDK subtype not listed here throws InferenceContractException carrying its runtime
        // class name.
        return value switch
        {
            Sdk.Inference.BinaryMediaSource binary => ToLibrary(binary),
            Sdk.Inference.FileMediaSource file => ToLibrary(file),
            Sdk.Inference.ResourceMediaSource resource => ToLibrary(resource),
            Sdk.Inference.UrlMediaSource url => ToLibrary(url),
            Sdk.Inference.InferenceMediaSourceUnrecognized unrecognized => ToLibraryUnrecognized<InferenceMediaSource>(unrecognized.Type, unrecognized.Content, nameof(Sdk.Inference.InferenceMediaSource)),
            _ => throw new Sdk.Inference.InferenceContractException(nameof(Sdk.Inference.InferenceMediaSource), value.GetType().Name)
        };
    }

    internal static Sdk.Inference.ProviderFileReference ToSdk(ProviderFileReference value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.ProviderFileReference(value.FileId);
    }

    internal static ProviderFileReference ToLibrary(Sdk.Inference.ProviderFileReference value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.ProviderFileReference));
        return new ProviderFileReference(value.FileId);
    }

    internal static Sdk.Inference.ResourceMediaSource ToSdk(ResourceMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.ResourceMediaSource(ToSdk(value.Resource));
    }

    internal static ResourceMediaSource ToLibrary(Sdk.Inference.ResourceMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.ResourceMediaSource));
        return new ResourceMediaSource(ToLibrary(value.Resource));
    }

    internal static Sdk.Inference.UrlMediaSource ToSdk(UrlMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new Sdk.Inference.UrlMediaSource(value.Url);
    }

    internal static UrlMediaSource ToLibrary(Sdk.Inference.UrlMediaSource value)
    {
        ArgumentNullException.ThrowIfNull(value);
        RejectUnmapped(value.ExtensionData, nameof(Sdk.Inference.UrlMediaSource));
        return new UrlMediaSource(value.Url);
    }
}
