using Taldenix.Inference.Common.Setup;
using Taldenix.Inference.Common.Time.Core;

namespace Taldenix.Inference.Connect.LLM;

/// <summary>
/// xAI endpoint region.
/// </summary>
public enum XaiRegion
{
    Global,
    UnitedStates
}
