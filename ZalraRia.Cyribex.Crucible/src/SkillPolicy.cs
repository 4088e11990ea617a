/*
 * Decides whether the local player may edit skills. Menu and dedicated-server sessions are blocked
 * as having no player. Every other role goes to AuthorityGate under the Cheat scope, and the
 * result is wrapped with a message and a short status string.
 */
using System;
namespace ZalraRia.Cyribex.Crucible
{ public sealed class SkillEditDecision
  { internal SkillEditDecision(bool allowed,ConfigBlockReason reason,bool noPlayer) { Allowed=allowed; Reason=reason; NoPlayer=noPlayer; }
    public bool Allowed {get;} public ConfigBlockReason Reason {get;} public bool NoPlayer {get;}
    /// <summary>
    /// NoPlayer takes precedence over Allowed; an allowed decision has an empty message.
    /// </summary>
    public string Message { get { if(NoPlayer) return "No local character has skills to edit."; return Allowed ? "" : AuthorityGate.Describe(Reason); } }
    public override string ToString() { return Allowed ? "Allowed" : NoPlayer ? "Blocked:NoPlayer" : "Blocked:"+Reason.ToString(); }
  }
  public static class SkillEditPolicy
  { public const ConfigScope Scope=ConfigScope.Cheat;
    /// <summary>
    /// Null facts throw. For menu or server roles the gate is never consulted, so Reason stays
    /// None.
    /// </summary>
    public static SkillEditDecision Decide(AuthorityFacts facts)
    { if(facts==null) throw new ArgumentNullException("facts"); if(facts.Role==SessionRole.Menu || facts.Role==SessionRole.DedicatedServer) return new SkillEditDecision(false,ConfigBlockReason.None,true); var decision=AuthorityGate.Decide(Scope,facts,true); return new SkillEditDecision(decision.Allowed,decision.Reason,false); }
  }
}
