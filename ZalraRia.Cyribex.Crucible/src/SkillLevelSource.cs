/*
 * Throttles skill-level publishing. Tick accumulates frame time and, once the interval has
 * elapsed, returns only the keys whose sanitized value changed since the last publish for the same
 * player. A player change clears that memory so every key is sent again. Due and Publish can also
 * be called separately.
 */
using System;
using System.Collections.Generic;
namespace ZalraRia.Cyribex.Crucible
{ public sealed class SkillLevelPublisher
  { readonly float interval; float timer; long player; bool hasPlayer; readonly Dictionary<string,float> published=new Dictionary<string,float>(StringComparer.Ordinal);
    public SkillLevelPublisher(float interval=1f) { if(float.IsNaN(interval) || interval<=0f) throw new ArgumentOutOfRangeException("interval"); this.interval=interval; }
    public IReadOnlyList<KeyValuePair<string,float>> Tick(long playerId,float deltaTime,IEnumerable<KeyValuePair<string,float>> levels)
    {
      if(!Due(playerId,deltaTime)) return Array.Empty<KeyValuePair<string,float>>();
      return Publish(levels);
    }
    public bool Due(long playerId,float deltaTime)
    { if(!hasPlayer || player!=playerId) { published.Clear(); player=playerId; hasPlayer=true; }
      // NaN or negative deltas add nothing. The timer resets to 0, so leftover time is dropped:
      // with interval 1, deltas .6 and .6 fire at 1.2.
      timer+=float.IsNaN(deltaTime) || deltaTime<0f ? 0f : deltaTime; if(timer<interval) return false; timer=0f; return true; }
    public IReadOnlyList<KeyValuePair<string,float>> Publish(IEnumerable<KeyValuePair<string,float>> levels)
    {
      var result=new List<KeyValuePair<string,float>>();
      // Null levels yield nothing. Sanitized values are compared, and a key repeated in one batch
      // is added again only if its value differs.
      foreach(var source in levels ?? Array.Empty<KeyValuePair<string,float>>()) { var value=PublishedLevel.Sanitize(source.Value); if(!published.TryGetValue(source.Key,out var old) || old!=value) { published[source.Key]=value; result.Add(new KeyValuePair<string,float>(source.Key,value)); } }
      return result;
    }
    public void Reset() { published.Clear(); timer=0f; hasPlayer=false; }
  }
}
