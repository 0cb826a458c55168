using Taldenix.Inference.Common.Setup;

namespace Taldenix.Inference.Connect.LLM;
