/*
 * Returns the learned model facts recorded for one connection id.
 */
namespace Taldenix.Inference.Connect.LLM;

public interface ILlmLearnedModelFacts
{
    IReadOnlyList<LlmLearnedModelFact> Read(string connectionId);
}
