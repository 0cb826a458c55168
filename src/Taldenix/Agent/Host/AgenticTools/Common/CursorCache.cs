/*
 * Declares a cursor state's estimated byte size and the three outcomes of taking a cursor.
 */
using System.Security.Cryptography;

namespace Taldenix.Agent.Host.AgenticTools.Common;

public interface ICursorState
{
    long EstimatedBytes { get; }
}

public enum CursorTakeStatus
{
    Found,
    Expired,
    OtherQuery,
}
