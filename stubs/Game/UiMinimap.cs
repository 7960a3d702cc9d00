// Stand-in for the game's Minimap (the game is not on these machines): only what Clans calls.
// Keeps the pins and the map mode; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;
using UnityEngine.UI;

public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Ping,
        Boss,
        EventArea,
        Hildir1,
        Hildir2,
        Hildir3
    }

    public class PinData
    {
        public string m_name;
        public Vector3 m_pos;
        public float m_worldSize;
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.None;
    public GameObject m_smallRoot;
    public Toggle m_publicPosition;
    public bool[] m_visibleIconTypes = new bool[Enum.GetValues(typeof(PinType)).Length];
    public List<PinData> m_pins = new List<PinData>();
    // The world point in the middle of the large map.
    public Vector3 m_mapCenter;
    // The players the map would draw pins for (nothing is drawn).
    private readonly List<ZNet.PlayerInfo> m_tempPlayerInfo = new List<ZNet.PlayerInfo>();

    private void Awake()
    {
        instance = this;
        for (int i = 0; i < m_visibleIconTypes.Length; i++)
        {
            m_visibleIconTypes[i] = true;
        }
        m_smallRoot = new GameObject("small", typeof(RectTransform));
        m_smallRoot.transform.SetParent(transform, false);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        SetMapMode(MapMode.Small);
    }

    // A middle click on the open map pings that spot (a headless host has no mouse, so only the map's centre).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZNet.instance != null)
        {
            m_tempPlayerInfo.Clear();
            ZNet.instance.GetOtherPublicPlayers(m_tempPlayerInfo);
        }
        if (m_mode == MapMode.Large && Input.GetMouseButtonDown(2) && Chat.instance != null)
        {
            Chat.instance.SendPing(m_mapCenter);
        }
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_smallRoot.SetActive(mode == MapMode.Small);
    }

    public void ShowPointOnMap(Vector3 point)
    {
        m_mapCenter = point;
        SetMapMode(MapMode.Large);
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        PinData pin = new PinData
        {
            m_pos = pos,
            m_name = name,
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        m_pins.Remove(pin);
    }
}
