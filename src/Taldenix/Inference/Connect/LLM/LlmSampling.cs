using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM;
