// Stands in for the game server (a separate program, not in this repository): looking at a character, friends.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	private void OnLook(Session session, LookAct look)
	{
		if (session.Character == null || !Characters.TryGetValue(look.CharacterId, out var c)) return;
		var result = new LookResult
		{
			CharacterId = c.Id, Name = c.Name, ClassId = c.ClassId, Level = c.Level, Gender = c.Gender, MaxHp = c.MaxHp, MaxMp = c.MaxMp,
		};
		result.Items.AddRange(c.Items.Where(i => i.Equipped != ""));
		session.Send(result, MsgType.Look);
	}

	/// <summary>"open" sends the list; "add" takes a character's name, "remove" drops one.</summary>
	private void OnFriend(Session session, FriendAct act)
	{
		if (session.Character is not { } me) return;
		if (act.Op == "add" && act.Name != me.Name && !me.Friends.Contains(act.Name) && Characters.Values.Any(c => c.Name == act.Name))
			me.Friends.Add(act.Name);
		else if (act.Op == "remove") me.Friends.Remove(act.Name);
		var state = new FriendState();
		foreach (string name in me.Friends)
			state.Rows.Add(new FriendRow { Name = name, Online = Playing().Any(s => s.Character!.Name == name) });
		session.Send(state, MsgType.Friend);
	}
}
