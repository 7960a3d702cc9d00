// Stand-in for the game's console classes (Terminal, Console; the game is not on these machines): only what Clans calls.
// A typed line runs its command; every line the console or chat shows is printed to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Splatform;
using TMPro;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        // Args[0] is the command itself.
        public string[] Args;
        public string ArgsAll;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int space = line.IndexOf(' ');
            ArgsAll = space < 0 ? "" : line.Substring(space + 1).Trim();
        }
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        // Constructing a command registers it (a later one of the same name replaces it).
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    private static readonly Regex s_richText = new Regex(@"</?(color|b|i|u|s|size|link|mark|alpha|sprite)\b[^>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly object s_printLock = new object();

    public TMP_InputField m_input;
    // The character typed before a command ('/' in chat, none in the console).
    public char m_tabPrefix;
    public List<string> m_chatBuffer = new List<string>();
    private readonly List<string> m_search = new List<string>();
    private int m_tabIndex = -1;

    protected virtual string StandInLabel => "Console";

    protected virtual void Awake()
    {
        if (m_input == null)
        {
            GameObject input = new GameObject("Input", typeof(RectTransform));
            input.transform.SetParent(transform, false);
            m_input = input.AddComponent<TMP_InputField>();
        }
    }

    // The host's keyboard: types the line into the input field and presses Enter (or Tab, when the
    // line ends with a tab character).
    public virtual void StandInType(string line)
    {
        if (m_input == null)
        {
            return;
        }
        bool tab = line != null && line.EndsWith("\t");
        m_input.text = (line ?? "").TrimEnd('\t', '\r', '\n');
        Complete(tab);
        if (tab)
        {
            StandInPrint(StandInLabel, "> " + m_input.text);
            return;
        }
        m_tabIndex = -1;
        InputText();
        m_input.text = "";
    }

    // What typing does to completion: the first word completes from the command names, later words
    // from nothing of the game's own (mods may offer theirs).
    private void Complete(bool tab)
    {
        string text = m_input.text;
        int space = text.LastIndexOf(' ');
        bool first = space < 0;
        string word = first ? (m_tabPrefix != 0 && text.Length > 0 && text[0] == m_tabPrefix ? text.Substring(1) : text) : text.Substring(space + 1);
        List<string> options = first ? new List<string>(commands.Keys) : new List<string>();
        if (tab)
        {
            tabCycle(word, options, first);
        }
        else
        {
            updateSearch(word, options, first);
        }
    }

    private void Search(string word, List<string> options)
    {
        m_search.Clear();
        foreach (string option in options ?? new List<string>())
        {
            if (option.StartsWith(word ?? "", StringComparison.OrdinalIgnoreCase))
            {
                m_search.Add(option);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void updateSearch(string word, List<string> options, bool usePrefix)
    {
        Search(word, options);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void tabCycle(string word, List<string> options, bool usePrefix)
    {
        Search(word, options);
        if (m_search.Count == 0)
        {
            return;
        }
        m_search.Sort(StringComparer.Ordinal);
        m_tabIndex = (m_tabIndex + 1) % m_search.Count;
        string text = m_input.text;
        int cut = text.LastIndexOf(' ') + 1;
        if (cut == 0 && m_tabPrefix != 0 && text.Length > 0 && text[0] == m_tabPrefix)
        {
            cut = 1;
        }
        m_input.text = text.Substring(0, cut) + m_search[m_tabIndex];
    }

    // Enter in the input field.
    protected virtual void InputText()
    {
        TryRunCommand(m_input.text);
    }

    public void TryRunCommand(string text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0)
        {
            return;
        }
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args.Args[0]);
            return;
        }
        try
        {
            command.RunAction(args);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 300)
        {
            m_chatBuffer.RemoveAt(0);
        }
        StandInPrint(StandInLabel, text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string title, string text, Talker.Type type, bool timestamp = false)
    {
        AddString(ChatLine(title, text, type));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo player) ? player.m_name : user.ToString();
        AddString(ChatLine(CensorShittyWords.FilterUGC(name, UGCType.SteamUserName, user), text, type));
    }

    private static string ChatLine(string name, string text, Talker.Type type)
    {
        switch (type)
        {
            case Talker.Type.Shout:
                return name + " shouts: " + (text ?? "").ToUpper();
            case Talker.Type.Whisper:
                return name + " whispers: " + (text ?? "").ToLowerInvariant();
            default:
                return name + ": " + text;
        }
    }

    // One output line per shown line, "[Label] text", rich-text tags taken out.
    internal static void StandInPrint(string label, string text)
    {
        string plain = s_richText.Replace(text ?? "", "");
        lock (s_printLock)
        {
            foreach (string line in plain.Split('\n'))
            {
                System.Console.Out.WriteLine("[" + label + "] " + line.TrimEnd('\r'));
            }
            System.Console.Out.Flush();
        }
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        base.Awake();
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Headless: the console panel is never open on screen.
    public static bool IsVisible() => false;

    // A line starting with '/' is typed into the chat box as it is (a chat command: "/c hello",
    // "/pinvite"); "chat TEXT" types TEXT into the chat box (a plain chat line, or a '/' command).
    // Any other line runs as a console command.
    public override void StandInType(string line)
    {
        string trimmed = (line ?? "").TrimStart();
        bool toChat = trimmed.StartsWith("/");
        if (!toChat && trimmed.StartsWith("chat ", StringComparison.OrdinalIgnoreCase))
        {
            toChat = true;
            trimmed = trimmed.Substring(5).TrimStart();
        }
        if (!toChat)
        {
            base.StandInType(line);
        }
        else if (Chat.instance != null)
        {
            Chat.instance.StandInType(trimmed);
        }
        else
        {
            AddString("There is no chat here (no local player).");
        }
    }

    // Creates the console and, for a game with a local player, the in-game GUI (HUD, chat, messages,
    // map, inventory, nameplates), each on its own object as the game's scenes would have them.
    // Call after the network is up (Chat listens for "ChatMessage" on ZRoutedRpc).
    public static void StandInCreateGui(bool player)
    {
        if (instance == null)
        {
            GameObject console = new GameObject("Console", typeof(RectTransform));
            DontDestroyOnLoad(console);
            console.AddComponent<Console>();
        }
        if (!player || Hud.instance != null)
        {
            return;
        }
        GameObject gui = new GameObject("GUI", typeof(RectTransform));
        gui.AddComponent<Hud>();
        AddChild<Chat>(gui, "Chat");
        AddChild<MessageHud>(gui, "MessageHud");
        AddChild<Minimap>(gui, "Minimap");
        AddChild<InventoryGui>(gui, "InventoryGui");
        AddChild<EnemyHud>(gui, "EnemyHud");
    }

    private static void AddChild<T>(GameObject parent, string name) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<T>();
    }
}
