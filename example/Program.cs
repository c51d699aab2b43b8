// The start: does the host's part. It builds the stand-in city, loads the plug-in as BepInEx does,
// then reads one command a line (see README.md) and prints what the screen shows after each.
using System.Globalization;
using Nivalis;
using Nivalis.Dialogue;
using Nivalis.GhostSystem.Ai;
using Nivalis.UI.Concrete;
using NivalisSlowDays;
using UnityEngine;
using UnityEngine.InputSystem;

// The first argument, if any, picks the config folder. It is set before the plug-in is created,
// because BasePlugin's constructor builds the config file path from this folder.
BepInEx.Paths.ConfigPath = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
var plugin = new Plugin();
plugin.Load();
City.Create();
City.Frame();
Show();
string line;
while ((line = Console.ReadLine()) != null)
{
    // The line is split into at most three words, so the last word keeps its spaces: "type name
    // Ann Lee" gives type, name and "Ann Lee". Blank lines are skipped without being echoed.
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line.Trim());
    try
    {
        // Run returns false only for quit. Any exception, a missing argument included, is printed
        // with "!" and the loop goes on. For every command but quit, the screen is shown either
        // way.
        if (!Run(words)) break;
    }
    catch (Exception error) { Console.WriteLine("! " + error.Message); }
    Show();
}
// Reached on quit or at end of input. Every behaviour gets OnApplicationQuit, then every object is
// destroyed.
Engine.Quit();

bool Run(string[] words)
{
    string Arg(int index) => words.Length > index ? words[index] : throw new ArgumentException("missing argument; see README.md");
    switch (words[0].ToLowerInvariant())
    {
        case "frames": for (int i = int.Parse(Arg(1)); i > 0; i--) City.Frame(); break;
        case "key": Keyboard.current.Press(Enum.Parse<Key>(Arg(1), true)); City.Frame(); break;
        case "pad": Gamepad.current.Press(Arg(1)); City.Frame(); break;
        // Rejoins the second and third words, so "click Save and quit" gives "Save and quit".
        case "click": City.Click(string.Join(' ', words.Skip(1))); break;
        case "type": City.Type(Arg(1), words.Length > 2 ? words[2] : ""); break;
        case "settings":
            if (Arg(1) == "close") City.CloseSettings(); else City.OpenSettings(CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Arg(1)));
            City.Frame();
            break;
        case "rebind":
            // The line is split again on every space, because the three-word split would keep the
            // column and the binding together. For example, "rebind Jump controller Space" gives
            // Jump, controller and Space.
            var parts = line.Trim().Split(' ');
            var row = City.Live<InputRebindUI>().FirstOrDefault(r => r.actionText.text == parts[1]) ?? throw new ArgumentException($"no row '{parts[1]}' on screen");
            // Column 1 is used for "controller" and column 0 for any other word.
            row.Rebind(parts[2] == "controller" ? 1 : 0, parts[3]);
            City.Frame();
            break;
        case "save":
            PlayerInputManager.Instance.SaveBindings(City.Save);
            Console.WriteLine("game save bindings: " + City.Save.BindingJsonString);
            break;
        case "load": PlayerInputManager.Instance.LoadBindings(City.Save); City.Frame(); break;
        case "loadsave": City.LoadSave(); City.Frame(); break;
        case "player":
            var player = PlayerManager.Instance.LocalPlayer;
            // "carry" and "boat" toggle the player's state; any other argument starts the
            // dialogue.
            if (Arg(1) == "carry") player.IsHoldingObject = !player.IsHoldingObject;
            else if (Arg(1) == "boat") player.Character.DrivenBoat = player.Character.DrivenBoat == null ? new Il2CppSystem.Object() : null;
            else DialogueTreeProgressManager.Instance.StartDialogue("conversation with a passer-by");
            City.Frame();
            break;
        case "npcs":
            foreach (var agent in City.Live<Agent>())
            {
                var p = agent.Character.transform.position;
                // Lists agents closer than 0.64 units, so each close pair is printed from both
                // sides.
                var close = City.Live<Agent>().Where(o => o != agent && Vector3.Distance(o.Character.transform.position, p) < 0.64f).Select(o => o.name);
                Console.WriteLine($"  {agent.name}: ({p.x:F2}, {p.y:F2}, {p.z:F2}) {agent.MyGhost.Activity}{(close.Any() ? " overlaps " + string.Join(", ", close) : "")}");
            }
            break;
        // BasePlugin's default Unload returns false, so "refused" shows unless the plug-in
        // overrides it.
        case "unload": Console.WriteLine("unload: " + (plugin.Unload() ? "done" : "refused")); City.Frame(); break;
        case "quit": return false;
        default: throw new ArgumentException("unknown command; see README.md");
    }
    return true;
}

void Show()
{
    var player = PlayerManager.Instance.LocalPlayer;
    Console.WriteLine($"  clock {GameLog.Clock(TimeOfDayManager.TotalGameSeconds)}  day {TimeOfDayManager.GameplayGameDay}  cash {Nivalis.UI.StringHelper.PriceToString(player.Cash)}");
    if (City.WaitWindow() is { } window) Console.WriteLine("  wait window: " + window);
    foreach (var row in City.SettingsRows()) Console.WriteLine("  settings row: " + row);
    foreach (var e in GameLog.Events) Console.WriteLine("  event " + e);
    // Cleared after printing, so each event appears only once.
    GameLog.Events.Clear();
}
