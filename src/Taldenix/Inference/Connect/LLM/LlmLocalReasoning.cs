namespace Taldenix.Inference.Connect.LLM;
