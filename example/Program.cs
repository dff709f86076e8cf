// Stands in for MelonLoader and BONELAB: loads the Lumod assembly, starts the mod it names in MelonInfo as the
// loader does, then turns typed commands into frames, key and button presses, scene loads and BoneMenu presses.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

// The first argument, if given, names the UserData folder; the host is disposed, dropping its
// scene handler, once input ends or a line reads quit, give or take surrounding spaces.
using var host = new Host(args.Length > 0 ? args[0] : "UserData");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    host.Run(line);

public class Host : IDisposable
{
    readonly MelonMod mod;

    public Host(string userDataDirectory)
    {
        MelonEnvironment.UserDataDirectory = Path.GetFullPath(userDataDirectory);
        var info = Assembly.Load("Lumod").GetCustomAttribute<MelonInfoAttribute>();
        MelonLogger.Msg($"Loading {info.Name} v{info.Version} by {info.Author}");
        mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        // Subscribed before the three init calls, so scene loads from then on reach the mod.
        SceneManager.sceneLoaded += OnSceneLoaded;
        _ = Player.RigManager; // the game's rig is in the world before any script runs
        mod.OnEarlyInitializeMelon();
        mod.OnInitializeMelon();
        mod.OnLateInitializeMelon();
    }

    /// <summary>
    /// The build index is always -1.
    /// </summary>
    void OnSceneLoaded(Scene scene) => mod.OnSceneWasLoaded(-1, scene.name);

    public void Dispose() => SceneManager.sceneLoaded -= OnSceneLoaded;

    /// <summary>
    /// One frame is these three calls in this order; the host runs no other loop, so the mod only
    /// updates when a command asks for frames.
    /// </summary>
    void Frame()
    {
        mod.OnFixedUpdate();
        mod.OnUpdate();
        mod.OnLateUpdate();
    }

    // Holds set(true) for one frame, then set(false).
    void PressForOneFrame(Action<bool> set)
    {
        set(true);
        Frame();
        set(false);
    }

    public void Run(string line)
    {
        // Runs of spaces count as one separator, so a blank line gives no words, a null command
        // and the error message.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var command = words.FirstOrDefault();
        // Any second word other than left or right picks the right hand and controller but leaves
        // side false, which every button and axis command requires.
        bool left = words.ElementAtOrDefault(1) == "left", side = left || words.ElementAtOrDefault(1) == "right";
        var hand = left ? Player.LeftHand : Player.RightHand;
        // An axis command, e.g. axis left 0 1, only stores the stick value, which stays until the
        // next axis command for that side.
        var controller = left ? Player.LeftController : Player.RightController;
        // Button commands need exactly three words, e.g. button right trigger, which holds the
        // trigger axis at 1 for one frame, then 0.
        bool button = command == "button" && side && words.Length == 3;
        // frames alone runs one frame and frames 3 runs three, while zero or a negative count runs
        // none; key takes a Key name in any case, and IsDefined drops digits that name no key.
        if (command == "frames" && words.Length <= 2 && int.TryParse(words.ElementAtOrDefault(1) ?? "1", out int frames))
            for (int i = 0; i < frames; i++)
                Frame();
        else if (command == "key" && words.Length == 2 && Enum.TryParse<Key>(words[1], true, out var key) && Enum.IsDefined(key) && key != Key.None)
            PressForOneFrame(down => Keyboard.current[key].isPressed = Keyboard.current[key].wasPressedThisFrame = down);
        else if (button && words[2] == "a")
            PressForOneFrame(down => controller.aButton = controller.aButtonDown = down);
        else if (button && words[2] == "b")
            PressForOneFrame(down => controller.bButton = controller.bButtonDown = down);
        else if (button && words[2] == "stick")
            PressForOneFrame(down => controller.thumbStickDown = down);
        else if (button && words[2] == "trigger")
            PressForOneFrame(down => hand._indexTriggerAxis = (hand._indexButtonDown = down) ? 1f : 0f);
        else if (command == "axis" && side && words.Length == 4 && float.TryParse(words[2], out float x) && float.TryParse(words[3], out float y))
            controller.thumbStickAxis = new UnityEngine.Vector2(x, y);
        else if (command == "scene" && words.Length == 2)
            SceneManager.LoadScene(words[1]);
        else if (command == "menu")
            PrintMenu(Page.Root, "");
        else if (command == "press" && words.Length >= 2)
            FindFunction(Page.Root, string.Join(" ", words.Skip(1)))?.Callback?.Invoke();
        else
            Console.WriteLine($"Not a command: {line}");
    }

    /// <summary>
    /// Prints the page name in brackets, its functions two spaces deeper, then each child page the
    /// same way one level in.
    /// </summary>
    static void PrintMenu(Page page, string indent)
    {
        Console.WriteLine($"{indent}[{page.Name}]");
        foreach (var function in page.Functions)
            Console.WriteLine($"{indent}  {function.Name}");
        foreach (var child in page.Pages)
            PrintMenu(child, indent + "  ");
    }

    /// <summary>
    /// Searches depth-first, this page's functions before its child pages, so the first of several
    /// same-named functions wins; press does nothing when none matches or it has no callback.
    /// </summary>
    static FunctionElement FindFunction(Page page, string name)
        => page.Functions.FirstOrDefault(f => f.Name == name) ?? page.Pages.Select(p => FindFunction(p, name)).FirstOrDefault(f => f != null);
}
