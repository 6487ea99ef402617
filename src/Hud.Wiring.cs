using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    // -------- guild ranks --------

    // The blank row at the foot of the rank list: a name typed there becomes a new rank.
    private void WireRankAdder(LineEdit fresh, Button add)
    {
        void Add()
        {
            // Both the add button and Enter in the field lead here, so empty or whitespace-only
            // names are dropped before anything is sent.
            string rankName = (fresh.Text ?? "").Trim();
            if (rankName.Length == 0) return;
            // The field is cleared before the command goes out, so a second Enter sends nothing.
            fresh.Text = "";
            GuildCommand?.Invoke(new GuildAct { Op = "add_rank", RankName = rankName });
        }

        add.Pressed += Add;
        fresh.TextSubmitted += _ => Add();
    }

    // One existing rank: rename it in place, open its abilities, or remove it.
    // The save button only shows while the typed name differs from the saved one.
    private void WireRankRow(LineEdit name, Button save, Button cog, Button remove,
        long rankId, string saved, int perms, bool lead)
    {
        void Save()
        {
            string rankName = (name.Text ?? "").Trim();
            // Sending the unchanged name would only repeat the stored rank, so it returns early.
            if (rankName.Length == 0 || rankName == saved) return;
            // The abilities may have changed since the row was drawn; send the latest.
            int permissions = perms;
            if (shownGuild != null)
            {
                foreach (GuildRank rank in shownGuild.Ranks)
                {
                    // No early break: if several ranks share the id, the last one's permissions
                    // win; with no match, the row's original perms stay.
                    if (rank.Id == rankId) permissions = rank.Permissions;
                }
            }
            GuildCommand?.Invoke(new GuildAct
            {
                Op = "edit_rank", RankId = rankId, RankName = rankName, Permissions = permissions,
            });
        }

        // Trimmed text is compared with the saved name, so added spaces alone never reveal the
        // save button.
        name.TextChanged += text => save.Visible = (text ?? "").Trim() != saved;
        name.TextSubmitted += _ => Save();
        save.Pressed += Save;
        cog.Pressed += () => OpenAbilities(cog, rankId, saved, perms, lead);
        remove.Pressed += () => GuildCommand?.Invoke(new GuildAct { Op = "delete_rank", RankId = rankId });
    }

    // -------- options --------

    private void WireOptions(CheckButton minimap, HSlider opacity, Label opacityValue, Button keys)
    {
        minimap.Toggled += on => SetMinimapShown(on);
        opacity.ValueChanged += value =>
        {
            // The slider runs in percent; 40 becomes 0.4 opacity.
            UiLook.SetPanelOpacity((float)value / 100f);
            opacityValue.Text = $"{Mathf.RoundToInt((float)value)}%";
        };
        keys.Pressed += () => Toggle("keys");
    }
}
