// Stands in for the game server (a separate program, not in this repository): accounts, characters, entering the world.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	private void OnAuth(Session session, Auth auth)
	{
		Accounts.TryGetValue(auth.Name, out var account);
		if (auth.Register)
		{
			if (account != null) { Fail(session, "That account name is taken."); return; }
			account = new Account { Name = auth.Name, Password = auth.Password, Role = world.Staff.Contains(auth.Name) ? "admin" : "player" };
			Accounts[account.Name] = account;
		}
		else if (account == null) { Fail(session, "No such account."); return; }
		else if (account.Password != auth.Password) { Fail(session, "Wrong password."); return; }
		session.Account = account;
		SendRoster(session);
	}

	private void OnCreateCharacter(Session session, CreateCharacter create)
	{
		if (session.Account == null) { Fail(session, "Sign in first."); return; }
		if (Characters.Values.Any(c => c.Name == create.Name)) { Fail(session, "That name is taken."); return; }
		classes.TryGetValue(create.ClassId, out var power);
		var character = new Character
		{
			Id = ++lastId, Name = create.Name, ClassId = create.ClassId, Gender = create.Gender,
			MapId = world.Map, X = world.StartX, Y = world.StartY,
			MaxHp = power?.Hp > 0 ? power.Hp : 100, MaxMp = power?.Mp > 0 ? power.Mp : 50,
		};
		character.Hp = character.MaxHp;
		character.Mp = character.MaxMp;
		character.Gold = world.StartGold;
		foreach (string id in world.Kit) AddToBag(character, NewItem(bases[id]));
		// A new character knows its class's spells at level 1.
		character.Skills = ClassSkills(create.ClassId);
		Characters[character.Id] = character;
		session.Account.Characters.Add(character.Id);
		SendRoster(session);
	}

	private List<SkillState> ClassSkills(string classId) => spells.Where(s => s.ClassId == classId).Select(s => s.Id).Distinct().Select(id => new SkillState { SpellId = id, Level = 1 }).ToList();

	private void OnEnterWorld(Session session, EnterWorld enter)
	{
		if (session.Account == null || !session.Account.Characters.Contains(enter.CharacterId)) { Fail(session, "No such character."); return; }
		var me = Characters[enter.CharacterId];
		session.Character = me;
		var ok = new LoginOk
		{
			Protocol = 1, CharacterId = me.Id, Name = me.Name, ClassId = me.ClassId, Gender = me.Gender, MapId = me.MapId,
			X = me.X, Y = me.Y, Direction = me.Direction, Hp = me.Hp, MaxHp = me.MaxHp, Mp = me.Mp, MaxMp = me.MaxMp,
			Gold = me.Gold, Level = me.Level, Xp = me.Xp, XpToNext = ToNext(me),
			Role = session.Account.Role,
		};
		ok.Skills.AddRange(me.Skills);
		ok.Items.AddRange(me.Items);
		ok.Belt.AddRange(me.Belt);
		ok.ActionBar.AddRange(me.ActionBar);
		session.Send(ok, MsgType.LoginOk);
		SendSnapshot(session);
		SendQuestLog(session);
		// The group, pets, the guild and the invite settings as they were left.
		session.Send(PartyOf(me), MsgType.Party);
		session.Send(StateOf(me, ""), MsgType.Guild);
		ToMap(me.MapId, me.State(), MsgType.Entity, session);
	}

	private void SendRoster(Session session)
	{
		var ok = new AuthOk { Role = session.Account!.Role, Name = session.Account.Name };
		foreach (var c in session.Account.Characters.Select(id => Characters[id]))
			ok.Characters.Add(new CharacterChoice { Id = c.Id, Name = c.Name, ClassId = c.ClassId, Gender = c.Gender });
		session.Send(ok, MsgType.AuthOk);
	}

	private static void Fail(Session session, string reason) => session.Send(new LoginFail { Reason = reason }, MsgType.LoginFail);
}
