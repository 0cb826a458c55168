/*
 * Declares the stages vault startup can report, with None as the zero default.
 */
using Taldenix.Common.Workspaces;

using Microsoft.Data.Sqlite;

namespace Taldenix.Agent.Host.Core.Security;

public enum VaultStartupStage
{
    None,
    Unlock,
    Encrypt,
    SaveKey,
    Decrypt,
    Converting,
}
