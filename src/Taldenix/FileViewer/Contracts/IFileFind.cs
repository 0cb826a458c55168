/*
 * Search contract: Find takes a query; FindNext and FindPrevious move between results.
 */
namespace Taldenix.FileViewer.Contracts;

public interface IFileFind
{
    int Find(string query);
    void FindNext();
    void FindPrevious();
    int CurrentMatch { get; }
}
