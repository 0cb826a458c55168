/*
 * Holds the messages recorded on source coverage when the word step or the whole search runs past
 * the request's remaining time.
 */
namespace Taldenix.Search.Service.Search;

using Taldenix.LocalServices;
using Taldenix.Search.Contracts;
using Taldenix.Search.Service.Sources;
using Taldenix.Search.Service.Storage;
using Npgsql;

partial class IndexedSearch
{
    internal const string WordStepStopped = "The word search exceeded the request's remaining time.";
    internal const string SearchStopped = "The search exceeded the request's remaining time.";
}
