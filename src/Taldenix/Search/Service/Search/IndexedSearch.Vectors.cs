/*
 * Declares ProbeShare, a constant of 4 on the search class.
 */
namespace Taldenix.Search.Service.Search;

using Taldenix.Search.Service.Storage;

partial class IndexedSearch
{
    const int ProbeShare = 4;
}
