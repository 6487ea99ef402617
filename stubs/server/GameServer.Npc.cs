// Stands in for the game server (a separate program, not in this repository): NPC talk, shops and quests.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	/// <summary>The answer "storage" opens the character's storage; any other answer is the id of the NPC's next page.</summary>
	private void OnTalk(Session session, Talk talk)
	{
		if (session.Character is not { } me || Npc(me, talk.NpcId) is not { } npc) return;
		if (talk.Choice == "storage" && npc.Pages.Values.Any(p => p.Choices.Any(c => c.Id == "storage")))
		{
			me.Bank.NpcId = npc.Id;
			SendBank(session, "", true);
			return;
		}
		if (!npc.Pages.TryGetValue(talk.Choice, out var row)) return;
		// Talking to the NPC a taken quest names counts its step.
		bool stepped = false;
		foreach (var (id, have) in me.Quests)
		{
			var steps = world.Quests.First(q => q.Id == id).Steps;
			for (int i = 0; i < steps.Count; i++)
				if (steps[i].Talk == npc.Name && have[i] < steps[i].Need) { have[i]++; stepped = true; }
		}
		session.Send(Page(me, npc, row), MsgType.NpcPage);
		if (stepped) SendQuestLog(session);
	}

	/// <summary>count 1 buys a good by name, or a buy-back lot (item_id); a count below 0 sells that many of a bag item (item_id, else the name).</summary>
	private void OnShop(Session session, ShopOrder order)
	{
		if (session.Character is not { } me || Npc(me, order.NpcId) is not { Goods.Count: > 0 } npc) return;
		string? reason;
		if (order.Count < 0)
		{
			var item = order.ItemId != 0 ? Bagged(me, order.ItemId) : me.Items.FirstOrDefault(i => i.Equipped == "" && i.Name == order.Name);
			var ware = item == null ? null : Ware(npc, item.Name);
			reason = item == null ? "You have none to sell." : ware is not { Sell: > 0 } ? "This shop does not buy that." : null;
			if (reason == null)
			{
				int n = Math.Min(-order.Count, Math.Max(1, item!.Count));
				me.Gold += ware!.Sell * n;
				me.Sold.Insert(0, Take(me.Items, item, n));
			}
		}
		else if (order.ItemId != 0)
		{
			var lot = me.Sold.FirstOrDefault(i => i.Id == order.ItemId);
			var ware = lot == null ? null : Ware(npc, lot.Name);
			reason = ware == null ? "That is no longer here." : me.Gold < ware.Sell ? "You don't have enough gold." : FreeSlot(me) < 0 ? "Your bag is full." : null;
			if (reason == null)
			{
				AddToBag(me, Take(me.Sold, lot!, 1));
				me.Gold -= ware!.Sell;
			}
		}
		else
		{
			var ware = Ware(npc, order.Name);
			reason = ware == null ? "That is not sold here." : ware.Stock == 0 ? "Sold out." : me.Gold < ware.Price ? "You don't have enough gold."
				: !AddToBag(me, NewItem(bases[ware.Item])) ? "Your bag is full." : null;
			if (reason == null)
			{
				me.Gold -= ware!.Price;
				if (ware.Stock > 0) ware.Stock--;
			}
		}
		if (reason != null) { Refuse(session, reason); return; }
		Result(session);
		session.Send(Page(me, npc, null), MsgType.NpcPage);
	}

	/// <summary>Accepts an available quest or turns in a ready one: gold and the bag by ActionResult, experience by Progress.</summary>
	private void OnQuestAct(Session session, QuestAct act)
	{
		if (session.Character is not { } me || Npc(me, act.NpcId) is not { } npc) return;
		var quest = world.Quests.FirstOrDefault(q => q.Id == act.Id && q.Giver == npc.Name && !me.QuestsDone.Contains(q.Id));
		if (quest == null) return;
		bool taken = me.Quests.TryGetValue(quest.Id, out var have);
		if (act.Op == "accept" && !taken) me.Quests[quest.Id] = new int[quest.Steps.Count];
		else if (act.Op == "turnin" && taken && Ready(quest, have!))
		{
			me.Quests.Remove(quest.Id);
			me.QuestsDone.Add(quest.Id);
			me.Gold += quest.RewardGold;
			Result(session);
			Gain(session, quest.RewardExp);
		}
		else return;
		SendQuestLog(session);
		session.Send(Page(me, npc, npc.Pages[""]), MsgType.NpcPage);
	}

	/// <summary>A talk page with its goods and the NPC's quests; without a row, only the shop and quests (the shop's refresh).</summary>
	private NpcPage Page(Character me, Actor npc, TalkPage? row)
	{
		var page = new NpcPage { NpcId = npc.Id, Name = npc.Name, Shop = row?.Shop ?? true };
		if (row != null)
		{
			page.Lines.AddRange(row.Lines);
			page.Choices.AddRange(row.Choices);
		}
		if (page.Shop)
		{
			foreach (var ware in npc.Goods)
			{
				var item = bases[ware.Item];
				page.Goods.Add(new ShopGood
				{
					Name = item.Name, Image = item.Image, Price = ware.Price, Sell = ware.Sell, Stock = ware.Stock,
					Have = me.Items.Where(i => i.Equipped == "" && i.Name == item.Name).Sum(i => Math.Max(1, i.Count)),
				});
			}
			foreach (var lot in me.Sold)
				if (Ware(npc, lot.Name) is { } ware)
					page.Goods.Add(new ShopGood { Name = lot.Name, Image = lot.Image, Price = ware.Sell, Stock = lot.Count, ItemId = lot.Id, Buyback = true });
		}
		foreach (var quest in world.Quests.Where(q => q.Giver == npc.Name && !me.QuestsDone.Contains(q.Id)))
		{
			me.Quests.TryGetValue(quest.Id, out var have);
			var brief = new QuestBrief
			{
				Id = quest.Id, Title = quest.Title, Story = quest.Story, RewardExp = quest.RewardExp, RewardGold = quest.RewardGold,
				State = have == null ? "available" : Ready(quest, have) ? "ready" : "active",
			};
			brief.Steps.AddRange(Steps(quest, have ?? new int[quest.Steps.Count]));
			page.Quests.Add(brief);
		}
		return page;
	}

	/// <summary>Taken quests as cards; each giver NPC marked "available" or "ready".</summary>
	private void SendQuestLog(Session session)
	{
		var me = session.Character!;
		var log = new QuestLog();
		foreach (var quest in world.Quests.Where(q => !me.QuestsDone.Contains(q.Id)))
		{
			bool taken = me.Quests.TryGetValue(quest.Id, out var have);
			if (taken)
			{
				var card = new QuestCard { Id = quest.Id, Title = quest.Title, Ready = Ready(quest, have!) };
				card.Steps.AddRange(Steps(quest, have!));
				log.Cards.Add(card);
			}
			if ((!taken || Ready(quest, have!)) && Actors.FirstOrDefault(a => a.Kind == "npc" && a.Name == quest.Giver && a.MapId == me.MapId) is { } giver)
				log.Marks.Add(new QuestMark { Name = giver.Name, MapId = giver.MapId, X = giver.X, Y = giver.Y, Kind = taken ? "ready" : "available" });
		}
		session.Send(log, MsgType.QuestLog);
	}

	private static IEnumerable<QuestStep> Steps(QuestRow quest, int[] have) => quest.Steps.Select((s, i) => new QuestStep { Label = s.Label, Have = have[i], Need = s.Need });

	private static bool Ready(QuestRow quest, int[] have) => Steps(quest, have).All(s => s.Have >= s.Need);

	private Actor? Npc(Character me, ulong id) => Actors.FirstOrDefault(a => a.Id == id && a.Kind == "npc" && a.MapId == me.MapId);

	private Ware? Ware(Actor npc, string name) => npc.Goods.FirstOrDefault(w => bases[w.Item].Name == name);

	/// <summary>Takes n of a stack out of a list: the item itself when that is all of it, else a split-off copy with its own id.</summary>
	private Item Take(List<Item> from, Item item, int n)
	{
		if (n >= item.Count)
		{
			from.Remove(item);
			return item;
		}
		item.Count -= n;
		var part = item.Clone();
		(part.Id, part.Count) = (++lastItemId, n);
		return part;
	}
}
