/*
 * Holds custom skill definitions by SkillId behind one lock. Register rejects console words used
 * by game skills, the word "all", and duplicate ids, command names or publish keys. Every change
 * bumps a revision counter that can be read without the lock. Remove is called with a registration
 * and drops it only if that exact object still owns its id. Listing methods return sorted array
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
namespace ZalraRia.Cyribex.Crucible
{ public sealed class SkillRegistry
  { readonly object gate = new object(); readonly Dictionary<SkillId,SkillRegistration> skills = new Dictionary<SkillId,SkillRegistration>();
    /// <summary>
    /// Interlocked.Read makes the 64-bit read atomic. The increment happens after the lock is
    /// released, so the contents can change shortly before the revision does.
    /// </summary>
    long revision; public long Revision { get { return Interlocked.Read(ref revision); } }
    public SkillRegistration Register(SkillDefinition definition)
    { if(definition==null) throw new ArgumentNullException("definition");
      // This check depends only on the definition and the game skill table, so it runs before
      // taking the lock.
      if(definition.CommandName=="all" || VanillaSkills.TryParse(definition.CommandName,out _)) throw new InvalidOperationException("The skill name "+definition.Name+" is a game skill's console word.");
      var registration=new SkillRegistration(this,definition);
      lock(gate)
      {
        // The same id gives one of two errors: same identity means a duplicate registration,
        // different identity means an id collision.
        if(skills.TryGetValue(definition.Id,out var existing)) throw new InvalidOperationException(existing.Definition.Identity==definition.Identity ? "The skill "+definition.Identity+" is already registered by "+existing.Definition.Owner+"." : "The skill "+definition.Identity+" has the same number as "+existing.Definition.Identity+"; choose another identity.");
        foreach(var current in skills.Values.Select(r => r.Definition))
        { if(current.CommandName==definition.CommandName) throw new InvalidOperationException("The skill name "+definition.Name+" is already used by "+current.Identity+"."); if(current.PublishKey==definition.PublishKey) throw new InvalidOperationException("The publish key "+definition.PublishKey+" is already used by "+current.Identity+"."); }
        skills.Add(definition.Id,registration);
      }
      Interlocked.Increment(ref revision); return registration;
    }
    internal void Remove(SkillRegistration registration)
    { bool removed=false;
      // The reference check stops a stale registration from removing a newer one that took the
      // same id.
      lock(gate) { if(skills.TryGetValue(registration.Definition.Id,out var current) && ReferenceEquals(current,registration)) removed=skills.Remove(registration.Definition.Id); }
      if(removed) Interlocked.Increment(ref revision); }
    /// <summary>
    /// The revision is bumped even when the registry was already empty.
    /// </summary>
    public void Clear() { lock(gate) skills.Clear(); Interlocked.Increment(ref revision); }
    public bool TryGet(SkillId id,out SkillDefinition definition)
    { lock(gate) { if(skills.TryGetValue(id,out var registration)) { definition=registration.Definition; return true; } } definition=null; return false; }
    public bool IsRegistered(SkillId id) { lock(gate) return skills.ContainsKey(id); }
    public SkillDefinition Find(string name)
    { if(string.IsNullOrWhiteSpace(name)) return null;
      // All whitespace is removed, so "a b" matches "ab".
      var stripped=new string(name.Where(c => !char.IsWhiteSpace(c)).ToArray());
      lock(gate)
      {
        // Command name or identity match case-insensitively; the first match in dictionary order
        // wins.
        foreach(var definition in skills.Values.Select(r => r.Definition)) if(string.Equals(definition.CommandName,stripped,StringComparison.OrdinalIgnoreCase) || string.Equals(definition.Identity,stripped,StringComparison.OrdinalIgnoreCase)) return definition;
        // Falls back to a raw numeric id. NumberStyles.None rejects signs, so "12" looks up
        // SkillId.FromRaw(12).
        if(int.TryParse(stripped,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out var raw) && raw>=0 && skills.TryGetValue(SkillId.FromRaw(raw),out var registration)) return registration.Definition;
      }
      return null;
    }
    public IReadOnlyList<SkillDefinition> All { get { lock(gate) return skills.Values.Select(r => r.Definition).OrderBy(d => d.Identity,StringComparer.Ordinal).ToArray(); } }
    /// <summary>
    /// The owner is compared with ordinal ==, so matching is case-sensitive.
    /// </summary>
    public IReadOnlyList<SkillDefinition> Owned(string owner) { lock(gate) return skills.Values.Select(r => r.Definition).Where(d => d.Owner==owner).OrderBy(d => d.Identity,StringComparer.Ordinal).ToArray(); }
  }
}
