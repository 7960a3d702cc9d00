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
        private readonly Dictionary<string, Dictionary<string, string>> languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(string language, string token, string translation)
        {
            if (!languages.TryGetValue(language, out Dictionary<string, string> words))
            {
                languages[language] = words = new Dictionary<string, string>();
            }
            token = token.TrimStart('$');
            words[token] = translation;
            if (language == "English")
            {
                Localization.instance.StandInAdd(token, translation);
            }
        }

        public void AddTranslation(string language, Dictionary<string, string> localization)
        {
            foreach (KeyValuePair<string, string> pair in localization)
            {
                AddTranslation(language, pair.Key, pair.Value);
            }
        }

        // A JSON object of "token": "text" pairs.
        public void AddJsonFile(string language, string fileContent)
        {
            AddTranslation(language, JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent));
        }
    }

    public class CustomPrefab
    {
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
            FixReference = fixReference;
        }

        public GameObject Prefab { get; }
        public bool FixReference { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            FixReference = fixReference;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            if (ItemDrop != null)
            {
                ItemDrop.m_itemData.m_dropPrefab = itemPrefab;
            }
        }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig) : this(itemPrefab, fixReference)
        {
            ItemConfig = itemConfig;
        }

        // A copy of a game prefab (ItemDrop is null when the base does not exist).
        public CustomItem(string name, string basePrefabName)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false)
        {
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }
        public ItemConfig ItemConfig { get; }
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
            RecipeConfig = recipeConfig;
        }

        public RecipeConfig RecipeConfig { get; }
    }

    public class CustomItemConversion
    {
        public CustomItemConversion(CookingConversionConfig config)
        {
            Config = config;
        }

        public CookingConversionConfig Config { get; }
    }
}
