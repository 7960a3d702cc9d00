// Stand-in for the game's chat (Chat, CensorShittyWords; the game is not on these machines): only what Clans calls.
// Lines go out and come in through the routed RPC "ChatMessage"; what arrives is printed as "[Chat] name: text".
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;

    public RectTransform m_chatWindow;
    public float m_hideDelay = 10f;
    public float m_hideTimer = 10f;
    private ZRoutedRpc m_registeredOn;

    protected override string StandInLabel => "Chat";

    protected override void Awake()
    {
        base.Awake();
        instance = this;
        m_tabPrefix = '/';
        GameObject window = new GameObject("ChatWindow", typeof(RectTransform));
        window.transform.SetParent(transform, false);
        m_chatWindow = (RectTransform)window.transform;
        Listen();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        m_hideTimer += Time.deltaTime;
        Listen();
    }

    // Registers on the current ZRoutedRpc (it is made again whenever a world is joined).
    private void Listen()
    {
        if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != m_registeredOn)
        {
            m_registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<Vector3, int, UserInfo, string>("ChatMessage", RPC_ChatMessage);
        }
    }

    public bool HasFocus() => m_input != null && m_input.isFocused;

    // Enter in the chat box: "/command ..." runs a command, anything else is said aloud.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void InputText()
    {
        string text = m_input.text;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        m_hideTimer = 0f;
        if (text[0] == '/')
        {
            TryRunCommand(text.Substring(1));
        }
        else
        {
            SendText(Talker.Type.Normal, text);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendText(Talker.Type type, string text)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)type, UserInfo.GetLocalUser(), text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SendPing(Vector3 position)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", position, (int)Talker.Type.Ping, UserInfo.GetLocalUser(), "");
    }

    private void RPC_ChatMessage(long sender, Vector3 position, int type, UserInfo userInfo, string text)
    {
        m_hideTimer = 0f;
        if ((Talker.Type)type == Talker.Type.Ping)
        {
            AddString(userInfo.m_name + " pinged the map at " + Mathf.RoundToInt(position.x) + ", " + Mathf.RoundToInt(position.z));
            return;
        }
        text = CensorShittyWords.FilterUGC(text, UGCType.Chat, userInfo.m_id);
        // A sender not (yet) in the player list is shown by the name it sent.
        if (ZNet.TryGetPlayerByPlatformUserID(userInfo.m_id, out ZNet.PlayerInfo _))
        {
            AddString(userInfo.m_id, text, (Talker.Type)type);
        }
        else
        {
            AddString(userInfo.m_name, text, (Talker.Type)type);
        }
    }
}

public enum UGCType
{
    Chat,
    SteamUserName
}

// The game's word filter; the stand-in has no word list, so text passes unchanged.
public static class CensorShittyWords
{
    public static string FilterUGC(string text, UGCType type, PlatformUserID user = default)
    {
        return text;
    }
}
