// Stands in for the game server (a separate program, not in this repository): groups and pets.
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

	/// <summary>The group's members with their pets; out of a group, a character with pets is its only member.</summary>
	private PartyState PartyOf(Character c, string note = "")
	{
		var state = new PartyState { AllowInvites = c.PartyInvites, Note = note, InviteFrom = c.PartyInviter?.Name ?? "", PetMode = c.PetMode, LeaderId = c.Party?.Leader ?? 0 };
		foreach (var m in c.Party?.Members.Select(id => Characters[id]) ?? (Pets(c).Any() ? [c] : []))
		{
			var member = new PartyMember
			{
				Id = m.Id, Name = m.Name, Level = m.Level, Hp = m.Hp, MaxHp = m.MaxHp, Mp = m.Mp, MaxMp = m.MaxMp,
				Leader = m.Id == state.LeaderId, ClassId = m.ClassId, X = m.X, Y = m.Y, MapId = m.MapId,
			};
			member.Companions.AddRange(Pets(m).Select(p => new PartyCompanion { Id = p.Id, Name = p.Name, Hp = p.Hp, MaxHp = p.MaxHp, X = p.X, Y = p.Y, MapId = p.MapId }));
			state.Members.Add(member);
		}
		return state;
	}

	/// <summary>The character's group, or the character alone, gets the party state again.</summary>
	private void SendParty(Character c)
	{
		foreach (var m in c.Party?.Members.Select(id => Characters[id]) ?? [c]) Online(m)?.Send(PartyOf(m), MsgType.Party);
	}

	private IEnumerable<Actor> Pets(Character c) => Actors.Where(a => a.Kind == "summon" && a.Owner == c.Id);

	/// <summary>Recall brings all pets or one to the owner's side, on the owner's map; dismiss takes one away; a mode
	/// is kept (pets told to guard or stay don't follow). The owner and its group see the pets again.</summary>
	private void OnPet(Session session, PetAct act)
	{
		if (session.Character is not { } me) return;
		foreach (var pet in Pets(me).Where(p => act.Op == "recall_all" || act.Op is "recall" or "dismiss" && p.Id == act.Id).ToList())
		{
			bool gone = act.Op == "dismiss";
			if (gone || pet.MapId != me.MapId) ToMap(pet.MapId, new Despawn { Id = pet.Id }, MsgType.Despawn);
			if (gone) { Actors.Remove(pet); continue; }
			pet.MapId = me.MapId;
			(pet.X, pet.Y) = Beside(me);
			ToMap(me.MapId, pet.State(), MsgType.Entity);
		}
		if (act.Op == "mode") me.PetMode = act.Mode;
		SendParty(me);
	}

	/// <summary>After the owner's step (dx, dy its signs) the first following pet steps into the cell behind the owner,
	/// and each other one into the cell the one ahead left.</summary>
	private void Follow(Character owner, int dx, int dy)
	{
		if (owner.PetMode is "guard" or "stay") return;
		int x = owner.X - dx, y = owner.Y - dy;
		foreach (var pet in Pets(owner).Where(p => p.MapId == owner.MapId).ToList())
		{
			(pet.X, pet.Y, x, y) = (x, y, pet.X, pet.Y);
			ToMap(pet.MapId, pet.State(), MsgType.Entity);
		}
	}

	/// <summary>The first open cell around a character, else its own.</summary>
	private (int, int) Beside(Character c)
	{
		for (int i = 0; i < 9; i++)
		{
			int x = c.X + i % 3 - 1, y = c.Y + i / 3 - 1;
			if (i != 4 && Walkable(c, x, y) && !Occupied(c.MapId, x, y)) return (x, y);
		}
		return (c.X, c.Y);
	}

	/// <summary>The session playing a character, if it is in the world.</summary>
	private Session? Online(Character c) => Playing().FirstOrDefault(s => s.Character == c);
}
