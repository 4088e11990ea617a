/*
 * Spreads a periodic sweep over total items across frames. Each period a sweep starts at index 0,
 * and each Take returns a start index and a count. The count is at least the budget, or the slice
 * needed to finish within the period at the current frame time. Removed keeps the cursor aligned
 * when earlier items are deleted.
 */
using System;
namespace ZalraRia.Cyribex.Crucible
{ public sealed class SweepSlicer
  { readonly float period; readonly int budget; float nextSweep; int cursor; bool sweeping;
    public SweepSlicer(float period,int budget) { if(float.IsNaN(period) || period<=0f) throw new ArgumentOutOfRangeException("period"); if(budget<=0) throw new ArgumentOutOfRangeException("budget"); this.period=period; this.budget=budget; }
    public bool Sweeping { get { return sweeping; } }
    public int Take(float now,float deltaTime,int total,out int start)
    { start=0;
      // An empty list ends any sweep.
      if(total<=0) { sweeping=false; cursor=0; return 0; }
      if(!sweeping) { if(now<nextSweep) return 0; sweeping=true; cursor=0; nextSweep=now+period; }
      if(cursor>=total) { sweeping=false; cursor=0; return 0; }
      // Example: total 1000, delta .016, period 2 gives ceil(8)=8, which budget 20 raises to 20.
      int needed=float.IsNaN(deltaTime) || deltaTime<=0f ? 0 : (int)Math.Min(int.MaxValue,Math.Ceiling((double)total*deltaTime/period));
      start=cursor; int count=Math.Min(Math.Max(budget,needed),total-cursor); cursor+=count;
      if(cursor>=total) { sweeping=false; cursor=0; }
      return count;
    }
    /// <summary>
    /// Deleting an item already swept shifts later items down one place, so the cursor moves back
    /// one.
    /// </summary>
    public void Removed(int index) { if(sweeping && index>=0 && index<cursor) cursor--; }
  }
}
