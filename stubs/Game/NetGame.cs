// Stand-in for the game's Game, Utils and ZInput (the game is not on these machines): only what Clans calls.
// The host is headless: ZInput never sees a key, button or pointer.
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private PlayerProfile m_playerProfile;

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

    // The game's start: the main scene (the object database, networked-object scene and zones), Jotunn's events that
    // the game's prefabs and items are there, then the game's main object with the local character's profile (read
    // from and saved to disk by PlayerProfile).
    public static Game StandInStart(string characterName)
    {
        GameObject main = new GameObject("_GameMain");
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ZoneSystem>();
        Jotunn.Managers.PrefabManager.StandInFireVanillaPrefabsAvailable();
        Jotunn.Managers.ItemManager.StandInFireItemsRegistered();
        Game game = new GameObject("Game").AddComponent<Game>();
        game.m_playerProfile = new PlayerProfile(characterName);
        return game;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    public void SavePlayerProfile(bool setLogoutPoint, bool destroy)
    {
        m_playerProfile?.SavePlayerToDisk();
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // An instance's name without Unity's "(Clone)" suffix, which is its prefab's name.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int cut = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return cut >= 0 ? name.Substring(0, cut).TrimEnd() : name;
    }
}

public static class ZInput
{
    public static Vector2 pointerPosition => Vector2.zero;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => false;
    public static bool GetKey(KeyCode key, bool logWarning = true) => false;
    public static bool GetButtonDown(string name) => false;
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}
