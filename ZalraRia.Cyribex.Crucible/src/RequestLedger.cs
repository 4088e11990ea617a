/*
 * Remembers completed requests in completion order, so a repeated request id can still find its
 * finished work for a while. A linked list holds the order, a dictionary indexes its nodes, and
 * per-actor counts track each actor's share. Remove keeps all three in step. Admit evicts old
 * entries to make room and reports each evicted id, so the caller can drop the matching work.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class RequestLedger
    {
        readonly LinkedList<(RequestIdentity Id,double At)> order=new LinkedList<(RequestIdentity,double)>();
        readonly Dictionary<RequestIdentity,LinkedListNode<(RequestIdentity,double)>> nodes=new Dictionary<RequestIdentity,LinkedListNode<(RequestIdentity,double)>>();
        readonly Dictionary<string,int> perActor=new Dictionary<string,int>(StringComparer.Ordinal);
        public const double Retention=120; public const double MinimumRetention=30; public const int Capacity=4096; public const int PerActor=1024;
        public int Count=>nodes.Count;
        public int CountFor(string actor)=>actor!=null&&perActor.TryGetValue(actor,out var value)?value:0;
        public bool Holds(RequestIdentity id)=>id!=null&&nodes.ContainsKey(id);
        public void Completed(RequestIdentity id,double at)
        {
            if(id==null) throw new ArgumentNullException(nameof(id)); if(nodes.ContainsKey(id)) return;
            // A repeated id is ignored above, so each request is counted once for its actor.
            nodes[id]=order.AddLast((id,at)); perActor[id.ActorId]=CountFor(id.ActorId)+1;
        }
        public void Forget(RequestIdentity id){if(id==null||!nodes.TryGetValue(id,out var node))return;Remove(node);}
        public void Expire(double now,ICollection<RequestIdentity> removed)
        {
            // Only the front is checked, so this relies on Completed receiving non-decreasing
            // times; with Retention 120, an entry completed at 10 leaves at 130.
            while(order.First!=null&&now-order.First.Value.At>=Retention){var id=order.First.Value.Id;Remove(order.First);removed?.Add(id);}
        }
        public bool Admit(string actor,int unresolved,double now,ICollection<RequestIdentity> removed)
        {
            Expire(now,removed);
            // An actor at 1024 entries loses its oldest one, unless that entry is under 30 old:
            // oldest at 100 and now 125 refuses, now 131 evicts.
            while(CountFor(actor)>=PerActor)
            { var victim=OldestOf(actor); if(victim==null||now-victim.Value.At<MinimumRetention) return false; removed?.Add(victim.Value.Id); Remove(victim); }
            // The unresolved count reserves room, so 4090 entries plus 6 unresolved already reach
            // Capacity.
            while(Count+Math.Max(0,unresolved)>=Capacity)
            { var first=order.First; if(first==null||now-first.Value.At<MinimumRetention) return false; removed?.Add(first.Value.Id); Remove(first); }
            return true;
        }
        LinkedListNode<(RequestIdentity Id,double At)> OldestOf(string actor)
        {
            // Linear scan from the oldest end, so the first match is the actor's oldest entry.
            for(var node=order.First;node!=null;node=node.Next)
            if(node.Value.Id.ActorId==actor)return node;
            return null;
        }
        void Remove(LinkedListNode<(RequestIdentity Id,double At)> node)
        {
            var id=node.Value.Id; order.Remove(node); nodes.Remove(id);
            var remaining=CountFor(id.ActorId)-1;
            // Dropping a key at zero keeps the map free of empty actors, and CountFor then reads
            // 0.
            if(remaining<=0)perActor.Remove(id.ActorId);else perActor[id.ActorId]=remaining;
        }
    }
}
