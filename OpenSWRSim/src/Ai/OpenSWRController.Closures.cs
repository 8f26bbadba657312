/*
 * Walks a list of covert-mission candidates and sends as many as the per-pass limits allow, plus
 * many small holder classes that pair stored values with the predicates, sort keys and projections
 * used elsewhere in OpenSWRController. In yr.gls each candidate is checked against the pass
 * limits, caps, trial windows and agent clashes, then issued as command 576 through gku.Issue and
 * recorded. The sets used, free and targeted, the sentKinds list and the covert counter are shared
 * state in yr. They are updated after each issued command and read by glt and by the next
 * candidate's checks, so candidate order decides who wins a clash. Several classes check one agent
 * or team with MissionEligibility.Validate, reading an empty result as a pass. Func fields are
 * filled on first use with ??= so one delegate instance is reused.
 */
using OpenSWR.Data;
using OpenSWR.Data.Dat;
using OpenSWR.Sim;

namespace OpenSWR.Sim.Ai;

public sealed partial class OpenSWRController : Controller
{
    private sealed partial class yr
    {
        /// <summary>
        /// Issues candidates in enumeration order and stops when the limit is reached. Candidates
        /// that fail a check are skipped, so a later, cheaper candidate can still be sent in the
        /// same pass.
        /// </summary>
        internal void gls(System.Collections.Generic.IEnumerable<OpenSWRController.Covert> candidates)
        {
            // The using block disposes the enumerator even when the early return below leaves the
            // loop.
            using (var iterator = candidates.GetEnumerator())
                while (iterator.MoveNext())
                    {
                        // Each candidate gets a fresh holder, so the SkipWhile predicate below
                        // compares against this candidate and not a later one.
                        var current = new OpenSWRController.yv();
                        current.x = iterator.Current;
                        // Stop condition for the whole pass: three coverts already sent, or gku
                        // reports no room. For example, after the third issue covert is 3, so the
                        // next candidate ends the loop.
                        if (this.covert >= 3 || !this.gku.Room)
                        {
                            var probe = this.gku.Probe;
                            // Enumerates candidates a second time, skipping up to the current one,
                            // so the current and every later candidate is logged as dropped. The
                            // reason is "MaxCovert" when room remained and "command budget"
                            // otherwise. TryAdd keeps the first reason logged for a key.
                            if (probe != null) foreach (var y in System.Linq.Enumerable.SkipWhile(candidates, current.gmu ?? (current.gmu = new System.Func<OpenSWRController.Covert, bool>(current.gmv)))) probe.Dropped.TryAdd(new(y.Kind, y.Target.Ref), this.gku.Room ? "MaxCovert" : "command budget");
                            return;
                        }

                        bool isRapid;
                        // With Agents off this is always false. For kind 105 it is true once the
                        // running missions and sent kinds matched by the cached predicates total 2
                        // or more. For kind 86 it is true when the matching total reaches
                        // InciteCap for this target. Any other kind gives false. Example: one
                        // matching running mission and one matching sent kind gives 2, so a
                        // kind-105 candidate is capped.
                        if (this.gku.On(OpenSWRController.Feature.Agents)) if (current.x.Kind != 105U || System.Linq.Enumerable.Count<Mission>(this.running, OpenSWRController.sy.ewd ?? (OpenSWRController.sy.ewd = new System.Func<Mission, bool>(OpenSWRController.sy.eld.fmc))) + System.Linq.Enumerable.Count<uint>(this.sentKinds, OpenSWRController.sy.ewe ?? (OpenSWRController.sy.ewe = new System.Func<uint, bool>(OpenSWRController.sy.eld.fmd))) < 2) if (current.x.Kind == 86U) isRapid = System.Linq.Enumerable.Count<Mission>(this.running, OpenSWRController.sy.ewf ?? (OpenSWRController.sy.ewf = new System.Func<Mission, bool>(OpenSWRController.sy.eld.fme))) + System.Linq.Enumerable.Count<uint>(this.sentKinds, OpenSWRController.sy.ewg ?? (OpenSWRController.sy.ewg = new System.Func<uint, bool>(OpenSWRController.sy.eld.fmf))) >= this.gku.InciteCap(game, current.x.Target); else isRapid = false;
                                        else isRapid = true;
                                        else isRapid = false;
                        if (isRapid)
                        {
                            // Capped candidates are only logged, under a reason chosen by kind,
                            // and the loop goes on to the next candidate.
                            this.gku.Probe?.Dropped.TryAdd(new(current.x.Kind, current.x.Target.Ref), current.x.Kind == 105U ? "MaxSabotage" : "MaxIncite");
                        }
                        else
                        {
                            // Trial candidates are skipped without a log entry while gku says
                            // their trial window for today is closed.
                            if (current.x.Trial && !this.gku.TrialOpen(current.x.Kind, this.game.Day))
                            {
                                continue;
                            }
                            bool defer;
                            // Defer when any of these holds: a kind-88 candidate after one was
                            // already sent this pass (the & is non-short-circuit but has the same
                            // result here), a target already hit this pass, a team member glt
                            // reports as taken, or a decoy already in used. A null Decoys list
                            // counts as empty.
                            if (!(current.x.Kind == 88U & this.training) && !this.targeted.Contains(current.x.Target) && !System.Linq.Enumerable.Any(current.x.Team, this.gkx ?? (this.gkx = new System.Func<Agent, bool>(this.glt)))) defer = System.Linq.Enumerable.Any(current.x.Decoys ?? new System.Collections.Generic.List<Agent>(), this.used.Contains); else defer = true;
                            if (defer)
                            {
                                continue;
                            }

                            // The team becomes command targets through a cached projection, the
                            // third Fields slot carries the mission type's Ref, and decoys are
                            // passed on as plain GameObjects.
                            var c = new Command(576, this.gku.Side)
                            {
                                Targets = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(current.x.Team, OpenSWRController.sy.ewh ?? (OpenSWRController.sy.ewh = new System.Func<Agent, (GameObject, int)>(OpenSWRController.sy.eld.fmg)))),
                                ArgRef = current.x.Target,
                                Fields = new[] { 0U, 0U, OpenSWRController.TypeOf(this.game, current.x.Kind).Common.Ref },
                                Decoys = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<GameObject>(current.x.Decoys ?? new System.Collections.Generic.List<Agent>()))
                            };
                            // When Issue refuses the command, no bookkeeping happens, so the
                            // agents stay free for later candidates.
                            if (!this.gku.Issue(this.game, c, this.used))
                            {
                                continue;
                            }

                            // A negative Success is passed as -1 and any other value is multiplied
                            // by 100.
                            this.gku.RecordEstimate(this.game, this.k, current.x.Kind, current.x.Target, current.x.Team, current.x.Success < 0 ? -1 : 100 * current.x.Success, current.x.Worth);
                            // Kind 88 records no age. Otherwise the target is used if it is a
                            // StarSystem, or else its known location as a StarSystem, which may be
                            // null.
                            if (!(current.x.Kind == 88U)) this.gku.RecordAge(game, "covert", (object)current.x.Target as StarSystem ?? (object)Knowledge.Location(this.game, current.x.Target, this.gku.Side) as StarSystem);
                            // A retry record is kept only with Agents on and when the target's Ref
                            // is in _foiledTargets. It stores the day, kind, target and decoy
                            // count, with 0 when there are no decoys.
                            if (this.gku.On(OpenSWRController.Feature.Agents) && this.gku._foiledTargets.Contains(current.x.Target.Ref)) this.gku.RetryRecords?.Add(new OpenSWRController.RetryRecord(this.game.Day, current.x.Kind, current.x.Target.Ref, current.x.Decoys?.Count ?? 0));
                            this.gku.CountFewer(current.x.Kind, current.x.Target, current.x.Team, current.x.Decoys?.Count ?? 0);
                            if (current.x.Trial) this.gku.TrialSent(current.x.Kind, this.game.Day);
                            var p = this.gku.Probe;
                            // Per-kind sent count in the probe, starting from 0 when the kind has
                            // no entry yet.
                            if (p != null) p.Sent[current.x.Kind] = System.Collections.Generic.CollectionExtensions.GetValueOrDefault(p.Sent, current.x.Kind) + 1;
                            this.sentKinds.Add(current.x.Kind);
                            // Characters leave free and every team member and decoy joins used.
                            // glt and the decoy check above read these, so later candidates that
                            // share an agent are deferred.
                            foreach (var y in System.Linq.Enumerable.OfType<Character>(current.x.Team)) this.free.Remove(y);
                            foreach (var z in System.Linq.Enumerable.Concat(current.x.Decoys ?? new System.Collections.Generic.List<Agent>(), current.x.Team)) this.used.Add(z);
                            // After this, later candidates on the same target are deferred.
                            this.targeted.Add(current.x.Target);
                            var num = this.covert;
                            // Raises the counter read by the stop condition at the top of the
                            // loop.
                            this.covert = num + 1;
                            // Blocks any further kind-88 candidate in this pass through the defer
                            // check.
                            if (current.x.Kind == 88U) this.training = true;
                        }
                    }
        }
        /// <summary>
        /// A Character counts as taken when it is missing from free. Any other agent counts as
        /// taken when it is in used.
        /// </summary>
        internal bool glt(Agent a)
        {
            bool used;
            if (a is Character c) used = !this.free.Contains(c); else used = this.used.Contains(a);
            return used;
        }

        /// <summary>
        /// True only for a system our side owns, with an uprising, that is not destroyed, all read
        /// from views and not from the live object.
        /// </summary>
        internal bool glu(StarSystem s)
        {
            bool r;
            if (views[s].Owner == this.gku.Side && views[s].Uprising) r = !views[s].Destroyed; else r = false;
            return r;
        }

        internal int glv(StarSystem s) => this.map.RingOf(s);
        internal bool glw(Mission m)
        {
            bool result;
            if (m.Kind == 82U && m.TargetLocation is StarSystem s) result = s.Owner == this.gku.Side; else result = false;
            return result;
        }

        /// <summary>
        /// Compares the system's sector with the stored h by reference equality of Sector.
        /// </summary>
        internal bool glx(StarSystem s) => s.Sector == this.h;
        /// <summary>
        /// True for a system not owned by our side, not destroyed and not live-known that was never
        /// seen or was last seen 60 or more days ago. Example: seen on day 100 gives false on day
        /// 150 and true on day 160.
        /// </summary>
        internal bool gly(StarSystem s)
        {
            bool r;
            if (views[s].Owner != this.gku.Side) if (!views[s].Destroyed && !Knowledge.IsLive(s, this.gku.Side)) r = !this.gku._seen.TryGetValue(s.Ref, out var t) || !(this.game.Day - t < 60); else r = false; else r = false;
            return r;
        }

        internal int glz(StarSystem s) => this.map.RingOf(s);
        /// <summary>
        /// Returns 0 for every system when no origin is set, so this key then gives no ordering.
        /// </summary>
        internal int gma(StarSystem s) => this.origin == null ? 0 : Orders.Distance(this.origin, s);
        internal bool gmb(StarSystem s) => !views[s].Explored;
        internal bool gmc(StarSystem s) => views[s].Explored;
        /// <summary>
        /// Reads ownership from views, so a system last seen as ours still counts as ours.
        /// </summary>
        internal bool gmd(StarSystem x) => !(views[x].Owner == this.gku.Side);
        /// <summary>
        /// Matches kind-81 missions whose objective is a system that views show as ours. Missions
        /// without a StarSystem objective give false.
        /// </summary>
        internal bool gme(Mission m)
        {
            bool result;
            if (m.Kind == 81U && m.Objective is StarSystem s) result = views[s].Owner == this.gku.Side; else result = false;
            return result;
        }

        /// <summary>
        /// Only our populated systems, and only when gll gives a value under 60.
        /// </summary>
        internal bool gmf(StarSystem s)
        {
            bool r;
            if (views[s].Owner == this.gku.Side && views[s].Populated) r = this.gll(s) < 60; else r = false;
            return r;
        }

        /// <summary>
        /// Systems missing from _values score 0.
        /// </summary>
        internal int gmg(StarSystem s) => System.Collections.Generic.CollectionExtensions.GetValueOrDefault(this.gku._values, s.Ref);
        internal bool gmh(StarSystem s)
        {
            bool r;
            // Requires glm(s) together with a neutral, populated view.
            if (this.glm(s) && views[s].Owner == Owner.Neutral) r = views[s].Populated; else r = false;
            return r;
        }

        internal bool gmi(StarSystem s) => this.rimPlaces != null && this.gku.RimSafe(this.game, s, this.rimPlaces);
        internal bool gmj(StarSystem s)
        {
            bool r;
            // Requires not glm(s), neutral, populated and not destroyed. Then the system passes if
            // its sector is in PowerBase or Frontier, or if gmi reports it rim-safe. The double
            // negation is A or B.
            if (!this.glm(s)) if (views[s].Owner == Owner.Neutral) if (views[s].Populated) if (!views[s].Destroyed) r = !(!this.map.PowerBase.Contains(s.Sector) && !this.map.Frontier.Contains(s.Sector)) || this.gmi(s); else r = false; else r = false; else r = false; else r = false;
            return r;
        }

        /// <summary>
        /// Rim-safe systems map to 0 and the rest to 1, so as an ascending key rim-safe systems
        /// come first.
        /// </summary>
        internal int gmk(StarSystem s) => this.gmi(s) ? 0 : 1;
        /// <summary>
        /// Systems in a PowerBase sector map to 0 and the rest to 1.
        /// </summary>
        internal int gml(StarSystem s) => this.map.PowerBase.Contains(s.Sector) ? 0 : 1;
        internal int gmm(StarSystem s) => this.map.RingOf(s);
        internal int gmn(Agent a) => Missions.Enhanced(game, a, 1);
    }

    private sealed class ys
    {
        public Agent agent;
        public uint typeRef;
        public StarSystem target;
        public OpenSWRController.yr gmo;
        /// <summary>
        /// Keeps every agent except the stored one, by reference equality.
        /// </summary>
        internal bool gmp(Agent a) => !(a == this.agent);
        /// <summary>
        /// The team and decoys pass when Validate returns no value for command 576 from gmo's side
        /// against the stored target.
        /// </summary>
        internal bool gmq(System.Collections.Generic.List<Agent> t, System.Collections.Generic.List<Agent> d) => !MissionEligibility.Validate(gmo.game, 576, gmo.gku.Side, typeRef, t, d, target).HasValue;
    }

    private sealed class yu
    {
        public uint kind;
        public OpenSWRController.yr gmr;
        public System.Func<Character, int> gms;
        /// <summary>
        /// Skill score for a character, using the skill index that SkillFor gives for the stored
        /// kind.
        /// </summary>
        internal int gmt(Character c) => Missions.Enhanced(gmr.game, c, OpenSWRController.SkillFor(kind));
    }

    private sealed class yv
    {
        public OpenSWRController.Covert x;
        public System.Func<OpenSWRController.Covert, bool> gmu;
        /// <summary>
        /// Used by SkipWhile in gls. It stays true until the enumeration reaches the current
        /// candidate, by Equals.
        /// </summary>
        internal bool gmv(OpenSWRController.Covert y) => !y.Equals(x);
    }

    private sealed class yw
    {
        public StarSystem s;
        public OpenSWRController.yr gmw;
        /// <summary>
        /// Checks a single agent with no decoys for the recon mission against system s. An empty
        /// Validate result counts as eligible.
        /// </summary>
        internal bool gmx(Agent a)
        {
            var ok = MissionEligibility.Validate(gmw.game, 576, gmw.gku.Side, gmw.recon.Common.Ref, [a], System.Array.Empty<GameObject>(), s);
            return !ok.HasValue;
        }
    }

    private sealed class zf
    {
        public GameState game;
        public System.Func<Agent, int> goj;
        public System.Func<Character, int> gok;
        /// <summary>
        /// The Agent overload and the Character overload both score skill index 1.
        /// </summary>
        internal int gol(Agent a) => Missions.Enhanced(game, a, 1);
        internal int gom(Character c) => Missions.Enhanced(game, c, 1);
    }

    private sealed class zg
    {
        public OpenSWRController gon;
        public GameState game;
        public System.Collections.Generic.ISet<GameObject> targeted;
        public OpenSWR.Data.Dat.MissionRecord recon;
        public System.Func<OpenSWRController.Covert, bool> goo;
        public System.Func<System.Collections.Generic.KeyValuePair<uint, int>, bool> gop;
        /// <summary>
        /// Matches kind-98 missions whose objective is any GameObject that gon.EnemyObjective
        /// accepts.
        /// </summary>
        internal bool goq(Mission m)
        {
            bool result;
            if (m.Kind == 98U && m.Objective is GameObject t) result = gon.EnemyObjective(t); else result = false;
            return result;
        }

        /// <summary>
        /// Casts the target to Character, so a non-character target throws InvalidCastException.
        /// Pairs the combat value with whether our side currently sees the target.
        /// </summary>
        internal (int, bool) gor(OpenSWRController.Covert x) => (this.gon.TargetCombat(this.game, (Character)x.Target), ScreenViews.Sees(x.Target, this.gon.Side));
        internal bool gos(OpenSWRController.Covert x) => this.targeted.Contains(x.Target);
        /// <summary>
        /// True for entries whose stored day is at least 60 days before today. Example: a value of
        /// 40 on day 100 passes.
        /// </summary>
        internal bool got(System.Collections.Generic.KeyValuePair<uint, int> e) => this.game.Day - e.Value >= 60;
        internal bool gou(Mission m)
        {
            bool result;
            // Matches kind-82 missions whose objective system's Ref is a key in _huntSpies.
            if (m.Kind == 82U && m.Objective is StarSystem s) result = gon._huntSpies.ContainsKey(s.Ref); else result = false;
            return result;
        }

        internal bool gov(Mission m)
        {
            bool result;
            // The is-pattern binds tighter than &&, so this matches kind 82 or 84 with a
            // StarSystem objective whose Ref is in _hqCandidates.
            if (m.Kind is 82U or 84U && m.Objective is StarSystem s) result = gon._hqCandidates.ContainsKey(s.Ref); else result = false;
            return result;
        }
    }

    private sealed class zh
    {
        public StarSystem s;
        public OpenSWRController.zg gow;
        /// <summary>
        /// Same single-agent recon check as yw.gmx, using gon's side instead of gku's.
        /// </summary>
        internal bool gox(Agent a)
        {
            var ok = MissionEligibility.Validate(gow.game, 576, gow.gon.Side, gow.recon.Common.Ref, [a], System.Array.Empty<GameObject>(), s);
            return !ok.HasValue;
        }
    }

    private sealed class zk
    {
        public System.Collections.Generic.HashSet<GameObject> used;
        public System.Collections.Generic.List<OpenSWRController.Covert> result;
        public GameState game;
        public OpenSWRController gpa;
        public OpenSWR.Data.Dat.MissionRecord type;
        public OpenSWRController.Known k;
        public System.Func<Agent, bool> gpb;
        public System.Func<((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong, double), bool> gpc;
        public System.Func<Agent, int> gpd;
        /// <summary>
        /// An agent is free only when it is outside used and not already a team member or decoy in
        /// any entry of result, so one agent serves at most one planned covert.
        /// </summary>
        internal bool gpe(Agent a) => !this.used.Contains(a) && System.Linq.Enumerable.All(this.result, x => !x.Team.Contains(a) && !(x.Decoys ?? new System.Collections.Generic.List<Agent>()).Contains(a));
        /// <summary>
        /// Keeps only plans whose estimate, the third tuple item, is at or above HuntGate.
        /// </summary>
        internal bool gpf(((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong, double) x) => x.Item3 >= this.gpa.HuntGate;
        internal int gpg(Agent a)
        {
            // Skill score with skill index 5.
            var b = Missions.Enhanced(game, a, 5);
            return b;
        }
    }

    private sealed class zl
    {
        public Character c;
        public OpenSWRController.zk gph;
        /// <summary>
        /// Validates the team and a copy of the decoy list for the stored mission type against
        /// character c. An empty result counts as eligible.
        /// </summary>
        internal bool gpi(System.Collections.Generic.List<Agent> team, System.Collections.Generic.List<Agent> decoys)
        {
            var ok = MissionEligibility.Validate(gph.game, 576, gph.gpa.Side, gph.type.Common.Ref, team, [.. decoys], c);
            return !ok.HasValue;
        }

        /// <summary>
        /// gpj and gpk give the same answer: the agent alone, with no decoys.
        /// </summary>
        internal bool gpj(Agent a)
        {
            var team = new System.Collections.Generic.List<Agent>(1) { a };
            return this.gpi(team, new System.Collections.Generic.List<Agent>());
        }

        internal bool gpk(Agent a)
        {
            var team = new System.Collections.Generic.List<Agent>(1) { a };
            return this.gpi(team, new System.Collections.Generic.List<Agent>());
        }
    }

    private sealed class zm
    {
        public OpenSWRController.CovertKnown known;
        public System.Collections.Generic.List<Agent> pool;
        public StarSystem at;
        public Agent agent;
        public OpenSWRController.zl gpl;
        internal (System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>) gpm(Agent a)
        {
            (System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>) r;
            System.Nullable<(System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>)> d;
            int count;
            // With Agents on, asks AgentDecoys for a kind-98 plan against c, starting from a solo
            // team and drawing decoys from the pool without this agent. Candidates are filtered by
            // gpl.gpi. A null result, or Agents off, falls back to the agent alone with no decoys.
            // The out count is not used here.
            if (this.gpl.gph.gpa.On(OpenSWRController.Feature.Agents)) { d = gpl.gph.gpa.AgentDecoys(gpl.gph.game, 98U, gpl.c, this.known, new System.Collections.Generic.List<Agent>(1) { a }, new System.Collections.Generic.List<Agent>(), System.Linq.Enumerable.Where(this.pool, x => x != a), this.gpl.gpi, out count, this.gpl.gph.k, 0); if (d.HasValue) r = d.GetValueOrDefault(); else r = (new System.Collections.Generic.List<Agent>(1) { a }, new System.Collections.Generic.List<Agent>()); } else { var team = new System.Collections.Generic.List<Agent>(1) { a }; r = (team, new System.Collections.Generic.List<Agent>()); }
            return r;
        }

        /// <summary>
        /// The next three methods grow one tuple step by step: the plan and the agent's Key, then
        /// the hunt estimate, then the hunt days to at.
        /// </summary>
        internal ((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong) gpn(Agent a) => (this.gpm(a), a.Key);
        internal ((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong, double) gpo(((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong) x) => (x.Item1, x.Item2, gpl.gph.gpa.HuntEstimate(gpl.gph.game, gpl.gph.k, x.Item1.Item1, x.Item1.Item2, this.gpl.c, this.known));
        internal ((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong, double, int) gpp(((System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), ulong, double) x) => (x.Item1, x.Item2, x.Item3, OpenSWRController.HuntDays(gpl.gph.game, x.Item1.Item1, this.at));
        internal bool gpq(Agent a) => a != this.agent;
    }

    private sealed class zo
    {
        public Agent a;
        internal bool gps(Agent x) => x != this.a;
    }

    private sealed class zq
    {
        public uint old;
        public System.Func<OpenSWRController.AttackGroup, bool> gpv;
        internal bool gpw(OpenSWRController.AttackGroup g)
        {
            bool result;
            // Groups without a target never match. Others match when their target's Ref equals
            // old.
            if (g.Target is { } t) result = t.Ref == this.old; else result = false;
            return result;
        }
    }

    private sealed class zs
    {
        public uint id;
        public System.Collections.Generic.Dictionary<GameObject, (bool, int, int)> values;
        public OpenSWRController gpy;
        public OpenSWRController.Known k;
        public GameState game;
        public System.Func<GameObject, bool> gpz;
        public System.Func<ViewObject, bool> gqa;
        internal GameObject gqb(GameObject real, Owner owner, GameObject into, bool damage)
        {
            GameObject copy;
            // Families 8 to 15 become Fleet objects and the rest plain GameObjects. The id is
            // increased before use, so with id at 10 the copy gets 11 and id stays at 11.
            if (Family.Of(real.Type) is >= 8U and < 16U) copy = new Fleet(real.Type, owner, ++this.id); else copy = new GameObject(real.Type, owner, ++this.id);
            // Damage fields are copied only on request, so an undamaged copy keeps the defaults of
            // a new object.
            if (damage)
            {
                copy.HullDamage = real.HullDamage;
                copy.SquadSizeDamage = real.SquadSizeDamage;
                copy.CriticalHits = real.CriticalHits;
            }

            into.Add(copy);
            var draftable = Family.Of(real.Type) is >= 28U and < 32U;
            // Only draftables (family 28 to 31) and capital ships get an entry. It holds whether
            // the owner is our side, k.Value for the type, and the capital ship's Hull. Hull is 0
            // for draftables or when no capital ship record matches the type.
            if (draftable || Family.IsCapitalShip(real.Type)) { var dictionary = this.values; var value = copy; var flag = owner == this.gpy.Side; var num = this.k.Value(real.Type); uint value2; if (!draftable) { var capitalShipRecord = System.Linq.Enumerable.FirstOrDefault(this.game.Definitions.CapitalShips, r => r.Common.Ref == real.Type); if (capitalShipRecord == null) value2 = 0U; else value2 = capitalShipRecord.Hull; } else value2 = 0U; dictionary[value] = (flag, num, (int)value2); }
            return copy;
        }

        internal bool gqc(GameObject y)
        {
            var item = Family.Of(y.Type);
            // Our own usable objects of family 28 to 31.
            var result = item >= 28U && item < 32U && y.Usable && y.Owner == this.gpy.Side;
            return result;
        }

        /// <summary>
        /// Enemy views whose type falls in the 28 to 32 range as tested by In.
        /// </summary>
        internal bool gqd(ViewObject v) => v.Owner == this.gpy.Enemy && v.In(28U, 32U);
    }

    private sealed class zt
    {
        public GameObject real;
        internal bool gqe(OpenSWR.Data.Dat.CapitalShipRecord r) => r.Common.Ref == real.Type;
    }

    private sealed class zw
    {
        public Agent a;
        public GameState game;
        public OpenSWRController gqi;
        public System.Collections.Generic.List<uint> covertKinds;
        public OpenSWRController.IdleProbe p;
        public System.Func<(uint, GameObject, System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>), bool> gqj;
        internal bool gqk(OpenSWR.Data.Dat.SpecialForceRecord f) => f.Common.Ref == a.Type;
        internal bool gql(uint kind, GameObject target, System.Collections.Generic.List<Agent> team, System.Collections.Generic.List<Agent> decoys)
        {
            bool result;
            // An unknown kind fails outright. Otherwise an empty Validate result counts as
            // eligible.
            if (OpenSWRController.TypeOf(game, kind) is { } type) { var ok = MissionEligibility.Validate(game, 576, gqi.Side, type.Common.Ref, team, decoys, target); result = !ok.HasValue; } else result = false;
            return result;
        }

        internal bool gqm((uint, GameObject, string) x) => covertKinds.Contains(x.Item1);
        internal bool gqn(OpenSWRController.Covert x) => covertKinds.Contains(x.Kind);
        internal bool gqo(System.Collections.Generic.KeyValuePair<(uint, uint), string> e) => covertKinds.Contains(e.Key.Item1);
        internal bool gqp(uint kind, GameObject t) => gql(kind, t, new System.Collections.Generic.List<Agent>(1) { a }, new System.Collections.Generic.List<Agent>());
        internal bool gqq(uint kind, GameObject t, System.Collections.Generic.List<Agent> team)
        {
            bool result;
            // An empty team never qualifies. Otherwise the stored agent is tried as the only
            // decoy.
            if (team.Count > 0) result = gql(kind, t, team, new System.Collections.Generic.List<Agent>(1) { a }); else result = false;
            return result;
        }

        /// <summary>
        /// True when the agent qualifies alone, or as the only decoy for the candidate's team.
        /// </summary>
        internal bool gqr((uint, GameObject, System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>) x) => gqp(x.Item1, x.Item2) || gqq(x.Item1, x.Item2, x.Item3);
        /// <summary>
        /// gqs and gqt split candidates by whether the probe already logged a drop for the same
        /// kind and target Ref.
        /// </summary>
        internal bool gqs((uint, GameObject, System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>) x) => p.Dropped.ContainsKey(new(x.Item1, x.Item2.Ref));
        internal bool gqt((uint, GameObject, System.Collections.Generic.List<Agent>, System.Collections.Generic.List<Agent>) x) => !p.Dropped.ContainsKey(new(x.Item1, x.Item2.Ref));
    }

    private sealed class zx
    {
        public uint kind;
        public OpenSWRController.zw gqu;
        /// <summary>
        /// Tests the stored agent alone, with no decoys, against each listed system for the stored
        /// kind.
        /// </summary>
        internal bool gqv((StarSystem, string) x) => gqu.gql(kind, x.Item1, new System.Collections.Generic.List<Agent>(1) { gqu.a }, new System.Collections.Generic.List<Agent>());
    }

    private sealed class zy
    {
        public GameState game;
        public OpenSWRController gqw;
        public OpenSWRController.Known k;
        public System.Func<ViewObject, bool> gqx;
        public System.Func<GameObject, int> gqy;
        internal bool gqz(StarSystem s)
        {
            Seen seen = Knowledge.See(this.game, s, this.gqw.Side);
            Owner owner = seen.Owner;
            // Reads the known view for our side, so a system is an enemy target only while that
            // view shows it undestroyed and owned by the enemy.
            return !seen.Destroyed && owner == this.gqw.Enemy;
        }

        /// <summary>
        /// Adds the TroopCapacity of every capital ship known inside f, with 0 when its record is
        /// missing, to the count of objects in range 16 to 20 one level further down. Example:
        /// capacities 4 and 2 plus 3 such objects gives 9.
        /// </summary>
        internal int gra(GameObject f) => System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(this.k.Contents(f), v => Family.IsCapitalShip(v.Object.Type)), v => (int)(System.Linq.Enumerable.FirstOrDefault(game.Definitions.CapitalShips, r => r.Common.Ref == v.Object.Type)?.TroopCapacity ?? 0U)) + System.Linq.Enumerable.Count(System.Linq.Enumerable.SelectMany(this.k.Contents(f), v => this.k.Contents(v.Object)), v => v.In(16U, 20U));
        /// <summary>
        /// Enemy fleets that gra finds able to carry at least one troop.
        /// </summary>
        internal bool grd(ViewObject v) => v.Object is Fleet && v.Owner == this.gqw.Enemy && this.gra(v.Object) > 0;
        internal int gre(GameObject f) => this.k.Strength(f, this.gqw.Enemy);
    }

    private sealed class aaa
    {
        public StarSystem s;
        public OpenSWRController.zy grg;
        /// <summary>
        /// Travel days from e to the stored system s, with CascadeDays passed as the last argument.
        /// </summary>
        internal int grh(StarSystem e) => Orders.TravelDays(this.grg.game, e, this.s, CascadeDays);
    }

    private sealed partial class aao
    {
        public OpenSWRController.Known k;
        public OpenSWRController gsl;
        public GameState game;
        public System.Collections.Generic.List<Fleet> fleets;
        public System.Collections.Generic.HashSet<GameObject> used;
        public System.Collections.Generic.List<StarSystem> enemies;
        public System.Collections.Generic.List<StarSystem> candidates;
        public Sector home;
        public StarSystem siege;
        public StarSystem sieged;
        public System.Func<int, bool> gsm;
        public System.Func<uint, bool> gsn;
        public System.Func<Fleet, bool> gso;
        public System.Func<OpenSWRController.AttackGroup, bool> gsp;
        public System.Func<OpenSWRController.AttackGroup, bool> gsq;
        public System.Func<Fleet, bool> gsr;
        public System.Func<StarSystem, bool> gss;
        public System.Func<OpenSWRController.AttackGroup, bool> gst;
        public System.Func<OpenSWRController.AttackGroup, Fleet> gsu;
    }
}
