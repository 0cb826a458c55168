/*
 * Lists three viewing modes: Default, Source and Preview.
 */
using Taldenix.Agent.Sdk;

namespace Taldenix.FileViewer.Contracts;

public enum FileViewMode { Default, Source, Preview }
