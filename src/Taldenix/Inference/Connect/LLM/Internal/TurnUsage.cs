/*
 * Keeps a lock-guarded usage total for a turn. Add folds each usage into a base. Totals reports
 * the base plus a caller-given inner value without storing it. InnerTotals holds a pending inner
 * value that FoldInner moves into the base once.
 */
using Taldenix.Inference.Common.LLM;

namespace Taldenix.Inference.Connect.LLM.Internal;

internal sealed class TurnUsage
{
   private readonly Lock _sync = new();

   private LlmUsage? _base;
   private bool _hasBase;
   private LlmUsage? _innerTotals;
   private bool _hasInnerTotals;

   public LlmUsage? InnerTotals
   {
      set
      {
         using var scope = _sync.EnterScope();
         _innerTotals = value;
         _hasInnerTotals = true;
      }
   }

   public LlmUsage? Totals(
      LlmUsage? inner)
   {
      using var scope = _sync.EnterScope();

      // Once the base holds null, any combined total is null too, because UsageTotals.Add returns
      // null for a null side.
      return inner is null
         ? _hasBase ? _base : null
         : _hasBase
         ? UsageTotals.Add(_base!, inner, first: false)
         : inner;
   }

   public void Add(
      LlmUsage usage)
   {
      using var scope = _sync.EnterScope();

      _base = UsageTotals.Add(_base,
         usage, first: !_hasBase);
      _hasBase = true;
   }

   /// <summary>Folds inner totals exactly once.</summary>
   public void FoldInner()
   {
      LlmUsage? inner;

      using (var scope = _sync.EnterScope())
      {
         if (!_hasInnerTotals)
            return;

         inner = _innerTotals;
         _hasInnerTotals = false;
         _innerTotals = null;
      }

      Add(inner!);
   }
}
