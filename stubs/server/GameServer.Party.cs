// Stands in for the game server (a separate program, not in this repository): groups.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	/// <summary>The leader (or someone alone) invites; the invitee joins the inviter's group; the leader promotes and removes.
	/// Every member, and whoever was invited or removed, gets the new state.</summary>
	private void OnParty(Session session, PartyAct act)
	{
		if (session.Character is not { } me) return;
		var party = me.Party;
		var other = Characters.Values.FirstOrDefault(c => act.Op == "invite" ? c.Name == act.Name : c.Id == act.MemberId);
		string note = "";
		switch (act.Op)
		{
			case "invite" when other == null || other == me || Online(other) == null || other.Party != null || !other.PartyInvites || party?.Leader is { } l && l != me.Id:
				note = $"{act.Name} cannot be invited.";
				other = null;
				break;
			case "invite":
				other!.PartyInviter = me;
				note = $"{other.Name} is invited.";
				break;
			case "accept" when me.PartyInviter is { } from && party == null:
				party = me.Party = from.Party ??= new Party { Leader = from.Id, Members = { from.Id } };
				party.Members.Add(me.Id);
				me.PartyInviter = null;
				break;
			case "decline":
				me.PartyInviter = null;
				break;
			case "leave" when party != null:
				Drop(me);
				break;
			case "kick" or "promote" when party?.Leader == me.Id && other?.Party == party && other != me:
				if (act.Op == "kick") Drop(other!);
				else party.Leader = other!.Id;
				break;
			case "set_invites":
				me.PartyInvites = act.AllowInvites;
				break;
		}
		foreach (var c in (party?.Members.Select(id => Characters[id]) ?? []).Append(other).Distinct())
			if (c != null && c != me) Online(c)?.Send(PartyOf(c), MsgType.Party);
		session.Send(PartyOf(me, note), MsgType.Party);
	}

	/// <summary>Takes a member out; the next one leads when the leader goes, and a group of one ends.</summary>
	private void Drop(Character c)
	{
		var party = c.Party!;
		party.Members.Remove(c.Id);
		c.Party = null;
		if (party.Leader == c.Id) party.Leader = party.Members[0];
		if (party.Members.Count > 1) return;
		Characters[party.Members[0]].Party = null;
	}

	private PartyState PartyOf(Character c, string note = "")
	{
		var state = new PartyState { AllowInvites = c.PartyInvites, Note = note, InviteFrom = c.PartyInviter?.Name ?? "" };
		if (c.Party is not { } party) return state;
		state.LeaderId = party.Leader;
		state.Members.AddRange(party.Members.Select(id => Characters[id]).Select(m => new PartyMember
		{
			Id = m.Id, Name = m.Name, Level = m.Level, Hp = m.Hp, MaxHp = m.MaxHp, Mp = m.Mp, MaxMp = m.MaxMp,
			Leader = m.Id == party.Leader, ClassId = m.ClassId, X = m.X, Y = m.Y, MapId = m.MapId,
		}));
		return state;
	}

	/// <summary>The character's group, or the character alone, gets the party state again.</summary>
	private void SendParty(Character c)
	{
		foreach (var m in c.Party?.Members.Select(id => Characters[id]) ?? [c]) Online(m)?.Send(PartyOf(m), MsgType.Party);
	}

	/// <summary>The session playing a character, if it is in the world.</summary>
	private Session? Online(Character c) => Playing().FirstOrDefault(s => s.Character == c);
}
