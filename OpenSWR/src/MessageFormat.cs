/*
 * Turns game messages into display strings: a message's own text wins, otherwise templates are
 * filled through Assets.Message, with Alliance or Empire arguments swapped for their side asset.
 */
using System.Linq;
using OpenSWR.Data;
using OpenSWR.Sim;

/// <summary>
/// Resolves game messages into display text.
/// </summary>
public static class MessageFormat
{
	private static object Arg(MessageArg a)
	{
		if (a.Side is Owner.Alliance or Owner.Empire)
			return Assets.Side(a.Side == Owner.Alliance);
		return a.Text ?? "";
	}

	public static string Text(OpenSWR.Sim.MessageText? t)
		=> t == null ? "" : Assets.Message(t.Template,
			t.Args.Select(Arg).ToArray());

	public static string Title(GameMessage m)
		=> m.Text ?? Text(m.Title);

	/// <summary>
	/// Body templates are joined with no separator; a null body yields an empty string.
	/// </summary>
	public static string Body(GameMessage m)
		=> m.Text ?? string.Concat((m.Body ?? []).Select(Text));
}
