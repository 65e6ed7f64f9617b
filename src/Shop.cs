/*
 * Runs a shop screen for the ShopCaller passed to SetUp, which loads the shop's text blocks,
 * spawns the shopkeeper scene, raises prices below an item's sell price and opens the main menu.
 * After that, _Process runs every frame as a state machine keyed on `menu`, with `option` as the
 * cursor and `subOption` as the sub-state inside Buy, Sell and dialogue. UpdateText switches menus
 * and rebuilds the labels. AdvanceText types out whichever label `currentDiag` points at, with a
 * bleep and the keeper's talking animation. Buy and sell rows are built into the shared `talk`
 * array and drawn five at a time through UpdateSellList. Choosing Exit fades to black and frees
 * the node.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class Shop : Control
{
    /// <summary>
    /// Chooses which per-shop text file LoadText reads. SetUp sets it from caller.dialog, or from
    /// caller.sprite when dialog is Auto.
    /// </summary>
    public ShopCaller.Type type;
    [Export] private AnimatedSprite2D bg;
    [Export] private NinePatchRect mainBox, sideBox, statBox;
    [Export] private RichTextLabel mainText, sideText, statText, amtText;
    [Export] private RichTextLabel mainList, moneyText;
    /// <summary>
    /// One icon per party slot. SetUp and the Sell menu touch indexes 0 to 2, so three entries are
    /// expected.
    /// </summary>
    [Export] private Sprite2D[] party;
    [Export] private RichTextLabel[] partyStat;
    [Export] private Sprite2D soul;
    [Export] private ScrollBar scrollBar;
    [Export] private Theme sansTheme, monoTheme;
    /// <summary>
    /// The AnimationPlayer that must be child 0 of the instantiated keeper scene. The holder node
    /// is what slides sideways.
    /// </summary>
    private AnimationPlayer keeper;
    private Node2D keeperHolder;
    /// <summary>
    /// `side` is the keeper's X offset while statBox is visible. `infoShow` and `infoHide` are the
    /// Y positions statBox eases toward.
    /// </summary>
    private const float side = -56, infoShow = -110, infoHide = -15;
    private const float fadeSpd = .05f;
    /// <summary>
    /// Maps each mood to a pair of animation names: index 0 is the still pose and index 1 is the
    /// talking pose.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<Anims, StringName[]> anims = new()
    {
        { Anims.Default, ["Default", "DefaultTalk"] },
        { Anims.Sad, ["Sad", "SadTalk"] },
        { Anims.Angry, ["Angry", "AngryTalk"] },
        { Anims.Happy, ["Happy", "HappyTalk"] },
        { Anims.Smug, ["Smug", "SmugTalk"] }
    };
    /// <summary>
    /// The rows being browsed. In Sell it is the save file's own list object, so RemoveAt takes the
    /// item out of the inventory. In Buy it mirrors caller.available plus a trailing None for the
    /// leave row.
    /// </summary>
    private List<Items.IDs> currentList = null;
    /// <summary>
    /// Zero-based topic numbers for the four Talk rows, after talkReplacers are applied.
    /// </summary>
    private int[] topics;
    /// <summary>
    /// subOption means different things per menu. In Sell, 0 is the category list, 1 to 4 is an
    /// item list and -1 is the yes/no prompt. In Buy, 0 is the list and 1 is the prompt. In Diag it
    /// is the page index. `last` and `lastsub` save the row and category across a prompt. `listlow`
    /// is the index of the bottom visible row of the five-row window.
    /// </summary>
    private int option = 0, subOption = 0, last = 0, listlow = 0, lastsub = 0, returnTo = 0;
    /// <summary>
    /// Block name to body text, filled by LoadText from the shared and per-shop files.
    /// </summary>
    private Dictionary<string, string> text = [];
    /// <summary>
    /// Reused buffer: dialogue pages while in Diag, and the formatted row strings for the buy and
    /// sell lists.
    /// </summary>
    private string[] talk;
    private Menu menu;
    private enum Anims { Last = -1, Default = 0, Sad = 1, Angry = 2, Happy = 3, Smug = 4 }
    public enum Menu { Override = -1, Main, Buy, Talk, Diag, Sell, Exit }
    /// <summary>
    /// `first` turns on input handling and makes later visits to Main use Intro2. `delay`
    /// alternates each frame so text advances every other frame. `buyCancel` is set by any dialogue
    /// and cleared on Main, and picks the alternate Talk and Buy greetings.
    /// </summary>
    private bool first = false, delay = false, exit = false, buyCancel = false;
    private ShopCaller caller;
    /// <summary>
    /// The label AdvanceText is revealing. When it is null, typing and bleeps stop.
    /// </summary>
    private RichTextLabel currentDiag = null;
    /// <summary>
    /// Name of the background animation: the shop sprite name, or caller.bgType when that is not
    /// Auto.
    /// </summary>
    private StringName back;
    private Anims lastAnim = Anims.Default;
    /// <summary>
    /// Holds the destroy coroutine so the exit fade starts only once.
    /// </summary>
    private Coroutine endRoutine;

    public override void _EnterTree()
    {
    }

    /// <summary>
    /// Must run before the first _Process, which reads keeperHolder, caller and bg without checks.
    /// </summary>
    public void SetUp(ShopCaller caller)
    {
        this.caller = caller;
        // Auto dialog falls back to the sprite type, so by default a shop's text file shares its
        // keeper's name.
        type = caller.dialog == ShopCaller.Type.Auto ? caller.sprite : caller.dialog;
        caller.bleep ??= TextSystem.defaultBleep;
        LoadText();
        // The keeper scene path is built from the sprite enum name. LoadText has already run here,
        // so a missing text file fails before the keeper is spawned.
        AddChild(keeperHolder = GD.Load<PackedScene>("res://Objects/UI/Shoppers/" + caller.sprite.ToString() + ".tscn").Instantiate<Node2D>());
        keeper = keeperHolder.GetChild<AnimationPlayer>(0);
        // A negative ZIndex draws the keeper below siblings at the default ZIndex of 0.
        keeperHolder.ZIndex = -2;
        DWMenu.SetSoul(soul);
        PlayAnim(Anims.Default, true);
        back = (caller.bgType == ShopCaller.Type.Auto ? caller.sprite.ToString() : caller.bgType.ToString());
        if (caller.music != null)
            Audio.ChangeMusic(caller.music, .5f, 1, caller.musicPitch);
        Party.UpdateHUD(true);
        // An icon shows only for filled party slots and copies the texture from the matching HUD
        // entry.
        for (int i = 0; i < 3; i++)
        {
            party[i].Visible = i < SaveFile.current.activeParty.Count;
            if (party[i].Visible)
                party[i].Texture = DWMenu.instance.partyHUDs[i].icon.Texture;
        }
        // Price floor: any cost below the item's sell price becomes 1.25 times the sell price,
        // rounded, and is written back into caller.available. For example, a cost of 30 with a
        // sell price of 40 becomes 50.
        for (int i = 0; i < caller.available.Length; i++)
            if (caller.available[i].cost < Texts.items[caller.available[i].id].sellPrice)
                caller.available[i].cost = Mathf.RoundToInt(Texts.items[caller.available[i].id].sellPrice * 1.25f);
        // `menu` starts as Main (value 0), so this shows the Intro block and sets `first`.
        UpdateText();
        UpdateMoney();
    }

    private void LoadText()
    {
        text.Clear();
        // Shops.txt is read first and the per-shop file is appended. Dictionary.Add throws if the
        // same block name appears in both files.
        List<string> content = new(FileAccess.Open(Texts.textFolder + "/Shops.txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n'));
        content.AddRange(FileAccess.Open(Texts.textFolder + "/Shops/" + type.ToString() + ".txt", FileAccess.ModeFlags.Read).GetAsText(true).Split('\n'));
        for (int i = 0; i < content.Count; i++)
            if (content[i].Length > 3 && content[i][0] == '@')
            {
                string body = "";
                for (int j = i + 1; j < content.Count; j++)
                {
                    if (content[j].Length <= 3)
                        break;
                    if (content[j][0] != '>')
                        body += content[j].Replace("  ", "\t") + "\n";
                }
                text.Add(content[i].Remove(0, 1), body);
            }
    }

    private void SellDontHave()
    {
        PlayAnim(Anims.Sad, true);
        UpdateShopText("SellDontHave");
        Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
    }

    /// <summary>
    /// Category rows 0 to 3 are items, weapons, armor and storage, and row 4 is the back row. An
    /// empty category only buzzes. Otherwise subOption becomes the category plus one and the list
    /// is built.
    /// </summary>
    private void CheckSell()
    {
        if (option == 4)
        {
            option = 1;
            UpdateText(Menu.Main);
            return;
        }
        switch (option)
        {
            case 0:
                if (SaveFile.current.dwItems.Count == 0)
                    SellDontHave();
                else
                {
                    subOption = (1 + option);
                    UpdateText();
                    // The cursor is reset after UpdateText. UpdateSellText is deferred, so it
                    // still sees row 0 of the new list.
                    option = 0;
                }
                break;
            case 1:
                if (SaveFile.current.dwWeapon.Count == 0)
                    SellDontHave();
                else
                {
                    subOption = (1 + option);
                    UpdateText();
                    option = 0;
                }
                break;
            case 2:
                if (SaveFile.current.dwArmor.Count == 0)
                    SellDontHave();
                else
                {
                    subOption = (1 + option);
                    UpdateText();
                    option = 0;
                }
                break;
            case 3:
                if (SaveFile.current.storage.Count == 0)
                    SellDontHave();
                else
                {
                    subOption = (1 + option);
                    UpdateText();
                    option = 0;
                }
                break;
            default:
                return;
        }
    }

    /// <summary>
    /// Starts a black camera transition and waits the same count of 30 before freeing the shop.
    /// </summary>
    private System.Collections.IEnumerator StartDestroy()
    {
        CameraController.Transition(Main.colorBlack, 30, 1000);
        yield return Coroutine.Wait(30);
        QueueFree();
    }

    public override void _Process(double delta)
    {
        bg.Play(back);
        if (exit && endRoutine == null)
            endRoutine = Coroutine.Start(StartDestroy());
        // Eases the keeper 10% of the way per frame toward `side` while stats show, and back to 0
        // otherwise.
        keeperHolder.Position = new(Mathf.Lerp(keeperHolder.Position.X, statBox.Visible ? side : 0, .1f), 0);
        // Text keeps typing even before `first` is set, so the intro animates while input is
        // locked.
        AdvanceText();
        if (first)
            switch (menu)
            {
                case Menu.Main:
                    // Main rows are Buy, Sell, Talk and Exit, 20 pixels apart from a Y of 18.
                    soul.Position = new(62, 18 + option * 20);
                    if (Input.IsActionJustPressed(Main.keys[0]))
                    {
                        if (option > 0)
                            option--;
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                    }
                    else if (Input.IsActionJustPressed(Main.keys[1]))
                    {
                        if (option < 3)
                            option++;
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                    }
                    else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                        switch (option)
                        {
                            case 0:
                                option = 0;
                                UpdateText(Menu.Buy);
                                break;
                            case 1:
                                if (caller.canSell)
                                {
                                    option = 0;
                                    UpdateText(Menu.Sell);
                                }
                                else
                                {
                                    // With selling off, the SellMenu block is split into pages on
                                    // "\nBREAK\n" and shown as dialogue. Mod 1 makes it return to
                                    // Main with Sell highlighted.
                                    talk = text["SellMenu"].Split("\nBREAK\n");
                                    UpdateText(Menu.Diag, 1);
                                }
                                break;
                            case 2:
                                UpdateText(Menu.Talk);
                                break;
                            case 3:
                                UpdateText(Menu.Exit);
                                break;
                        }
                    }
                    break;
                case Menu.Diag:
                    // The first Confirm finishes the current page and the next one turns the page.
                    if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                        if (mainText.VisibleRatio < 1)
                            mainText.VisibleRatio = 1;
                        else
                        {
                            subOption++;
                            if (subOption >= talk.Length)
                            {
                                // Must run while `option` still holds the topic row, because
                                // EndDiagFlag reads topics[option].
                                EndDiagFlag();
                                // UpdateText(Talk) resets option to 0, so the saved value puts the
                                // cursor back on the topic just heard.
                                int savedOption = option;
                                if (returnTo == 1)
                                {
                                    option = 1;
                                    UpdateText(Menu.Main);
                                    break;
                                }
                                UpdateText(Menu.Talk);
                                option = savedOption;
                            }
                            else
                                NextDiag();
                        }

                    break;
                case Menu.Talk:
                    // Rows 0 to topics.Length-1 are topics, and row topics.Length is the leave
                    // row.
                    soul.Position = new(-146, 18 + option * 20);
                    if (Input.IsActionJustPressed(Main.keys[0]))
                    {
                        if (option > 0)
                            option--;
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                    }
                    else if (Input.IsActionJustPressed(Main.keys[1]))
                    {
                        if (option < topics.Length)
                            option++;
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                    }
                    else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                        if (option == topics.Length)
                        {
                            option = 2;
                            UpdateText(Menu.Main);
                            break;
                        }
                        // Topic rows map to blocks by one-based number. For example, topics[1] = 5
                        // after a replacement loads "TalkTopic6".
                        talk = text["TalkTopic" + (topics[option] + 1)].Split("\nBREAK\n");
                        UpdateText(Menu.Diag);
                    }
                    else if (Input.IsActionJustPressed(Main.keys[5]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        // Returning to Main highlights the Talk row.
                        option = 2;
                        UpdateText(Menu.Main);
                    }
                    break;
                case Menu.Sell:
                    // The stat box slides in only while an item list is open and the cursor is on
                    // a filled slot.
                    statBox.Position = new(statBox.Position.X, Mathf.Lerp(statBox.Position.Y, subOption == 0 || option >= currentList.Count ? infoHide : infoShow, .1f));
                    if (subOption == 0)
                        soul.Position = new(-146, 18 + option * 20);
                    else if (subOption == -1)
                        soul.Position = new(62, 58 + option * 20);
                    else if (option <= listlow && option >= (listlow - 4))
                        soul.Position = new(-146, 18 + 20 * (option - (listlow - 4)));
                    if (Input.IsActionJustPressed(Main.keys[0]))
                    {
                        if (option > 0)
                            option--;
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        if (subOption > 0)
                        {
                            // Moving above the window's top row, which is listlow-4, shifts the
                            // window up by one.
                            if ((listlow - 4) > option)
                                listlow--;
                            UpdateSellList();
                        }
                    }
                    else if (Input.IsActionJustPressed(Main.keys[1]))
                    {
                        // Down limits: row 1 in the yes/no prompt, row 4 in the categories, and
                        // the last slot (12 or 48 rows) in a list.
                        if (option < (subOption == -1 ? 1 : (subOption == 0 ? 4 : talk.Length - 1)))
                            option++;
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        if (subOption > 0)
                        {
                            if (listlow < option)
                                listlow++;
                            UpdateSellList();
                        }
                    }
                    else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                        if (subOption == -1)
                        {
                            // Yes pays the sell price and removes the item from the save list. It
                            // then restores the category and row and rebuilds, so the cursor lands
                            // on the item that moved up.
                            if (option == 0)
                            {
                                SaveFile.AddMoney(Texts.items[currentList[last]].sellPrice);
                                currentList.RemoveAt(last);
                                Audio.PlaySound("snd_locker_ch1.wav");
                                subOption = lastsub;
                                option = last;
                                UpdateText();
                                UpdateMoney();
                                // Runs after UpdateText so SellConfirmed replaces the SellChoose
                                // line that the rebuild set.
                                UpdateShopText("SellConfirmed");
                                UpdateSellList();
                            }
                            else
                            {
                                subOption = lastsub;
                                option = last;
                                UpdateText();
                                break;
                            }
                        }
                        else if (subOption == 0)
                        {
                            CheckSell();
                        }
                        else
                        {
                            // Gray filler slots past the end of the list cannot be sold.
                            if (option >= currentList.Count)
                                Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                            else
                            {
                                lastsub = subOption;
                                last = option;
                                option = 0;
                                UpdateShopText("SellConfirm");
                                // The '@' in SellConfirm becomes the price. A VisibleRatio of 99
                                // counts as finished, so the prompt shows at once without typing.
                                sideText.Text = sideText.Text.Replace("@", Texts.items[currentList[last]].sellPrice.ToString());
                                sideText.VisibleRatio = 99;
                                subOption = -1;
                            }
                        }
                    }
                    else if (Input.IsActionJustPressed(Main.keys[5]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        if (subOption == 0)
                        {
                            option = 1;
                            UpdateText(Menu.Main);
                            break;
                        }
                        // From an item list, the cursor returns to that list's category row.
                        option = subOption - 1;
                        subOption = 0;
                        UpdateText();
                    }
                    break;
                case Menu.Buy:
                    // Rows 0 to available.Length-1 are goods and row available.Length is leave.
                    // The stat box hides on the leave row.
                    statBox.Position = new(statBox.Position.X, Mathf.Lerp(statBox.Position.Y, option == caller.available.Length ? infoHide : infoShow, .1f));
                    if (subOption == 0)
                    {
                        if (option <= listlow && option >= (listlow - 4))
                            soul.Position = new(-146, 18 + 20 * (option - (listlow - 4)));
                    }
                    else
                        soul.Position = new(62, 58 + option * 20);
                    if (Input.IsActionJustPressed(Main.keys[0]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        if (subOption == 0)
                        {
                            if (option > 0)
                            {
                                option--;
                                if ((listlow - 4) > option)
                                    listlow--;
                            }
                            UpdateSellList();
                        }
                        else if (option == 1)
                            option = 0;
                    }
                    else if (Input.IsActionJustPressed(Main.keys[1]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        if (subOption == 0)
                        {
                            if (option < caller.available.Length)
                            {
                                option++;
                                if (listlow < option)
                                    listlow++;
                            }
                            UpdateSellList();
                        }
                        else if (option == 0)
                            option = 1;
                    }
                    else if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.selectSound]);
                        if (subOption == 0)
                        {
                            if (option == caller.available.Length)
                            {
                                option = 0;
                                UpdateText(Menu.Main);
                                break;
                            }
                            last = option;
                            // Goods whose soldFlag is already set are sold out and only buzz.
                            if (caller.available[last].soldFlag != SaveFile.Flags.None && SaveFile.HasFlag(caller.available[last].soldFlag))
                            {
                                Audio.PlaySound(Audio.commonSounds[Audio.buzzerSound]);
                                break;
                            }
                            // Opens the yes/no prompt. Row 0 is yes and row 1 is no.
                            subOption = 1;
                            UpdateShopText("BuyConfirm");
                            sideText.Text = sideText.Text.Replace("@", caller.available[last].cost.ToString());
                            sideText.VisibleRatio = 99;
                            option = 0;
                            break;
                        }
                        else if (option == 0)
                        {
                            // Money is checked first, then space in the bag for the item's type.
                            // Either failure shows a sad face and returns to the list without
                            // charging.
                            if (SaveFile.current.dollars < caller.available[last].cost)
                            {
                                PlayAnim(Anims.Sad, true);
                                option = last;
                                UpdateText(Menu.Buy, 1);
                                UpdateShopText("BuyMoney");
                            }
                            else
                            {
                                if (Items.CheckFull(Texts.items[caller.available[last].id].type))
                                {
                                    PlayAnim(Anims.Sad, true);
                                    option = last;
                                    UpdateText(Menu.Buy, 1);
                                    UpdateShopText("BuyFull");
                                }
                                else
                                {
                                    SaveFile.current.dollars -= caller.available[last].cost;
                                    // Goods go to the save list for their type. Equip goes to
                                    // dwArmor, and Key to dwKey.
                                    switch (Texts.items[caller.available[last].id].type)
                                    {
                                        case Items.Type.Normal:
                                            SaveFile.current.dwItems.Add(caller.available[last].id);
                                            break;
                                        case Items.Type.Equip:
                                            SaveFile.current.dwArmor.Add(caller.available[last].id);
                                            break;
                                        case Items.Type.Weapon:
                                            SaveFile.current.dwWeapon.Add(caller.available[last].id);
                                            break;
                                        case Items.Type.Key:
                                            SaveFile.current.dwKey.Add(caller.available[last].id);
                                            break;
                                    }
                                    option = last;
                                    PlayAnim(Anims.Happy, true);
                                    Audio.PlaySound("snd_locker_ch1.wav");
                                    UpdateMoney();
                                    if (caller.flagOnBuy != SaveFile.Flags.None)
                                        SaveFile.AddFlag(caller.flagOnBuy);
                                    // With a soldFlag, mod 2 rebuilds the rows so the item shows
                                    // as sold out. Mod 1 leaves the rows as they are.
                                    if (caller.available[last].soldFlag != SaveFile.Flags.None)
                                    {
                                        SaveFile.AddFlag(caller.available[last].soldFlag);
                                        UpdateText(Menu.Buy, 2);
                                    }
                                    else
                                        UpdateText(Menu.Buy, 1);
                                    UpdateShopText("BuyConfirmed");
                                }
                            }
                        }
                        else
                        {
                            PlayAnim(Anims.Default, true);
                            option = last;
                            UpdateText(Menu.Buy, 1);
                            UpdateShopText("BuyCancel");
                        }
                        // Every prompt outcome lands back in list mode. The list-confirm and leave
                        // paths broke out earlier.
                        subOption = 0;
                    }
                    else if (Input.IsActionJustPressed(Main.keys[5]))
                    {
                        Audio.PlaySound(Audio.commonSounds[Audio.scrollSound]);
                        if (subOption == 0)
                        {
                            option = 0;
                            UpdateText(Menu.Main);
                            // Leaving Buy hides the stat text, which the Main setup leaves alone.
                            statText.Visible = false;
                        }
                        else
                        {
                            PlayAnim(Anims.Default, true);
                            option = last;
                            UpdateText(Menu.Buy, 1);
                            subOption = 0;
                            UpdateShopText("BuyCancel");
                        }
                    }
                    break;
                case Menu.Exit:
                    if (Input.IsActionJustPressed(Main.keys[Main.Keybinds.Confirm]))
                        if (mainText.VisibleRatio < 1)
                            mainText.VisibleRatio = 1;
                        else
                        {
                            // Override matches no case, so input stops while the fade runs.
                            exit = true;
                            menu = Menu.Override;
                        }
                    break;
            }
    }

    /// <summary>
    /// Plays a mood, talking or still. Last keeps the mood played most recently, and leaves an
    /// animation named by the dialogue running until it ends.
    /// </summary>
    private void PlayAnim(Anims anim, bool talk)
    {
        if (anim == Anims.Last)
        {
            // Animations started by name from dialogue are in no mood pair, so IndexOf returns -1
            // and they are left playing.
            if (keeper.IsPlaying() && Array.IndexOf(anims[lastAnim], (StringName)keeper.CurrentAnimation) < 0)
                return;
            anim = lastAnim;
        }
        lastAnim = anim;
        keeper.Play(anims[anim][talk ? 1 : 0]);
    }

    /// <summary>
    /// The parameter shadows the dictionary field, so `this.text` is the block table. currentDiag
    /// must be set before calling.
    /// </summary>
    private void SetText(in string text)
    {
        currentDiag.Text = this.text[text];
        currentDiag.VisibleRatio = 0;
    }

    /// <summary>
    /// Called every frame. While text is partly shown, it plays the talking pose, keeps restarting
    /// the bleep, and reveals one character every second frame, so 40 characters take about 80
    /// frames. Once done, it switches to the still pose and stops the bleep.
    /// </summary>
    private void AdvanceText()
    {
        if (currentDiag == null)
            return;
        if (currentDiag.VisibleRatio < 1)
        {
            PlayAnim(Anims.Last, true);
            if (!TextSystem.bleepPlayer.Playing)
            {
                TextSystem.bleepPlayer.Stream = caller.bleep;
                TextSystem.bleepPlayer.PitchScale = caller.bleepPitch;
                TextSystem.bleepPlayer.Play();
            }
            if (!delay)
                currentDiag.VisibleCharacters++;
            delay = !delay;
        }
        else
        {
            PlayAnim(Anims.Last, false);
            if (TextSystem.bleepPlayer.Playing)
                TextSystem.bleepPlayer.Stop();
        }
    }

    /// <summary>
    /// Fills the stat box for one item. Rows at or past `exit`, or None, clear it. Sell passes
    /// 9999, so only None and its own bounds check apply there.
    /// </summary>
    private void UpdateSelectedItem(Items.IDs id, int exit = 4)
    {
        if (option >= exit || id == Items.IDs.None)
        {
            statText.Text = "";
            return;
        }
        switch (Texts.items[id].type)
        {
            case Items.Type.Normal:
            case Items.Type.Key:
                statText.Text = Texts.common[41];
                // Shows the remaining capacity: 12 slots for normal and key items, both counted
                // against dwItems, and 48 for weapons or armor. For example, 9 held items insert
                // "3" at '@'.
                amtText.Text = Texts.common[44].Replace("@", (12 - SaveFile.current.dwItems.Count).ToString());
                break;
            case Items.Type.Weapon:
                statText.Text = Texts.common[42];
                amtText.Text = Texts.common[44].Replace("@", (48 - SaveFile.current.dwWeapon.Count).ToString());
                break;
            case Items.Type.Equip:
                statText.Text = Texts.common[43];
                amtText.Text = Texts.common[44].Replace("@", (48 - SaveFile.current.dwArmor.Count).ToString());
                break;
        }
        statText.Text += "\n" + (Texts.items[id].shopDesc ?? Texts.items[id].shortDesc);
        if (menu == Menu.Buy)
            for (int i = 0; i < SaveFile.current.activeParty.Count; i++)
                if (Texts.items[id].type == Items.Type.Normal || Texts.items[id].type == Items.Type.Key)
                    party[i].Visible = false;
                else
                {
                    party[i].Visible = true;
                    if (!Texts.items[id].partyOnly.HasValue)
                    {
                        party[i].SelfModulate = Main.colorWhite;
                        if (Texts.items[id].type == Items.Type.Equip)
                        {
                            string stats = "";
                            // Armor is compared against both armor slots, EQUIP[1] and EQUIP[2],
                            // with an empty slot (-1) counting as 0. New def 2 against worn 3
                            // gives a red "-1". Against an empty slot it gives a cyan "+2".
                            for (int j = 0; j < 2; j++)
                            {
                                stats += "[img]res://Sprites/Menus/Menu Sprites/Armor" + (j + 1) + ".tres[/img] ";
                                int wornDef = Party.party[SaveFile.current.activeParty[i]].EQUIP[j + 1] == -1 ? 0 : Texts.items[(Items.IDs)Party.party[SaveFile.current.activeParty[i]].EQUIP[j + 1]].def;
                                int newDef = Texts.items[id].def;
                                if (newDef >= wornDef)
                                    stats += "[color=cyan]+" + (newDef - wornDef) + "[/color]\n";
                                else
                                    stats += "[color=red]" + (newDef - wornDef) + "[/color]\n";
                            }
                            partyStat[i].Text = stats;
                        }
                    }
                    else if ((int)Texts.items[id].partyOnly.Value != SaveFile.current.activeParty[i])
                    {
                        party[i].SelfModulate = Main.colorDark;
                        partyStat[i].Text = "";
                    }
                    else
                    {
                        party[i].SelfModulate = Main.colorWhite;
                        // Only the allowed member gets an attack delta, against the weapon in
                        // EQUIP[0]. Other cases leave partyStat's earlier text.
                        if (Texts.items[id].type == Items.Type.Weapon)
                        {
                            int wornAtk = Texts.items[(Items.IDs)Party.party[SaveFile.current.activeParty[i]].EQUIP[0]].atk;
                            int newAtk = Texts.items[id].atk;
                            string stats = "[img=13]res://Sprites/Menus/Menu Sprites/StatAtk.tres[/img] ";
                            if (newAtk >= wornAtk)
                                stats += "[color=cyan]+" + (newAtk - wornAtk) + "[/color]\n";
                            else
                                stats += "[color=red]" + (newAtk - wornAtk) + "[/color]\n";
                            partyStat[i].Text = stats;
                        }
                    }
                }
    }

    /// <summary>
    /// Moves typing to the side label and restarts its reveal with the named block.
    /// </summary>
    private void UpdateShopText(in string key)
    {
        currentDiag = sideText;
        sideText.Text = text[key];
        sideText.VisibleRatio = 0;
    }

    private void UpdateMoney()
    {
        moneyText.Text = " D$ " + SaveFile.current.dollars.ToString();
    }

    /// <summary>
    /// Shared by Buy and Sell: renders a five-row window of `talk` into mainText through DWMenu,
    /// which may adjust `listlow`.
    /// </summary>
    private void UpdateSellList()
    {
        DWMenu.UpdateEquipListCurrent(ref listlow, mainText, ref talk, 5);
        scrollBar.current = option;
        // Deferred, so the stat text reads `option` and `currentList` after the current input
        // handler has finished changing them.
        CallDeferred(MethodName.UpdateSellText);
    }

    private void UpdateSellText()
    {
        if (option >= currentList.Count)
            statText.Text = "";
        else
            UpdateSelectedItem(currentList[option], 9999);
    }

    /// <summary>
    /// Passing no menu redraws the current one. `mod` is a per-menu variant: the Buy refresh level
    /// or the Diag return target.
    /// </summary>
    private void UpdateText(Menu? to = null, int mod = 0)
    {
        if (to.HasValue)
            menu = to.Value;
        if (TextSystem.bleepPlayer.Playing)
            TextSystem.bleepPlayer.Stop();
        switch (menu)
        {
            case Menu.Main:
                currentDiag = mainText;
                // Fills the side label with the four Main options from the shared common text.
                sideText.Text = "\t" + Texts.common[37] + "\n\t" + Texts.common[38] + "\n\t" + Texts.common[39] + "\n\t" + Texts.common[40];
                if (first)
                {
                    SetText("Intro2");
                }
                else
                {
                    SetText("Intro");
                }
                sideText.VisibleRatio = 99;
                first = true;
                sideBox.Visible = true;
                statBox.Visible = false;
                amtText.Visible = false;
                scrollBar.Visible = false;
                subOption = 0;
                mainList.Visible = false;
                buyCancel = false;
                moneyText.Visible = true;
                soul.Visible = true;
                PlayAnim(Anims.Default, true);
                break;
            case Menu.Sell:
                // Category screen. `listlow` is 4 so the next list opens with rows 0 to 4 in view.
                if (subOption == 0)
                {
                    statBox.Position = new(statBox.Position.X, infoHide);
                    statBox.Visible = true;
                    statText.Text = "";
                    currentDiag = null;
                    option = 0;
                    UpdateShopText("SellMenu");
                    mainText.Text = "\t" + Texts.common[47] + "\n\t" + Texts.common[48] + "\n\t" + Texts.common[49] + "\n\t" + Texts.common[50] + "\n\t" + Texts.common[45];
                    mainText.VisibleRatio = 99;
                    scrollBar.Visible = false;
                    listlow = 4;
                    for (int i = 0; i < 3; i++)
                        party[i].Visible = false;
                }
                else
                {
                    PlayAnim(Anims.Default, true);
                    switch (subOption)
                    {
                        case 1:
                            currentList = SaveFile.current.dwItems;
                            break;
                        case 2:
                            currentList = SaveFile.current.dwWeapon;
                            break;
                        case 3:
                            currentList = SaveFile.current.dwArmor;
                            break;
                        case 4:
                            currentList = SaveFile.current.storage;
                            break;
                    }
                    UpdateShopText("SellChoose");
                    statText.Visible = true;
                    scrollBar.current = 0;
                    // Slot counts match the capacities: 12 for items and 48 for the other lists.
                    // Unused slots render as gray dashes.
                    scrollBar.max = (subOption == 1) ? 12 : 48;
                    scrollBar.Visible = true;
                    scrollBar.Update();
                    talk = new string[scrollBar.max];
                    for (int i = 0; i < scrollBar.max; i++)
                        if (i < currentList.Count)
                            talk[i] = "\t" + (Texts.items[currentList[i]].shopName ?? Texts.items[currentList[i]].name) + " (D$ " + Texts.items[currentList[i]].sellPrice + ")";
                        else
                            talk[i] = "\t" + "[color=gray] - - - - - - - - - - - - -";
                    UpdateSellList();
                }
                break;
            case Menu.Buy:
                if (subOption == 0)
                    statBox.Position = new(statBox.Position.X, infoHide);
                currentDiag = null;
                if (buyCancel)
                    UpdateShopText("BuyCancel");
                else
                    UpdateShopText("BuyMenu");
                mainText.Text = "";
                // Mod 0 is a full rebuild on entry. `listlow` starts at the last row in view,
                // capped by the item count. The scroll bar shows only when there are more than
                // four goods.
                if (mod == 0)
                {
                    mainList.Visible = false;
                    amtText.Visible = true;
                    statBox.Visible = true;
                    statText.Visible = true;
                    mainText.VisibleRatio = 99;
                    sideText.VisibleRatio = 99;
                    scrollBar.current = 0;
                    listlow = Mathf.Min(caller.available.Length, 4);
                    scrollBar.max = caller.available.Length + 1;
                    scrollBar.Visible = caller.available.Length > 4;
                    if (scrollBar.Visible)
                        scrollBar.Update();
                    currentList = [];
                    // One row per good plus the leave row at the end.
                    talk = new string[caller.available.Length + 1];
                    UpdateBuyList();
                }
                else if (mod == 2)
                    UpdateBuyList();
                // `option` must index caller.available here, so a shop needs at least one good.
                UpdateSelectedItem(caller.available[option].id);
                UpdateSellList();
                break;
            case Menu.Talk:
                moneyText.Visible = false;
                PlayAnim(Anims.Default, true);
                currentDiag = sideText;
                // TalkMenu2 replaces TalkMenu after any dialogue since the last visit to Main.
                SetText(buyCancel ? "TalkMenu2" : "TalkMenu");
                GetTopics();
                soul.Visible = true;
                option = 0;
                mainText.VisibleRatio = 99;
                sideBox.Visible = true;
                break;
            case Menu.Diag:
                buyCancel = true;
                subOption = 0;
                currentDiag = mainText;
                soul.Visible = false;
                sideBox.Visible = false;
                // 0 comes from talk topics and returns to Talk. 1 returns to Main on the Sell row.
                // EndDiagFlag acts only for 0.
                returnTo = mod;
                // Dialogue and the exit line use the mono theme. EndDiagFlag restores sans.
                mainText.Theme = monoTheme;
                NextDiag();
                break;
            case Menu.Exit:
                mainText.Theme = monoTheme;
                sideBox.Visible = false;
                soul.Visible = false;
                SetText("Exit");
                break;
        }
    }

    /// <summary>
    /// Builds the buy rows into `talk` and appends matching ids to currentList. The last row is
    /// leave, backed by None.
    /// </summary>
    private void UpdateBuyList()
    {
        for (int i = 0; i < talk.Length; i++)
            if (i < talk.Length - 1)
            {
                talk[i] = "\t" + (Texts.items[caller.available[i].id].shopName ?? Texts.items[caller.available[i].id].name);
                // Items whose soldFlag is in the save's flags get the red sold-out tag in place of
                // the price.
                if (SaveFile.current.flags.Contains(caller.available[i].soldFlag))
                    talk[i] += " [color=red]" + Texts.common[46] + "[/color]";
                else
                    talk[i] += " (D$ " + caller.available[i].cost + ")";
                currentList.Add(caller.available[i].id);
            }
            else
            {
                talk[i] = "\t" + Texts.common[45];
                currentList.Add(Items.IDs.None);
            }
    }

    private void NextDiag()
    {
        // A page of the form "anim:Name: text" sets the animation first. fields[2] loses its
        // leading space, and the page is stored back without the prefix, so it is not parsed
        // again.
        if (talk[subOption].Contains("anim:"))
        {
            string[] fields = talk[subOption].Split(':');
            // Mood names go through PlayAnim. Any other name plays directly on the keeper, with
            // lastAnim reset to Default.
            if (Enum.TryParse(typeof(Anims), fields[1], out object result))
                PlayAnim((Anims)result, true);
            else
            {
                lastAnim = Anims.Default;
                keeper.Play(fields[1]);
            }
            talk[subOption] = fields[2].Remove(0, 1);
        }
        // Tabs from LoadText are turned back into two spaces for display.
        mainText.Text = talk[subOption].Replace("\t", "  ");
        mainText.VisibleRatio = 0;
    }

    /// <summary>
    /// Builds the four topic rows plus a leave row.
    /// </summary>
    private void GetTopics()
    {
        mainText.Text = "";
        topics = new int[4];
        for (int i = 0; i < topics.Length; i++)
        {
            int topic = i + 1;
            // Each replacer is [flag, one-based slot, topic]. The first entry for that slot whose
            // flag is set wins. For example, {F, 2, 6} with F set shows "Topic6" in row 1 and
            // stores 5.
            if (caller.talkReplacers?.Count > 0)
                for (int j = 0; j < caller.talkReplacers.Count; j++)
                    if (caller.talkReplacers[j][1] - 1 == i && SaveFile.HasFlag((SaveFile.Flags)caller.talkReplacers[j][0]))
                    {
                        topic = caller.talkReplacers[j][2];
                        break;
                    }
            mainText.Text += "\t" + text["Topic" + topic];
            topics[i] = topic - 1;
        }
        mainText.Text += "\t" + Texts.common[45];
    }

    /// <summary>
    /// After a topic finishes, sets the flag listed for it in talkSetFlag and lets the caller react
    /// through LateStart.
    /// </summary>
    private void EndDiagFlag()
    {
        mainText.Theme = sansTheme;
        // The theme is restored before this check, so it resets even for Sell-menu dialogue.
        if (topics == null || option >= topics.Length || returnTo != 0)
            return;
        if (caller.talkSetFlag?.Count > 0)
            for (int i = 0; i < caller.talkSetFlag.Count; i++)
                if (caller.talkSetFlag[i][0] == (topics[option] + 1))
                {
                    SaveFile.AddFlag((SaveFile.Flags)caller.talkSetFlag[i][1]);
                    caller.LateStart();
                    break;
                }
    }
}
