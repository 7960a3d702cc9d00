// Stand-in for Jotunn.Entities (the Jotunn library is not on these machines): only what Clans calls.
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    // One mod's translations. English tokens go on to the game's Localization (the game runs in English here).
    public class CustomLocalization
    {
        // A JSON object of "token": "text" pairs.
        public void AddJsonFile(string language, string fileContent)
        {
            if (language != "English")
            {
                return;
            }
            foreach (KeyValuePair<string, string> pair in JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent))
            {
                Localization.instance.StandInAdd(pair.Key.TrimStart('$'), pair.Value);
            }
        }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        public GameObject Prefab { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null)
            {
                ItemDrop.m_itemData.m_dropPrefab = itemPrefab;
            }
        }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig) : this(itemPrefab, fixReference)
        {
        }

        // A copy of a game prefab (ItemDrop is null when the base does not exist).
        public CustomItem(string name, string basePrefabName)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false)
        {
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public class CustomPiece
    {
        // A copy of a game prefab, built with the named piece table's tool (e.g. "Hammer").
        public CustomPiece(string name, string baseName, string pieceTable)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            Piece = PiecePrefab != null ? PiecePrefab.GetComponent<Piece>() : null;
            PieceTable = pieceTable;
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
        }
    }

    public class CustomItemConversion
    {
        public CustomItemConversion(CookingConversionConfig config)
        {
        }
    }
}
