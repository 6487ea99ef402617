// Stands in for the game server (a separate program, not in this repository): the bag, worn gear, the belt, ground items, the staff item maker.
using System.Text.Json;
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	/// <summary>Where an item can be worn; "ring2" and "bracelet2" take a second ring or bracelet.</summary>
	private static readonly string[] Wearing = { "weapon", "armour", "helmet", "necklace", "bracelet", "bracelet2", "ring", "ring2", "torch", "amulet", "boots", "belt", "stone", "poison", "mount", "arrow" };
	private const int BagSize = 64;
	/// <summary>data/items rows by id, data/potions.json rows by name.</summary>
	private readonly Dictionary<string, ItemBaseRow> bases = new();
	private readonly Dictionary<string, SupplyRow> supplies = new();
	private int stackSize;
	/// <summary>Bag items have their own ids.</summary>
	private ulong lastItemId;

	/// <summary>An item of a base row, its stats at the top of each range; element is "" or an enchantment.</summary>
	private Item NewItem(ItemBaseRow row, string element = "") => new()
	{
		Id = ++lastItemId, Kind = row.Kind, Name = row.Name, Image = row.Image, Shape = row.Shape, Count = 1,
		Stats = JsonSerializer.Serialize(new
		{
			@base = row.Id, grade = "common", ilevel = 1, element, set = row.Set, quality = 100,
			stats = row.Stats.ToDictionary(r => r.Stat, r => r.Max), classStats = new { },
		}),
	};

	/// <summary>A potion joins a stack of its name while it fits; anything else takes the first free cell.</summary>
	private bool AddToBag(Character me, Item item)
	{
		if (supplies.ContainsKey(item.Name) && me.Items.FirstOrDefault(i => i.Equipped == "" && i.Name == item.Name && i.Count + item.Count <= stackSize) is { } stack)
		{
			stack.Count += item.Count;
			return true;
		}
		int slot = FreeSlot(me);
		if (slot < 0) return false;
		item.Slot = slot;
		me.Items.Add(item);
		return true;
	}

	private static int FreeSlot(Character me) => Enumerable.Range(0, BagSize).FirstOrDefault(s => !me.Items.Any(i => i.Equipped == "" && i.Slot == s), -1);

	private static Item? Bagged(Character me, ulong id) => me.Items.FirstOrDefault(i => i.Id == id && i.Equipped == "");

	/// <summary>The whole bag, gold and belt after a change.</summary>
	private static void Result(Session session, SkillState? skill = null)
	{
		var me = session.Character!;
		var result = new ActionResult { Ok = true, Gold = me.Gold, Skill = skill };
		result.Items.AddRange(me.Items);
		result.Belt.AddRange(me.Belt);
		session.Send(result, MsgType.ActionResult);
	}

	private static void Refuse(Session session, string reason) => session.Send(new ActionResult { Reason = reason }, MsgType.ActionResult);

	private static void Deny(Session s, string action, string reason) => s.Send(new Reject { Action = action, Reason = reason }, MsgType.Reject);

	/// <summary>A bag item moves to a cell; an item already there takes its old cell.</summary>
	private void OnPlace(Session session, ItemAction act)
	{
		if (session.Character is not { } me) return;
		if (Bagged(me, act.ItemId) is not { } item || act.Slot is < 0 or >= BagSize) { Refuse(session, "That can't go there."); return; }
		if (me.Items.FirstOrDefault(i => i.Equipped == "" && i.Slot == act.Slot) is { } there) there.Slot = item.Slot;
		item.Slot = act.Slot;
		Result(session);
	}

	/// <summary>A worn item comes off into the bag; a bag item goes on in the named slot, and what was there takes its cell.</summary>
	private void OnEquip(Session session, ItemAction act)
	{
		if (session.Character is not { } me) return;
		if (me.Items.FirstOrDefault(i => i.Id == act.ItemId) is not { } item) { Refuse(session, "No such item."); return; }
		if (item.Equipped != "")
		{
			if (FreeSlot(me) is var slot && slot < 0) { Refuse(session, "Your bag is full."); return; }
			(item.Equipped, item.Slot) = ("", slot);
		}
		else if (!Wearing.Contains(act.Name) || act.Name.TrimEnd('2') != item.Kind) { Refuse(session, "That is not worn there."); return; }
		else
		{
			if (me.Items.FirstOrDefault(i => i.Equipped == act.Name) is { } off) { off.Equipped = ""; off.Slot = item.Slot; }
			item.Equipped = act.Name;
		}
		Result(session);
		ToMap(me.MapId, me.State(), MsgType.Entity, session);
	}

	/// <summary>A potion from the bag (item_id) or the first of a belt slot's name (slot) restores hp or mana as data/potions.json says.</summary>
	private void OnUseItem(Session session, ItemAction act)
	{
		if (session.Character is not { } me) return;
		var item = act.ItemId != 0 ? Bagged(me, act.ItemId)
			: act.Slot is >= 0 and < 6 && me.Belt[act.Slot] != "" ? me.Items.FirstOrDefault(i => i.Equipped == "" && i.Name == me.Belt[act.Slot]) : null;
		if (item == null || !supplies.TryGetValue(item.Name, out var supply)) { Refuse(session, item == null ? "None left." : "That can't be used."); return; }
		if (supply.Restore is "hp" or "full") me.Hp = Math.Min(me.MaxHp, me.Hp + supply.Amount);
		if (supply.Restore is "mana" or "full") me.Mp = Math.Min(me.MaxMp, me.Mp + supply.Amount);
		if (--item.Count < 1) me.Items.Remove(item);
		Result(session);
		ToMap(me.MapId, me.State(), MsgType.Entity);
	}

	/// <summary>A bag item, or slot = an amount of gold, is laid at the player's feet.</summary>
	private void OnDropItem(Session session, ItemAction act)
	{
		if (session.Character is not { } me) return;
		Actor drop;
		if (act.ItemId == 0)
		{
			if (act.Slot < 1 || act.Slot > me.Gold) { Refuse(session, "You don't have that much gold."); return; }
			me.Gold -= act.Slot;
			// 115 is the gold picture of Items.mir, as the bag's gold row shows it.
			drop = new Actor { Name = $"Gold ({act.Slot})", Sprite = "115", Gold = act.Slot };
		}
		else if (Bagged(me, act.ItemId) is { } item)
		{
			me.Items.Remove(item);
			drop = new Actor
			{
				Name = item.Count > 1 ? $"{item.Name} ({item.Count})" : item.Name, Loot = item,
				Sprite = item.Kind == "gem" ? $"gem:{item.Shape}:{item.Tier}" : item.Image.ToString(),
			};
		}
		else { Refuse(session, "No such item."); return; }
		(drop.Id, drop.Kind, drop.MapId, drop.X, drop.Y) = (++lastId, "item", me.MapId, me.X, me.Y);
		Actors.Add(drop);
		Result(session);
		ToMap(me.MapId, drop.State(), MsgType.Entity);
	}

	/// <summary>A ground item on or beside the player's cell goes into the bag, gold into the purse.</summary>
	private void OnPickup(Session session, ItemAction act)
	{
		if (session.Character is not { } me) return;
		var drop = Actors.FirstOrDefault(a => a.Id == act.ItemId && a.Kind == "item");
		string? reason = drop == null ? "gone"
			: drop.MapId != me.MapId || Math.Max(Math.Abs(drop.X - me.X), Math.Abs(drop.Y - me.Y)) > 1 ? "nothing nearby"
			: drop.Loot != null && !AddToBag(me, drop.Loot) ? "Your bag is full."
			: null;
		if (reason != null) { Deny(session, "pickup", reason); return; }
		me.Gold += drop!.Gold;
		Actors.Remove(drop);
		Result(session);
		ToMap(me.MapId, new Despawn { Id = drop.Id }, MsgType.Despawn);
	}

	/// <summary>A belt slot takes a potion's name (from item_id, or name when moved) or is cleared.</summary>
	private void OnSetBelt(Session session, ItemAction act)
	{
		if (session.Character is not { } me) return;
		string name = act.Name;
		if (act.ItemId != 0) name = Bagged(me, act.ItemId) is { Kind: "potion" or "bundle" } item ? item.Name : "";
		if (act.Slot is < 0 or > 5 || act.ItemId != 0 && name == "") { Refuse(session, "Only potions go on the belt."); return; }
		me.Belt[act.Slot] = name;
		Result(session);
	}

	/// <summary>Staff make an item of any data/items row: "id" or "id|element".</summary>
	private void OnGrantItem(Session session, GrantItem grant)
	{
		if (session.Character is not { } me) return;
		string[] parts = grant.BaseId.Split('|');
		string? reason = session.Account!.Role != "admin" ? "Only staff can create items."
			: !bases.TryGetValue(parts[0], out var row) ? "No such item."
			: !AddToBag(me, NewItem(row, parts.Length > 1 ? parts[1] : "")) ? "Your bag is full."
			: null;
		if (reason != null) Refuse(session, reason);
		else Result(session);
	}

	private sealed class ItemFile { public List<ItemBaseRow> Bases = new(); }
	private sealed class PotionFile { public int StackSize; public List<SupplyRow> Items = new(); }
}
