/*
 * xAI regions: global or United States.
 */
using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;

public enum XaiRegion
{
    Global,
    UnitedStates
}
