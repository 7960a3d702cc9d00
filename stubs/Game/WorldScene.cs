// Stand-in for the game's networked objects (ZNetView, ZNetScene; the game is not on these machines): only what
// Clans calls. A ZNetView that wakes up while a world is loaded gets a ZDO (its own new one, or the one ZNetScene
// is instantiating); ZNetScene keeps the prefab registry, makes an instance for each ZDO of a known prefab and
// removes instances whose ZDO is gone. A view's RPCs run in this process (ZDOs are not shared between processes).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public static long Everybody = 0L;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    internal static ZDO s_initZDO;
    private ZDO m_zdo;
    private readonly Dictionary<string, (Type[] Types, Action<long, object[]> Call)> m_functions =
        new Dictionary<string, (Type[], Action<long, object[]>)>();

    private void Awake()
    {
        if (ZDOMan.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
        }
    }

    public void Destroy() => ZNetScene.instance.Destroy(gameObject);

    public void Register(string name, Action<long> f) =>
        m_functions[name] = (Type.EmptyTypes, (sender, a) => f(sender));

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name] = (new[] { typeof(T) }, (sender, a) => f(sender, (T)a[0]));

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(Everybody, method, parameters);

    // The arguments go through a ZPackage as they would over the wire, so the handler reads its own types.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out var f))
        {
            return;
        }
        var pkg = new ZPackage();
        pkg.StandInWriteArgs(parameters);
        f.Call(ZDOMan.GetSessionID(), new ZPackage(pkg.GetArray()).StandInReadArgs(f.Types));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly HashSet<ZDO> m_noInstance = new HashSet<ZDO>();

    // The game's networked prefabs (the stand-in world's placeholders) are here from the start.
    private void Awake()
    {
        instance = this;
        StandInContent.Prefabs.FindAll(prefab => prefab.GetComponent<ZNetView>() != null).ForEach(StandInAddPrefab);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    internal IEnumerable<GameObject> StandInPrefabs => m_namedPrefabs.Values;

    // Jotunn's managers register the prefabs the game would have in its scene; a name already there stays.
    public void StandInAddPrefab(GameObject prefab) => m_namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab);

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode()) ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);

    public bool IsPrefabZDOValid(ZDO zdo) => GetPrefab(zdo.GetPrefab()) != null;

    public bool HaveInstance(ZDO zdo) => m_instances.ContainsKey(zdo) || m_noInstance.Contains(zdo);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }

    // Every ZDO of a known prefab within a zone of the point has its instance.
    public bool IsAreaReady(Vector3 point)
    {
        if (ZDOMan.instance == null)
        {
            return false;
        }
        var near = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0), near);
        return near.TrueForAll(zdo => !IsPrefabZDOValid(zdo) || HaveInstance(zdo));
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        foreach (KeyValuePair<ZDO, ZNetView> kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (!kv.Key.IsValid())
            {
                m_instances.Remove(kv.Key);
                if (kv.Value != null)
                {
                    UnityEngine.Object.Destroy(kv.Value.gameObject);
                }
            }
        }
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
        {
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab != null && !HaveInstance(zdo))
            {
                ZNetView.s_initZDO = zdo;
                GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
                ZNetView.s_initZDO = null;
                if (!HaveInstance(zdo))
                {
                    // The prefab has no view, or it did not wake: this ZDO gets no instance.
                    UnityEngine.Object.Destroy(go);
                    m_noInstance.Add(zdo);
                }
            }
        }
    }
}
