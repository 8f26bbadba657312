using OpenSWR.Data;

namespace OpenSWR.Sim.Ai;

/// <summary>
/// AI for one empire: diplomacy, research, production, move orders and the
/// threat map.
/// </summary>
public sealed partial class OpenSWRController : Controller {
	// ---- strategic assessment ------------------------------------------------------

	internal readonly record struct SpacePrediction(double Win, double OwnLost, double EnemyLost);

	/// <summary>
	/// Setters are internal, so code outside this assembly can read the probe but not change these
	/// values.
	/// </summary>
	public sealed class IdleProbe {
		public int Day { get; internal set; }

		public int PoolMaintenance { get; internal set; }

		public double PoolTarget { get; internal set; }

		/// <summary>
		/// Non-null when the covert step exited early, naming that exit's
		/// feedback line. A caller owns clearing it once folded in.
		/// </summary>
		internal string CovertSkipped { get; set; }

		/// <summary>
		/// A set, so an agent added twice is held only once.
		/// </summary>
		internal HashSet<Agent> SuccessSkipped { get; } = new();

		public List<(uint PlanetId, uint Date, string Action, string Evidence)> Idle { get; } = new();

		/// <summary>
		/// Before and after counts share the same uint key, so the two dictionaries can be compared
		/// entry by entry.
		/// </summary>
		public Dictionary<uint, int> CandidatesBefore { get; } = new();
		public Dictionary<uint, int> CandidatesAfter { get; } = new();
		public Dictionary<uint, int> Sent { get; } = new();

		internal List<(StarSystem System, string Envelope)> Espionage { get; } = new();

		internal List<(StarSystem System, string Policy)> Recon { get; } = new();

		public List<(uint PlanetId, GameObject Target, string Date)> Considered { get; } = new();

		internal List<Covert> Final { get; } = new();

		/// <summary>
		/// Keyed by a pair of ids; a repeated pair overwrites the earlier reason.
		/// </summary>
		internal Dictionary<(uint, uint), string> Dropped { get; } = new();
	}

	// ---- external state -----------------------------------------------------------

	internal sealed record AssaultThreat(StarSystem System, List<GameObject> Fleets, int Strength,
		int Troops, int LandingDays);

	public sealed record AssaultSeen(int Day, uint System, bool Seen, int WarningDays,
		int AttackerStrength, int AttackerTroops, int FleetStrength, int FleetDays);

	// Tracker no-launch outcomes: why a build did not queue.
	public sealed record NoLaunch(int Day, bool Group, string Reason);

	/// <summary>
	/// Short is nullable, so a decision can carry no Short value.
	/// </summary>
	public sealed record SwarmTroopDecision(int Day, uint Fleet, uint Target, int Ships,
		int Room, int Need, char? Short);

	/// <summary>
	/// A class rather than a record so that Won can be filled in later while the landing figures
	/// stay fixed from construction.
	/// </summary>
	public sealed class AssaultLanding {
		public AssaultLanding(int day, uint target, int landed, int need) {
			Day = day;
			Target = target;
			Landed = landed;
			Need = need;
		}

		public int Day { get; }
		public uint Target { get; }
		public int Landed { get; }
		public int Need { get; }
		/// <summary>
		/// Null until an outcome is recorded; true or false afterwards.
		/// </summary>
		public bool? Won { get; set; }
	}
}
