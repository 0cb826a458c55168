/*
 * Pairs an item's read state with its text, null unless available.
 */
using Taldenix.Search.Contracts;
namespace Taldenix.Search.Service.Search;

internal sealed record ItemText(IndexedReadState State, string? Text);
