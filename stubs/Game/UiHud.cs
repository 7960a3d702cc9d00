// Stand-in for the game's HUD classes (Hud, MessageHud, EnemyHud, UITooltip, Menu, TextInput, small UI
// components; the game is not on these machines): only what Clans calls. Nothing is drawn (the host is
// headless); MessageHud prints its messages to standard output as "[Center] text" / "[TopLeft] text".
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public bool m_userHidden;

    private void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("root", typeof(RectTransform));
        m_rootObject.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft,
        Center
    }

    public static MessageHud instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text)
    {
        Terminal.StandInPrint(type.ToString(), Localization.instance.Localize(text));
    }
}

// The health bars and name plates over characters; nothing is drawn here, so no plates are made.
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public GameObject m_gui;
        public TMP_Text m_name;
    }

    public static EnemyHud instance;

    public GameObject m_baseHudPlayer;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    // Drops the plates of characters that are gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            if (pair.Key == null)
            {
                gone.Add(pair.Key);
                if (pair.Value.m_gui != null)
                {
                    Destroy(pair.Value.m_gui);
                }
            }
        }
        foreach (Character character in gone)
        {
            m_huds.Remove(character);
        }
    }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
    public GameObject m_tooltipPrefab;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default)
    {
        m_text = text;
    }

    // Nothing is drawn, so no tooltip shows.
    public void OnHoverStart(GameObject go)
    {
    }

    public static void HideTooltip()
    {
    }
}

// Headless: no pause menu or text-entry dialog is ever open.
public class Menu : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public static class ZCursor
{
    public static bool IsVisible => false;
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_disabledColor = Color.gray;
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}
