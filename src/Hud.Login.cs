/*
 * Builds the HUD's sign-in screen: a centred row holding a plate with the account form and a news
 * panel beside it. The plate's padded column holds two pages: the account page, shown first, and a
 * hidden character roster page, so switching screens is a matter of toggling their visibility. The
 * controls don't sign in or create anything themselves; they call SubmitLogin or raise events such
 * as RegisterPressed, ExitPressed, SignOutPressed, CreateCharacterPressed and
 * EnterCharacterPressed for other code to handle. Small static helpers give labels, buttons,
 * pickers and inset cards a shared look, and the resolution picker stays in step with the in-game
 * picker through a shared guard flag.
 */
using System;
using Godot;
using MirNext.Protocol;

namespace MirNext;

public partial class Hud : CanvasLayer
{
    // ---------------------------------------------------------------- login

    // Centre plate: the sign-in column on the left, the news panel on the right.
    private void BuildLogin(Control root)
    {
        // The shell ignores the mouse so that empty space around the plates doesn't swallow clicks
        // meant for controls beneath it.
        var shell = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        shell.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The shell is stored so that other code can reach the whole login screen as one node.
        loginShell = shell;
        root.AddChild(shell);

        var twins = new HBoxContainer();
        twins.AddThemeConstantOverride("separation", 18);
        shell.AddChild(twins);

        // 12 is both the plate's inset and the small font size used throughout
        // these screens.
        login = new PlatePanel(12) { CustomMinimumSize = new Vector2(440, 0) };
        twins.AddChild(login);
        var pad = LoginPad();
        // Both the account page and the roster page are added to this one pad, so they occupy the
        // same space and only one should be visible at a time.
        login.AddChild(pad);
        accountPage = new VBoxContainer();
        (accountPage as VBoxContainer).AddThemeConstantOverride("separation", 10);
        pad.AddChild(accountPage);

        var title = new Label { Text = "Mir Next" };
        title.AddThemeFontSizeOverride("font_size", 16);
        title.AddThemeColorOverride("font_color", UiSkin.Gold);
        accountPage.AddChild(title);
        accountPage.AddChild(FieldLabel("Account"));
        accountEdit = new LineEdit { PlaceholderText = "account name" };
        UiSkin.PaintField(accountEdit);
        accountPage.AddChild(accountEdit);
        accountPage.AddChild(FieldLabel("Password"));
        passwordEdit = new LineEdit { Secret = true, PlaceholderText = "password" };
        UiSkin.PaintField(passwordEdit);
        accountPage.AddChild(passwordEdit);
        rememberLogin = new CheckBox { Text = "Remember me" };
        rememberLogin.AddThemeFontSizeOverride("font_size", 12);
        rememberLogin.AddThemeColorOverride("font_color", UiSkin.Dim);
        accountPage.AddChild(rememberLogin);

        accountPage.AddChild(FieldLabel("Resolution"));
        resolutionLogin = new OptionButton();
        PaintChoice(resolutionLogin);
        FillResolutions(resolutionLogin);
        accountPage.AddChild(resolutionLogin);
        accountPage.AddChild(FieldLabel("Server"));
        // Editor runs default to a local server and exported builds to a remote one; the user can
        // still edit the field before signing in.
        hostEdit = new LineEdit { Text = OS.HasFeature("editor") ? "127.0.0.1:7400" : "play.example:7400" };
        UiSkin.PaintField(hostEdit);
        accountPage.AddChild(hostEdit);

        var actions = new HBoxContainer();
        actions.AddThemeConstantOverride("separation", 8);
        signInButton = new Button { Text = "Sign in", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Icon = UiIcons.Mark("door") };
        PaintLoginButton(signInButton);
        // The button and the Enter key in any of the three text fields below all lead to the same
        // SubmitLogin call.
        signInButton.Pressed += SubmitLogin;
        registerButton = new Button { Text = "Create account", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Icon = UiIcons.Mark("plus") };
        PaintLoginButton(registerButton);
        registerButton.Pressed += () =>
        {
            // The guard ignores a press whenever the button is disabled. The remembered login
            // fields are saved before RegisterPressed is raised.
            if (registerButton.Disabled) return;
            SaveLoginMemory();
            RegisterPressed?.Invoke();
        };
        accountEdit.TextSubmitted += _ => SubmitLogin();
        passwordEdit.TextSubmitted += _ => SubmitLogin();
        hostEdit.TextSubmitted += _ => SubmitLogin();
        actions.AddChild(signInButton);
        actions.AddChild(registerButton);
        accountPage.AddChild(actions);
        var exitGame = new Button { Text = "Exit game", Icon = UiIcons.Mark("exit") };
        PaintLoginButton(exitGame);
        exitGame.Pressed += () => ExitPressed?.Invoke();
        accountPage.AddChild(exitGame);

        // The patch box starts hidden (see BuildPatchBox) and sits between the buttons and the
        // status line.
        patchBox = BuildPatchBox();
        accountPage.AddChild(patchBox);

        loginStatus = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        loginStatus.AddThemeFontSizeOverride("font_size", 12);
        loginStatus.AddThemeColorOverride("font_color", UiSkin.Ink);
        accountPage.AddChild(loginStatus);

        // Runs only after the account, password, remember and server controls exist, so that the
        // saved values have somewhere to go.
        LoadLoginMemory();

        twins.AddChild(BuildNews());

        // The roster page starts hidden, so the account page is what the user sees first.
        rosterPage = new VBoxContainer { Visible = false };
        (rosterPage as VBoxContainer).AddThemeConstantOverride("separation", 10);
        pad.AddChild(rosterPage);
        rosterTitle = new Label { Text = "Characters" };
        rosterTitle.AddThemeFontSizeOverride("font_size", 16);
        rosterTitle.AddThemeColorOverride("font_color", UiSkin.Gold);
        rosterPage.AddChild(rosterTitle);
        rosterPage.AddChild(FieldLabel("Choose a character"));
        rosterList = new VBoxContainer();
        rosterList.AddThemeConstantOverride("separation", 6);
        rosterPage.AddChild(rosterList);
        var slotCard = new PanelContainer();
        slotCard.AddThemeStyleboxOverride("panel", LoginInset());
        var slotStack = new VBoxContainer();
        slotStack.AddThemeConstantOverride("separation", 8);
        slotCard.AddChild(slotStack);
        var createLabel = new Label { Text = "New character" };
        createLabel.AddThemeFontSizeOverride("font_size", 13);
        createLabel.AddThemeColorOverride("font_color", UiSkin.Gold);
        slotStack.AddChild(createLabel);
        characterEdit = new LineEdit { PlaceholderText = "character name" };
        UiSkin.PaintField(characterEdit);
        slotStack.AddChild(characterEdit);
        var choices = new HBoxContainer();
        choices.AddThemeConstantOverride("separation", 8);
        // The item order here determines the index each class gets in the picker.
        classPick = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        classPick.AddItem("Warrior");
        classPick.AddItem("Wizard");
        classPick.AddItem("Taoist");
        classPick.AddItem("Assassin");
        classPick.AddItem("Archer");
        PaintChoice(classPick);
        sexPick = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        sexPick.AddItem("Male");
        sexPick.AddItem("Female");
        PaintChoice(sexPick);
        choices.AddChild(classPick);
        choices.AddChild(sexPick);
        slotStack.AddChild(choices);
        var create = new Button { Text = "Create character", Icon = UiIcons.Menu("character") };
        PaintLoginButton(create);
        // The handler reads nothing itself; listeners are expected to pull the name, class and
        // gender from characterEdit, classPick and sexPick.
        create.Pressed += () => CreateCharacterPressed?.Invoke();
        slotStack.AddChild(create);
        rosterPage.AddChild(slotCard);
        var rosterActions = new HBoxContainer();
        rosterActions.AddThemeConstantOverride("separation", 8);
        var signOut = new Button { Text = "Sign out", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Icon = UiIcons.Mark("door") };
        PaintLoginButton(signOut);
        signOut.Pressed += () => SignOutPressed?.Invoke();
        var exitRoster = new Button { Text = "Exit game", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            Icon = UiIcons.Mark("exit") };
        PaintLoginButton(exitRoster);
        exitRoster.Pressed += () => ExitPressed?.Invoke();
        rosterActions.AddChild(signOut);
        rosterActions.AddChild(exitRoster);
        rosterPage.AddChild(rosterActions);
        rosterStatus = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart };
        rosterStatus.AddThemeFontSizeOverride("font_size", 12);
        rosterStatus.AddThemeColorOverride("font_color", UiSkin.Ink);
        rosterPage.AddChild(rosterStatus);
    }

    // Roster card: name over class and gender; highlights on hover, a left click enters the game.
    private Control CharacterCard(CharacterChoice character)
    {
        // The id is copied into a local so that the click handler below captures a plain value
        // rather than the whole character object.
        ulong id = character.Id;
        // Only the exact string "female" shows as Female; any other value, null included, shows as
        // Male.
        var gender = character.Gender == "female" ? "Female" : "Male";
        var plate = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        plate.AddThemeStyleboxOverride("panel", LoginInset());
        // The children ignore the mouse so that hover and clicks anywhere on the card reach the
        // plate's handlers.
        var stack = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 2);
        plate.AddChild(stack);
        var name = new Label { Text = character.Name, MouseFilter = Control.MouseFilterEnum.Ignore };
        name.AddThemeFontSizeOverride("font_size", 13);
        name.AddThemeColorOverride("font_color", UiSkin.Gold);
        var sub = new Label { Text = ClassTitle(character.ClassId) + "   ·   " + gender,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        sub.AddThemeFontSizeOverride("font_size", 12);
        sub.AddThemeColorOverride("font_color", UiSkin.Dim);
        stack.AddChild(name);
        stack.AddChild(sub);
        // Hovering swaps in the brighter, gold-bordered inset, and leaving restores the plain one.
        plate.MouseEntered += () => plate.AddThemeStyleboxOverride("panel", LoginInset(true));
        plate.MouseExited += () => plate.AddThemeStyleboxOverride("panel", LoginInset());
        plate.GuiInput += (InputEvent @event) =>
        {
            var mouse = @event as InputEventMouseButton;
            // The card enters the game on the press of the left button, not on its release. Other
            // buttons and mouse motion are ignored.
            if (mouse != null && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left)
                EnterCharacterPressed?.Invoke(id);
        };
        return plate;
    }

    /// <summary>
    /// The bottom margin is 12 while the other three sides are 10.
    /// </summary>
    private static MarginContainer LoginPad()
    {
        var pad = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        pad.AddThemeConstantOverride("margin_left", 10);
        pad.AddThemeConstantOverride("margin_top", 10);
        pad.AddThemeConstantOverride("margin_right", 10);
        pad.AddThemeConstantOverride("margin_bottom", 12);
        return pad;
    }

    /// <summary>
    /// The plain and hot variants differ only in background and border colour; both are nearly
    /// opaque and share the same 12/8 padding and 6-pixel corners.
    /// </summary>
    private static StyleBoxFlat LoginInset(bool hot = false)
    {
        var box = UiSkin.Frame();
        box.BgColor = hot ? new Color(0.22f, 0.17f, 0.09f, 0.98f) : new Color(0.17f, 0.13f, 0.07f, 0.98f);
        box.BorderColor = hot ? UiSkin.Gold : new Color(0.42f, 0.34f, 0.18f, 0.7f);
        box.SetContentMargin(Side.Left, 12f);
        box.SetContentMargin(Side.Right, 12f);
        box.SetContentMargin(Side.Top, 8f);
        box.SetContentMargin(Side.Bottom, 8f);
        box.SetCornerRadiusAll(6);
        return box;
    }

    private static Label FieldLabel(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", UiSkin.Dim);
        return label;
    }

    private static Label NewsNote(string text)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", UiSkin.Ink);
        return label;
    }

    private static void PaintLoginButton(Button button)
    {
        button.AddThemeFontOverride("font", UiSkin.RegularFont());
        button.AddThemeFontSizeOverride("font_size", 12);
        button.AddThemeColorOverride("font_color", UiSkin.Ink);
        // This raises the minimum height to at least 28 and never lowers a larger one, while the
        // existing minimum width is kept.
        button.CustomMinimumSize = new Vector2(button.CustomMinimumSize.X, Mathf.Max(button.CustomMinimumSize.Y, 28f));
        // Normal, pressed, disabled and focus all use the plain slot style, so hover is the only
        // state that looks different.
        button.AddThemeStyleboxOverride("normal", UiSkin.Slot());
        button.AddThemeStyleboxOverride("hover", UiSkin.SlotHover());
        button.AddThemeStyleboxOverride("pressed", UiSkin.Slot());
        button.AddThemeStyleboxOverride("disabled", UiSkin.Slot());
        button.AddThemeStyleboxOverride("focus", UiSkin.Slot());
        UiSkin.FitIcon(button, 18);
    }

    private static void PaintChoice(OptionButton pick)
    {
        pick.AddThemeFontOverride("font", UiSkin.RegularFont());
        pick.AddThemeFontSizeOverride("font_size", 12);
    }

    private Control BuildPatchBox()
    {
        // The column starts hidden. The two label and bar pairs are stored in fields so that other
        // code can fill them in while an update runs.
        var column = new VBoxContainer { Visible = false };
        column.AddThemeConstantOverride("separation", 4);
        var note = new Label { Text = "Sign-in is locked until the update finishes.", AutowrapMode = TextServer.AutowrapMode.WordSmart };
        note.AddThemeFontSizeOverride("font_size", 12);
        // The warning note uses its own pale gold instead of the skin's ink colour so that it
        // stands out.
        note.AddThemeColorOverride("font_color", new Color(0.95f, 0.82f, 0.45f));
        column.AddChild(note);
        patchFileLabel = new Label();
        patchFileLabel.AddThemeFontSizeOverride("font_size", 12);
        column.AddChild(patchFileLabel);
        // Both bars run from 0 to 100 with the built-in percentage text turned off, so any
        // progress text has to go in the labels above them.
        patchFile = new ProgressBar { MinValue = 0, MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 14) };
        column.AddChild(patchFile);
        patchAllLabel = new Label();
        patchAllLabel.AddThemeFontSizeOverride("font_size", 12);
        column.AddChild(patchAllLabel);
        patchAll = new ProgressBar { MinValue = 0, MaxValue = 100, ShowPercentage = false, CustomMinimumSize = new Vector2(0, 14) };
        column.AddChild(patchAll);
        return column;
    }

    /// <summary>
    /// Null, empty and names of up to 12 characters are returned unchanged. Longer names are cut to
    /// 11 characters plus an ellipsis, so "Abcdefghijklm" (13 characters) becomes "Abcdefghijk…",
    /// which is 12.
    /// </summary>
    private static string Short(string name) =>
        string.IsNullOrEmpty(name) || name.Length <= 12 ? name : name[..11] + "…";

    /// <summary>Supported display modes in the picker; a choice is applied and mirrored to the other picker.</summary>
    private void FillResolutions(OptionButton picker)
    {
        // The flag is raised while the picker is being filled, so the selection handler ignores
        // any event that filling or the initial Select might raise.
        fillingResolution = true;
        picker.Clear();
        foreach (var mode in DisplaySettings.Modes) picker.AddItem(mode.Label);
        // DisplaySettings.Current is used as an item index, so it relies on the items being added
        // in the same order as DisplaySettings.Modes.
        picker.Select(DisplaySettings.Current);
        picker.ItemSelected += index =>
        {
            // Selections made while the flag is up come from code rather than the user, so they
            // are not applied again.
            if (fillingResolution) return;
            int i = (int)index;
            DisplaySettings.Apply(i);
            // The flag stays up while the other picker is updated, so any event from that update
            // doesn't run Apply a second time. For example, choosing mode 2 on the login picker
            // applies mode 2 and then sets the in-game picker to 2 only if it shows something
            // else.
            fillingResolution = true;
            if (resolutionLogin != null && resolutionLogin.Selected != i) resolutionLogin.Select(i);
            if (resolutionPlay != null && resolutionPlay.Selected != i) resolutionPlay.Select(i);
            fillingResolution = false;
        };
        fillingResolution = false;
    }

    public event Action<int, int> WarpRequested;
}
