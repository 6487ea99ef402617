// Stands in for the game server (a separate program, not in this repository): guilds.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	public readonly List<Guild> Guilds = new();
	private long lastGuild;

	/// <summary>The ability bit an act needs (Hud.cs names them); the leader's title holds all ten.</summary>
	private static int Need(string op) => op switch
	{
		"invite" => 1, "kick" => 2, "move" or "withdraw" => 4, "withdraw_gold" => 8, "delete_notice" => 16, "set_tax" => 32,
		"ally" or "war" or "ally_accept" or "ally_decline" or "break_ally" or "end_war" => 64, "buy_buff" => 128,
		"new_rank" or "rename_rank" or "edit_rank" or "delete_rank" => 256, "assign" => 512, _ => 0,
	};
	private const int AllAbilities = 1023, BlessingCost = 200_000;

	/// <summary>Acts, then sends each member of every guild touched (and whoever was invited or removed) its own state;
	/// "open" or "create" without a guild or an invitation is answered with the "create" prompt.</summary>
	private void OnGuild(Session session, GuildAct act)
	{
		if (session.Character is not { } me) return;
		var touched = new List<Guild?> { GuildOf(me) };
		var other = Characters.Values.FirstOrDefault(c => act.Op == "invite" ? c.Name == act.Name : c.Id == (ulong)act.CharacterId);
		string note = GuildAction(me, act, other, touched) ?? "";
		foreach (var s in Playing())
		{
			var c = s.Character!;
			if (c != me && c != other && !touched.Any(g => g?.Members.ContainsKey(c.Id) == true)) continue;
			var state = StateOf(c, c == me ? note : "");
			if (c == me && state.Id == 0 && state.InviteName == "" && act.Op is "open" or "create") state.Prompt = "create";
			s.Send(state, MsgType.Guild);
		}
	}

	/// <summary>Changes the guilds as the act asks; returns a refusal or a note.</summary>
	private string? GuildAction(Character me, GuildAct act, Character? other, List<Guild?> touched)
	{
		var g = GuildOf(me);
		if (act.Op == "set_invites") me.GuildInvites = act.AllowInvites;
		else if (g == null)
		{
			if (act.Op == "create")
			{
				g = new Guild { Id = ++lastGuild, Name = act.Name, LastId = 2, Members = { [me.Id] = 1 } };
				g.Ranks.Add(new GuildRank { Id = 1, Name = "Leader", Leader = true, Permissions = AllAbilities });
				g.Ranks.Add(new GuildRank { Id = 2, Name = "Member" });
				Guilds.Add(g);
			}
			else if (act.Op == "accept" && GuildOf(me.GuildInviter) is { } join) join.Members[me.Id] = join.Ranks[^1].Id;
			if (act.Op is "accept" or "decline") me.GuildInviter = null;
			touched.Add(g ?? GuildOf(me));
		}
		else if ((Abilities(g, me) & Need(act.Op)) != Need(act.Op)) return "Your title does not allow that.";
		else
		{
			var rank = g.Ranks.FirstOrDefault(r => r.Id == act.RankId);
			var stored = g.Items.FirstOrDefault(s => s.Item.Id == act.ItemId);
			var them = Guilds.FirstOrDefault(x => x != g && (x.Name == act.Name || x.Id == act.GuildId));
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			switch (act.Op)
			{
				case "invite":
					if (other == null || Online(other) == null || GuildOf(other) != null || !other.GuildInvites) return $"{act.Name} cannot be invited.";
					other.GuildInviter = me;
					return $"{other.Name} is invited.";
				case "leave":
					if (Leads(g, me) && g.Members.Count > 1) return "Hand the lead on first.";
					g.Members.Remove(me.Id);
					if (g.Members.Count > 0) break;
					Guilds.Remove(g);
					foreach (var x in Guilds) x.Relations.Remove(g.Id);
					break;
				case "kick" or "transfer" or "assign" when other == null || !g.Members.ContainsKey(other.Id) || Leads(g, other) || act.Op == "transfer" && !Leads(g, me):
				case "rename_rank" or "edit_rank" or "delete_rank" or "assign" when rank == null || rank.Leader && act.Op != "rename_rank":
				case "delete_rank" when g.Ranks.Count == 2:
					return "That cannot change.";
				case "kick":
					g.Members.Remove(other!.Id);
					break;
				case "transfer":
					(g.Members[me.Id], g.Members[other!.Id]) = (g.Members[other.Id], g.Members[me.Id]);
					break;
				case "assign":
					g.Members[other!.Id] = rank!.Id;
					break;
				case "new_rank":
					g.Ranks.Insert(g.Ranks.Count - 1, new GuildRank { Id = ++g.LastId, Name = act.RankName });
					break;
				case "rename_rank" or "edit_rank":
					rank!.Name = act.RankName;
					if (act.Op == "edit_rank") rank.Permissions = act.Permissions;
					break;
				case "delete_rank":
					g.Ranks.Remove(rank!);
					foreach (var id in g.Members.Where(m => m.Value == rank!.Id).Select(m => m.Key).ToList()) g.Members[id] = g.Ranks[^1].Id;
					break;
				case "set_tax":
					g.Tax = Math.Clamp(act.Tax, 0, 100);
					break;
				case "deposit_gold" or "withdraw_gold":
					int gold = act.Op == "deposit_gold" ? act.Gold : -act.Gold;
					if (me.Gold < gold || g.Gold < -gold) return "Not enough gold.";
					me.Gold -= gold;
					g.Gold += gold;
					Log(g, me, gold > 0 ? "deposited" : "withdrew", $"{act.Gold:N0} gold");
					break;
				case "deposit" or "move":
					var item = act.Op == "move" ? stored?.Item : Bagged(me, act.ItemId);
					int slot = act.Slot >= 0 ? act.Slot : FirstFree(g.Items.Where(s => s.Tab == act.Tab).Select(s => s.Slot));
					if (item == null || g.Items.Any(s => s.Tab == act.Tab && s.Slot == slot)) return "That cannot go there.";
					if (stored != null) (stored.Tab, stored.Slot) = (act.Tab, slot);
					else
					{
						me.Items.Remove(item);
						g.Items.Add(new StorageItem { Item = item, Tab = act.Tab, Slot = slot });
						Log(g, me, "deposited", item.Name);
					}
					break;
				case "withdraw" when stored != null:
					if (!AddToBag(me, stored.Item)) return "Your bag is full.";
					g.Items.Remove(stored);
					Log(g, me, "withdrew", stored.Item.Name);
					break;
				case "post":
					g.Notices.Add(new GuildNotice { Id = ++g.LastId, Author = me.Name, Title = act.Title, Body = act.Body, AtUnix = now });
					break;
				case "delete_notice":
					g.Notices.RemoveAll(n => n.Id == act.NoticeId);
					break;
				case "buy_buff":
					if (g.Gold < BlessingCost) return $"The guild needs {BlessingCost:N0} gold.";
					g.Gold -= BlessingCost;
					(g.Buff, g.BuffUntil) = ("experience", now + 3600);
					break;
				case "ally" or "war" or "ally_accept" when them != null && (act.Op != "ally_accept" || g.Relations.GetValueOrDefault(them.Id) == "inbound"):
					(g.Relations[them.Id], them.Relations[g.Id]) = act.Op switch { "ally" => ("request", "inbound"), "war" => ("war", "war"), _ => ("ally", "ally") };
					touched.Add(them);
					break;
				case "ally_decline" or "break_ally" or "end_war" when them != null:
					g.Relations.Remove(them.Id);
					them.Relations.Remove(g.Id);
					touched.Add(them);
					break;
			}
			if (act.Op.Contains("deposit") || act.Op.Contains("withdraw"))
				Result(Online(me)!);
		}
		return null;
	}

	/// <summary>"!~text" goes to the guild's members online and into its chat history.</summary>
	private void GuildSay(Character me, string text)
	{
		if (GuildOf(me) is not { } g) return;
		g.Chat.Add(new GuildChatLine { Who = me.Name, Text = text, AtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
		var line = new ChatLine { Text = $"{me.Name}: {text}", Kind = ChatKind.ChatGuild };
		foreach (var s in Playing())
			if (g.Members.ContainsKey(s.Character!.Id)) s.Send(line, MsgType.Chat);
	}

	private GuildState StateOf(Character c, string note)
	{
		var state = new GuildState { AllowInvites = c.GuildInvites, Note = note, InviteName = c.GuildInviter?.Name ?? "", InviteGuild = GuildOf(c.GuildInviter)?.Id ?? 0 };
		if (GuildOf(c) is not { } g) return state;
		string Title(long id) => g.Ranks.First(r => r.Id == id).Name;
		state.MergeFrom(new GuildState
		{
			Id = g.Id, Name = g.Name, Level = 1, Gold = g.Gold, Tax = g.Tax, MyRank = Title(g.Members[c.Id]), Permissions = Abilities(g, c),
			BuffName = g.Buff, BuffUntilUnix = g.BuffUntil, Ranks = { g.Ranks }, Logs = { g.Logs }, Chat = { g.Chat }, Notices = { g.Notices }, Items = { g.Items },
			Members = { g.Members.Select(m => (Id: m.Key, Rank: m.Value, C: Characters[m.Key])).Select(m => new GuildMember
				{ CharacterId = (long)m.Id, Name = m.C.Name, Level = m.C.Level, Rank = Title(m.Rank), RankId = m.Rank, Online = Online(m.C) != null, ClassId = m.C.ClassId }) },
			Relations = { g.Relations.Select(r => new GuildRelation { GuildId = r.Key, Name = Guilds.First(x => x.Id == r.Key).Name, Kind = r.Value }) },
		});
		return state;
	}

	private Guild? GuildOf(Character? c) => c == null ? null : Guilds.FirstOrDefault(g => g.Members.ContainsKey(c.Id));

	private static bool Leads(Guild g, Character c) => g.Ranks.First(r => r.Id == g.Members[c.Id]).Leader;

	private static int Abilities(Guild g, Character c) => Leads(g, c) ? AllAbilities : g.Ranks.First(r => r.Id == g.Members[c.Id]).Permissions;

	private static void Log(Guild g, Character who, string action, string detail) =>
		g.Logs.Add(new GuildLog { Who = who.Name, Action = action, Detail = detail, AtUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });

	/// <summary>The lowest cell not in use.</summary>
	private static int FirstFree(IEnumerable<int> used) => Enumerable.Range(0, int.MaxValue).First(i => !used.Contains(i));
}
