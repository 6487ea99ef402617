// Stands in for the game server (a separate program, not in this repository): personal storage.
using MirNext.Protocol;

namespace MirNext.StubServer;

public sealed partial class GameServer
{
	private const int BankCeiling = 50, BankTabs = 5, SlotPrice = 100, TabPrice = 500;

	/// <summary>Acts on the storage opened at an NPC: items in and out (slot -1 = the first free), moved, gold in and out, more slots or a tab bought.</summary>
	private void OnStorage(Session session, StorageAct act)
	{
		if (session.Character is not { } me || act.NpcId == 0 || act.NpcId != me.Bank.NpcId) return;
		var bank = me.Bank;
		var stored = bank.Items.FirstOrDefault(s => s.Item.Id == act.ItemId);
		bool tab = act.Tab >= 0 && act.Tab < bank.Slots.Count;
		int cell = !tab ? -1 : act.Slot < 0 ? Enumerable.Range(0, bank.Slots[act.Tab]).FirstOrDefault(s => !Stored(bank, act.Tab, s), -1)
			: act.Slot < bank.Slots[act.Tab] ? act.Slot : -1;
		string? reason = null, note = "";
		bool purse = true;
		switch (act.Op)
		{
			case "deposit" when Bagged(me, act.ItemId) is { } item:
				if (cell < 0 || Stored(bank, act.Tab, cell)) { reason = "There is no room there."; break; }
				me.Items.Remove(item);
				bank.Items.Add(new StorageItem { Item = item, Tab = act.Tab, Slot = cell });
				break;
			case "withdraw" when stored != null:
				if (act.Slot >= 0 && act.Slot < BagSize && !me.Items.Any(i => i.Equipped == "" && i.Slot == act.Slot))
				{
					stored.Item.Slot = act.Slot;
					me.Items.Add(stored.Item);
				}
				else if (!AddToBag(me, stored.Item)) { reason = "Your bag is full."; break; }
				bank.Items.Remove(stored);
				break;
			case "move" when stored != null:
				if (cell < 0) { reason = "There is no room there."; break; }
				if (bank.Items.FirstOrDefault(s => s.Tab == act.Tab && s.Slot == cell) is { } there) (there.Tab, there.Slot) = (stored.Tab, stored.Slot);
				(stored.Tab, stored.Slot) = (act.Tab, cell);
				purse = false;
				break;
			case "deposit_gold" when act.Gold > 0:
				if (act.Gold > me.Gold) { reason = "You don't have that much gold."; break; }
				(me.Gold, bank.Gold) = (me.Gold - act.Gold, bank.Gold + act.Gold);
				break;
			case "withdraw_gold" when act.Gold > 0:
				if (act.Gold > bank.Gold) { reason = "Storage doesn't hold that much gold."; break; }
				(me.Gold, bank.Gold) = (me.Gold + act.Gold, bank.Gold - act.Gold);
				break;
			case "buy_slots" when tab && bank.Slots[act.Tab] < BankCeiling:
				if (me.Gold < SlotPrice) { reason = "You don't have enough gold."; break; }
				me.Gold -= SlotPrice;
				bank.Slots[act.Tab] += 10;
				note = "10 more slots unlocked.";
				break;
			case "buy_tab" when bank.Slots.Count < BankTabs:
				if (me.Gold < TabPrice) { reason = "You don't have enough gold."; break; }
				me.Gold -= TabPrice;
				bank.Slots.Add(10);
				note = "A new tab is yours.";
				break;
			default: return;
		}
		if (reason == null && purse) Result(session);
		SendBank(session, reason ?? note, false);
	}

	private static bool Stored(Bank bank, int tab, int slot) => bank.Items.Any(s => s.Tab == tab && s.Slot == slot);

	private static void SendBank(Session session, string note, bool open)
	{
		var bank = session.Character!.Bank;
		var state = new StorageState { Gold = bank.Gold, SlotPrice = SlotPrice, TabPrice = TabPrice, Note = note, Open = open, NpcId = bank.NpcId };
		state.Slots.AddRange(bank.Slots);
		state.Items.AddRange(bank.Items);
		session.Send(state, MsgType.Storage);
	}
}
