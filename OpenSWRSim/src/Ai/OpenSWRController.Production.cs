/*
 * Gives orders to the idle manufacturing managers of this side in one pass, visiting them over the
 * side's own systems in descending manager key. Each manager with no orders, not yet in used and
 * with at least one unsuspended facility is handled by its kind: construction picks a facility and
 * a site, training picks reconnaissance units, agents, troops or teams, and a ship yard picks
 * hulls or fighters for a hangar. The running maintenance figure free, the used set, the deficit,
 * the troop count, the scout shortfall and the defence-site list are shared by all managers, so
 * each order shrinks what later managers see. Each manager gets a reason through Why, and the pass
 * stops as soon as the command budget reported by Room runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim.Ai
{
	public sealed partial class OpenSWRController
	{
		/// <summary>The special force the teams are trained from: the cheapest buildable type that goes on more than
		/// reconnaissance</summary>
		SdRecord? CovertForce(GameState game) => AgentTypes(game).Where(t => t.Kinds.Any(x => x != 84u))
			.OrderBy(t => t.Record.MaintenanceCost).ThenBy(t => t.Record.Common.Ref)
			.Select(t => game.Definitions.Resolve(t.Record.Common.Ref)).FirstOrDefault(r => r is not null);

		/// <summary>Gives each idle manufacturing manager of this side an order: a facility, troops
		/// or special forces, or a ship, and notes why a manager stays idle.</summary>
		internal void Production(GameState game, Known k, HashSet<GameObject> used, int deficit, SectorMap map)
		{
			var side = game.Sides[Side];
			// Reasons are cleared first so that they describe only this pass.
			IdleReasons?.Clear();
			var reconTypes = ReconTypes(game, Side);
			// The scout shortfall is lowered by each reconnaissance order, so later training
			// managers ask for fewer units.
			var scoutsShort = ScoutUnitsMissing(game, map);
			// True while the side owns no facility of family 41. The first construction manager
			// that takes the training-facility branch sets it false, so only one such facility is
			// queued per pass.
			var needCarrier = !game.Facilities.Any(f => f.Owner == Side && Family.Of(f.Type) == 41u);
			// With capacity 100, reserve 9 gives 90 < 100 and turns economy-only on, while reserve
			// 30 gives 120 > 100 and turns it off. Reserve 20 fails both tests, so the previous
			// setting is kept. Without LateEconomy the mode is always off.
			var reserve = side.MaintenanceCapacity - side.MaintenanceAllocated;
			if (!On(Feature.LateEconomy)) EconomyOnly = false;
			else if (10 * reserve < side.MaintenanceCapacity) EconomyOnly = true;
			else if (4 * reserve > side.MaintenanceCapacity) EconomyOnly = false;
			var home = map.Home;
			var homeOrigin = home != null
				? game.Systems.Where(x => x.Owner == Side).OrderBy(x => x.Key).FirstOrDefault() : null;
			// Equal to reserve at first, but it is passed by ref to Build and goes down as orders
			// take maintenance. Reserve stays fixed for the test above.
			var free = side.MaintenanceCapacity - side.MaintenanceAllocated;
			var capacity = side.MaintenanceCapacity;
			var stars = Own(game);
			var troops = OwnTroops(game);
			var plan = CurrentPlan = Plan(game, k, map);
			// This set is shared by every TrainAgents call in this pass.
			var trained = new HashSet<uint>();
			// Construction managers take sites from the front and remove them, so each site is
			// given to at most one manager. Rim sites are appended, so they are served only after
			// the ordinary ones.
			var sites = On(Feature.DoctrineDefence) ? DoctrineDefenceSites(game, k) : DefenceSites(game, k);
			if (RimFirsting) sites.AddRange(RimDefenceSites(game));
			// Keyed by manager: the ship case looks up its own manager to find the wing fleet it
			// must fill.
			var ordered = On(Feature.DoctrineFighterYard) ? FighterYards(game) : null;
			var hangarOrdered = new Dictionary<Fleet, int>();
			var wingYards = On(Feature.Wings) ? WingYards(game, k, used, ordered) : null;
			// Counts the family-42 orders placed under EconomyFirst and is fed back into later
			// picks.
			var embarkedN = 0;
			var enemies = game.Systems.Where(x => x.Owner != null && x.Owner != Side).ToList();
			var economyHome = map.Home;
			// The pairs are materialised and sorted before any command is issued, so the loop
			// order is fixed for the whole pass.
			foreach (var (s, m) in stars.SelectMany(s => ScreenViews.Managers(s, Side)
					.Select(m => (s, m))).OrderByDescending(x => x.m.Key).ToList())
			{
				// Out of command budget: the managers still waiting are told so and the turn ends.
				if (!Room)
				{
					// Every manager not yet in used is labelled, including ones already passed
					// over: busy if it has orders, otherwise budget.
					if (IdleReasons != null)
						foreach (var (_, idle) in stars.SelectMany(x => ScreenViews.Managers(x, Side)
								.Select(y => (x, y))).Where(x => !used.Contains(x.y)))
							Why(idle, idle.Orders.Count > 0 ? "busy" : "budget");
					return;
				}
				// Managers failing this test fall to the final else, which records busy, used,
				// suspended or no facility.
				if (!used.Contains(m) && m.Orders.Count <= 0
					&& Economy.Members(m).Any(f => !f.Suspended))
				{
					// A default reason, recorded before the branches below record more specific
					// ones.
					Why(m, "no order");
					switch (m.Kind)
					{
						case ManufacturingKind.Construction:
							// The branches are tried in priority order: economy-only skips
							// straight to the money branch below; then comes a training facility
							// while no family-41 facility exists; then the first defence site
							// whose maintenance fits free; then the EconomyFirst pick; and last a
							// production facility when free is at least a quarter of capacity.
							SdRecord? order = null; StarSystem? at = null;
							if (EconomyOnly) { }
							else if (needCarrier && TrainingFacility(game, free) is { } train)
							{ order = train; at = stars
								.Where(x => x.Energy > x.UsedEnergy).OrderBy(map.RingOf)
								.ThenBy(x => _values.GetValueOrDefault(x.Ref)).ThenBy(x => x.Key).FirstOrDefault(); needCarrier = false; }
							else if (sites.Count > 0 && !(game.MaintenanceCost(sites[0].Item2.Common.Ref) > free))
							{ var (site, def) = sites[0]; order = def; at = site; sites.RemoveAt(0); }
							else if (On(Feature.EconomyFirst))
							{
								(order, at) = EconomyFirstPick(
									game, m, s, free, embarkedN, _ => true, economyHome);
								if (order != null && Family.Of(order.Common.Ref) == 42u)
									embarkedN++;
							}
							else if (4 * free >= capacity && ProductionFacility(game, free) is { } prod)
							{ order = prod; at = stars.Where(s => s.Energy > s.UsedEnergy && s.Owner == Side)
										.OrderBy(s => s.Contents.Count(x => Family.Of(x.Type) is >= 40 and < 44)).ThenByDescending(s => s.RawMaterials - s.UsedRaw)
										.ThenBy(s => s.Key).FirstOrDefault(); }
							// Here the production facility itself was unavailable. Calling it with
							// unlimited maintenance tells whether it is missing entirely or only
							// too costly.
							if (IdleReasons != null && order == null && !EconomyOnly && !On(Feature.EconomyFirst)
								&& 4 * free >= capacity)
								Why(m, ProductionFacility(game, int.MaxValue) == null
									? "gated: production facility busy-manager + mine 25 %"
									: "gated: production facility maintenance + mine 25 %");
							// Short of money: the cheaper of a factory and a mine.
							if (order == null && (EconomyOnly || (4 * free < capacity && !On(Feature.EconomyFirst))))
							{
								// Balances the two families, with ties going to 44: two of each
								// picks 44, while three of 44 against two of 45 picks 45.
								var family = OwnFacilities(game, 44) <= OwnFacilities(game, 45) ? 44u : 45u;
								order = Pick(game, 42u, family, false);
								if (order == null) Why(m, "none buildable");
								// Without LateEconomy the site is the system with the most spare
								// raw materials. With it, the site is the innermost ring and then
								// the highest value.
								at = !On(Feature.LateEconomy)
									? stars.Where(x => x.Energy > x.UsedEnergy)
										.OrderByDescending(x => x.RawMaterials - x.UsedRaw).ThenBy(x => x.Key).FirstOrDefault()
									: stars.Where(x => x.Energy > x.UsedEnergy)
										.OrderBy(map.RingOf).ThenByDescending(x => _values.GetValueOrDefault(x.Ref)).ThenBy(x => x.Key)
										.FirstOrDefault();
							}
							if (order != null && at == null) Why(m, "no site");
							if (order != null && at != null)
							{
								// A manager aimed elsewhere is only retargeted this pass and
								// builds on a later one. A failed Issue reads refused while budget
								// remains, and budget once it is gone.
								if (!ReferenceEquals(m.TargetKey, at))
									Why(m, Issue(game, new Command(CommandType.Retarget, Side) { Targets = [(m, 0)],
										ArgRef = at }, used) ? "retarget"
										: Room ? "refused" : "budget");
								else Why(m, Build(game, CommandType.BuildFacility, m, order, 1, ref free, used)
									> 0 ? "ordered" : _buildFail);
							}
							break;

						case ManufacturingKind.Training:
							// Reconnaissance special forces, while scouts are short.
							var covert = scoutsShort <= 0 ? null : Research
								.Buildable(game, Side, 41u)
								.Where(r => reconTypes.Contains(r.Common.Ref))
								.OrderBy(r => game.MaintenanceCost(r.Common.Ref))
								.ThenBy(r => r.Common.Ref).FirstOrDefault();
							// Reconnaissance training comes first only outside a deficit and when
							// the plan ranks special forces at least as high as troops. Any
							// success ends this manager's turn.
							if (deficit == 0 && covert is not null && plan.SpecialForces >= plan.Troops)
							{
								var n = Build(game, CommandType.BuildTraining, m, covert, scoutsShort, ref free, used);
								Why(m, n > 0 ? "ordered" : _buildFail);
								scoutsShort -= n;
								if (n > 0) break;
							}
							if (On(Feature.Agents) && deficit == 0 && plan.SpecialForces >= plan.Troops
								&& TrainAgents(game, m, ref free, used, trained)) break;
							// With Need.Total 12 and 9 troops, need is 3. A positive deficit
							// overrides this, and the result never drops below 0.
							var need = deficit > 0 ? deficit : Math.Max(0, Need.Total - troops);
							Why(m, need > 0 ? "none buildable" : "need met");
							if (need > 0 && (On(Feature.DoctrineTroops) ? DoctrineTroop(game, deficit, free)
								: Pick(game, 41u, 16u, true)) is { } t)
							{
								// While in deficit, the manager first moves to a system at risk that
								// is short of what it keeps, and trains there on a later pass.
								if (deficit > 0 && stars.FirstOrDefault(x => AtRisk(x)
										&& x.Contents.Count(y => OwnTroop(y, Side)) < Keep(x))
										is { } hot
									&& !ReferenceEquals(m.TargetKey, hot))
								{
									// Retargeting uses this pass's order for the manager, so no
									// troops are trained here.
									Why(m, Issue(game, new Command(CommandType.Retarget, Side)
										{ Targets = [(m, 0)], ArgRef = hot }, used)
										? "retarget" : Room ? "refused" : "budget");
									break;
								}
								var n = Build(game, CommandType.BuildTraining, m, t, need, ref free, used);
								Why(m, n > 0 ? "ordered" : _buildFail);
								// Lowering the deficit and raising the troop count keeps later
								// managers from training the same shortfall again. For example, a
								// deficit of 5 with 2 built leaves 3.
								if (deficit > 0) deficit -= n;
								troops += n;
								if (n > 0) break;
							}
							// This is a fallback once troops are not needed or not built. Unlike
							// the first reconnaissance attempt, it ignores the plan ranking.
							if (deficit == 0 && covert is not null)
							{
								var n = Build(game, CommandType.BuildTraining, m, covert, scoutsShort, ref free, used);
								if (n > 0) Why(m, "ordered");
								scoutsShort -= n;
							}
							if (On(Feature.Agents) && deficit == 0 && m.Orders.Count == 0
								&& !used.Contains(m)) TrainAgents(game, m, ref free, used, trained);
							// The shortfall counts special forces that are not scouts: ForceNeed 4
							// with 5 special forces, 2 of them scouts, gives 4 - 3 = 1.
							if ((On(Feature.Teams) || On(Feature.Intel)) && deficit == 0 && m.Orders.Count == 0
								&& !used.Contains(m) && plan.SpecialForces >= plan.Troops
								&& ForceNeed - (SpecialForces(game).Count - ScoutUnits(game).Count) is var forceShort
								&& forceShort > 0
								&& CovertForce(game) is { } team)
							{
								var n = Build(game, CommandType.BuildTraining, m, team, forceShort, ref free, used);
								if (n > 0) Why(m, "ordered");
							}
							break;

						case ManufacturingKind.Ship:
							{
							// The manager fills its assigned wing. The tug flag is true when the
							// manager's system holds the wing, and only then may the generic
							// fighter pick stand in for the doctrine fighter.
							if (ordered is not null && ordered.TryGetValue(m, out var wing))
							{
								var withTug = ReferenceEquals(s, wing.Container);
								Why(m, "gated: fighter yard");
								if ((DoctrineFighter(game, k, free, !withTug)
									?? (withTug ? Pick(game, 40u, 28u, true) : null)) is not { } df) break;
								if (!ReferenceEquals(m.TargetKey, wing))
									Issue(game, new Command(CommandType.Retarget, Side) { Targets = [(m, 0)],
										ArgRef = wing }, used);
								else Build(game, CommandType.BuildShip, m, df, FighterRoom(game, wing), ref free, used);
								break;
							}
							// A yard is an unused own fleet in this system with hangar room for
							// fighters.
							var yard = s.Contents.OfType<Fleet>()
								.Where(f => f.Owner == Side && !used.Contains(f)
									&& FighterRoom(game, f) > 0).OrderBy(f => f.Key).FirstOrDefault();
							var def = !On(Feature.DoctrineProduction)
								? Pick(game, 40u, 28u, true)
								: (DoctrineFighter(game, k, free) ?? Pick(game, 40u, 28u, true));
							// With the Fighters feature, a tie between fighters and capital ships
							// favours fighters. Without it, fighters must strictly lead. Both
							// versions need a yard here and a fighter type.
							bool fightersFirst = On(Feature.Fighters)
								? plan.Fighters > 0 && plan.Fighters >= plan.CapitalShips && yard is not null && def != null
								: plan.Fighters > plan.CapitalShips && yard is not null && def != null;
							if (On(Feature.DoctrineProduction) && yard is not null && def != null) fightersFirst = true;
							// No yard here: fighters for a carrier elsewhere with room in its hangar.
							if (On(Feature.DoctrineProduction) && yard is null
								&& plan.Fighters > 0 && plan.Fighters >= plan.CapitalShips
								&& DoctrineFighter(game, k, free, true) is { } dfar
								&& RemoteCarrier(game, m, s, f => FreeHangar(game, f)) is { } remote)
							{
								if (!ReferenceEquals(m.TargetKey, remote))
									Issue(game, new Command(CommandType.Retarget, Side) { Targets = [(m, 0)],
										ArgRef = remote }, used);
								else Build(game, CommandType.BuildShip, m, dfar, FighterRoom(game, remote), ref free, used);
								break;
							}
							// Capital-ship records that are buildable now, excluding the Death
							// Star.
							var hulls = Research.Buildable(game, Side, 40u)
								.Where(r => Family.IsCapitalShip(r.Common.Ref) && !DeathStar.IsDeathStar(r.Common.Ref)).ToList();
							int Index(SdRecord r) => Field(game, r.Common.Ref, SdField.ResearchOrder);
							// Only hulls with a positive value are kept, highest research order
							// first.
							var fighters = hulls.Where(r => k.Value(r.Common.Ref) > 0)
								.OrderByDescending(Index).ThenBy(r => r.Common.Ref).ToList();
							var first = hulls.OrderByDescending(Index).ThenBy(r => r.Common.Ref).FirstOrDefault();
							// When no capital ships are planned, or the best valued hull is not
							// the highest-ranked hull overall, the list is re-sorted to lowest
							// research order first and then highest value.
							if (On(Feature.Fighters) && fighters.Count > 0 && (plan.CapitalShips <= 0 || first is not null
								&& fighters[0] != first))
							{
								var fighterValue = def == null ? 0 : k.Value(def.Common.Ref);
								fighters = fighters.OrderBy(Index).ThenByDescending(r => k.Value(r.Common.Ref))
									.ThenBy(r => r.Common.Ref).ToList();
							}
							// Doctrine production replaces the list with at most the single
							// doctrine ship.
							if (On(Feature.DoctrineProduction))
							{
								var d = DoctrineShip(game, k, free);
								fighters = d is null ? [] : [d];
							}
							if (wingYards is not null && !fightersFirst && wingYards.TryGetValue(m, out var wingOrders)
								&& WingOrder(game, k, m, s, wingOrders, fighters.FirstOrDefault(), ref free, used)) break;
							// Refused means candidates exist, gated means hulls exist but none has
							// value, and none buildable means no capital hull can be built at all.
							Why(m, fighters.Count > 0 ? "refused" : hulls.Count > 0 ? "gated: maintenance" : "none buildable");
							if (!fightersFirst && fighters.Count > 0)
							{
								if (On(Feature.Fighters) && StaleTarget(m, s))
								{
									Why(m, Issue(game, new Command(CommandType.Retarget, Side) { Targets = [(m, 0)],
										ArgRef = s }, used) ? "retarget" : Room ? "refused" : "budget");
									break;
								}
								// Only one hull is ordered per manager per pass.
								var built = Build(game, CommandType.BuildShip, m, fighters[0], 1, ref free, used) > 0;
								Why(m, built ? "ordered" : _buildFail);
								if (built) break;
							}
							// Without a fighter type or a local yard nothing more is built, though
							// the manager may be pulled back to its own system.
							if (def is null || yard is null)
							{
								if (On(Feature.Fighters) && StaleTarget(m, s))
									Why(m, Issue(game, new Command(CommandType.Retarget, Side) { Targets = [(m, 0)],
										ArgRef = s }, used) ? "retarget" : Room ? "refused" : "budget");
								break;
							}
							// The fighter count is the free hangar space under the Fighters
							// feature, and the fighter room otherwise.
							if (!ReferenceEquals(m.TargetKey, yard))
								Why(m, Issue(game, new Command(CommandType.Retarget, Side) { Targets = [(m, 0)], ArgRef = yard }, used)
									? "retarget" : Room ? "refused" : "budget");
							else Why(m, Build(game, CommandType.BuildShip, m, def, On(Feature.Fighters) ? FreeHangar(game, yard)
								: FighterRoom(game, yard), ref free, used) > 0 ? "ordered" : _buildFail);
							break;
							}
					}
				}
				else Why(m, m.Orders.Count > 0 ? "busy" : used.Contains(m) ? "used"
					: Economy.Members(m).Any() ? "suspended" : "no facility");
			}
		}
	}
}
