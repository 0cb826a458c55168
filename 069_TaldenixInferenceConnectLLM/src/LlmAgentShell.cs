using System.Collections.Immutable;
using Taldenix.Inference.Common.LLM;
using Taldenix.Inference.Common.Schema;

namespace Taldenix.Inference.Connect.LLM;
