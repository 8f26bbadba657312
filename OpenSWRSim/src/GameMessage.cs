/*
 * Holds one game message with its text, media codes and linked ids, serialized to JSON with some
 * fields omitted, and Listed decides whether it appears under a given tab.
 */
using System.Text.Json.Serialization;
using OpenSWR.Data;

namespace OpenSWR.Sim;

public sealed class GameMessage
{
	public int						Id { get; set; }
	public int						Day { get; set; }
	public int						Category { get; set; }
	public int						Type { get; set; }
	public MessageText				Title { get; set; } = null!;
	public List<MessageText>		Body { get; set; } = null!;
	public string?					Text { get; set; }
	public int						Picture { get; set; }
	public int						Overlay { get; set; }
	public int						Sound { get; set; }
	/// <summary>
	/// Voice, AdvisorCode, Assault and Defender are written to JSON only when not at their default
	/// (0, false or null).
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int Voice { get; set; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int AdvisorCode { get; set; }
	public uint						Subject { get; set; }
	public uint						Encyclopedia { get; set; }
	public uint						Mission { get; set; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Assault { get; set; }
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public Owner? Defender { get; set; }
	[JsonIgnore] public Owner? Attacker { get; set; }
	[JsonIgnore] public List<GameObject>[]? Strike { get; set; }
	public bool						New { get; set; }
	public bool						Read { get; set; }

	public bool Listed(int tab)
	{
		switch (Kind)
		{
			case 3:
			case 4:
			case 5:
			case 7:
			// Tab 0 shows all but category 512; any other tab needs Category equal to it, e.g. tab
			// 4 and Category 4.
			case 8: return tab == 0 ? Category != 512 : Category == tab;
		}

		return false;
	}

	/// <summary>
	/// Defaults to 3, so new messages pass the Kind check in Listed.
	/// </summary>
	public int						Kind { get; set; } = 3;
}
