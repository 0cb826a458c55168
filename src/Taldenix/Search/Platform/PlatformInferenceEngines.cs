/*
 * Records for an engine installation's state, files and size, and progress reports while
 * installing.
 */
using System.IO.Compression;
using Taldenix.Inference.Common.Media;
namespace Taldenix.Search.Platform;
public sealed record EngineInstallation(string Name,EngineInstallState State,string Location,string ModelLocation,int FileCount,long Size,string License,string MissingFile);
/// <summary>
/// Completed and Total are nullable, so either may be absent.
/// </summary>
public readonly record struct EngineInstallProgress(string Stage,string Item,long? Completed,long? Total);
