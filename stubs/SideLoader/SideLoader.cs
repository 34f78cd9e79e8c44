// Stand-in for SideLoader, the content loader the plugins build on: it loads the packs of a plugins
// folder (one pack per folder holding a SideLoader folder, named after it) with their character, item
// and status templates, textures and asset bundles, raises OnPacksLoaded, and raises
// OnGameplayResumedAfterLoading after each scene load.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SideLoader
{
    public static class SL
    {
        private static readonly Dictionary<string, SLPack> s_packs = new Dictionary<string, SLPack>();

        public static event Action OnPacksLoaded;
        public static event Action OnGameplayResumedAfterLoading;

        public static bool PacksLoaded { get; private set; }

        static SL()
        {
            SceneManager.sceneLoaded += (scene, mode) => OnGameplayResumedAfterLoading?.Invoke();
        }

        public static SLPack GetSLPack(string name)
        {
            return s_packs.TryGetValue(name, out SLPack pack) ? pack : null;
        }

        /// <summary>
        /// Loads every pack in the plugins folder, then tells the plugins the packs are ready.
        /// </summary>
        public static void LoadPacks(string pluginsFolder)
        {
            foreach (string folder in Directory.GetDirectories(pluginsFolder).Where(f => Directory.Exists(Path.Combine(f, "SideLoader"))))
            {
                var pack = new SLPack(Path.GetFileName(folder), folder);
                s_packs[pack.Name] = pack;
                pack.Load();
            }
            PacksLoaded = true;
            OnPacksLoaded?.Invoke();
        }

        internal static object ReadTemplate(string file)
        {
            Type type = typeof(SL).Assembly.GetType("SideLoader." + XDocument.Load(file).Root.Name.LocalName, true);
            using FileStream stream = File.OpenRead(file);
            return new XmlSerializer(type).Deserialize(stream);
        }
    }

    public class SLPack
    {
        public string Name { get; }
        public string FolderPath { get; }

        public Dictionary<string, SL_Character> CharacterTemplates = new Dictionary<string, SL_Character>();
        public Dictionary<string, AssetBundle> AssetBundles = new Dictionary<string, AssetBundle>();
        public Dictionary<string, Texture2D> Texture2D = new Dictionary<string, Texture2D>();

        public SLPack(string name, string folderPath)
        {
            Name = name;
            FolderPath = folderPath;
        }

        public string GetPathForCategory<T>() where T : SLPacks.SLPackCategory, new()
        {
            return Path.Combine(FolderPath, "SideLoader", new T().FolderName);
        }

        private IEnumerable<string> Files<T>(string pattern) where T : SLPacks.SLPackCategory, new()
        {
            string dir = GetPathForCategory<T>();
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        internal void Load()
        {
            foreach (string file in Files<SLPacks.Categories.AssetBundleCategory>("*"))
            {
                AssetBundles[Path.GetFileName(file)] = AssetBundle.LoadFromFile(file);
            }
            foreach (string file in Files<SLPacks.Categories.Texture2DCategory>("*"))
            {
                Texture2D[Path.GetFileNameWithoutExtension(file)] = CustomTextures.LoadTexture(file, false, false);
            }
            foreach (string file in Files<SLPacks.Categories.StatusCategory>("*.xml"))
            {
                ((SL_StatusEffect)SL.ReadTemplate(file)).ApplyTemplate();
            }
            foreach (string file in Files<SLPacks.Categories.ItemCategory>("*.xml"))
            {
                ((SL_Item)SL.ReadTemplate(file)).ApplyTemplate();
            }
            foreach (string file in Files<SLPacks.Categories.CharacterCategory>("*.xml"))
            {
                var template = (SL_Character)SL.ReadTemplate(file);
                CharacterTemplates[template.UID] = template;
            }
        }
    }

    /// <summary>
    /// Reads and writes an object's fields by name, private ones included.
    /// </summary>
    public static class At
    {
        private static System.Reflection.FieldInfo Field(Type type, string fieldName)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            for (; type != null; type = type.BaseType)
            {
                System.Reflection.FieldInfo field = type.GetField(fieldName, flags);
                if (field != null)
                {
                    return field;
                }
            }
            throw new MissingFieldException(fieldName);
        }

        public static object GetField<T>(T instance, string fieldName)
        {
            return Field(instance.GetType(), fieldName).GetValue(instance);
        }

        public static void SetField<T>(T instance, string fieldName, object value)
        {
            Field(instance.GetType(), fieldName).SetValue(instance, value);
        }
    }

    public static class CustomTextures
    {
        /// <summary>
        /// isNormal and linear have no effect here, unlike SideLoader, where they pick normal-map
        /// handling and a linear texture.
        /// </summary>
        public static Texture2D LoadTexture(string filePath, bool isNormal, bool linear)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            var tex = new Texture2D(4, 4) { name = Path.GetFileNameWithoutExtension(filePath) };
            tex.LoadImage(File.ReadAllBytes(filePath));
            return tex;
        }

        public static Sprite CreateSprite(Texture2D texture)
        {
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }

    public static class CustomItems
    {
        public static void SetDescription(Item item, string description)
        {
            item.m_localizedDescription = description;
        }
    }

    public static class CustomQuests
    {
        /// <summary>
        /// nonRepeatable, eventSaved and hideEvent are ignored in this stub, while SideLoader sets
        /// them on the signature it registers.
        /// </summary>
        public static QuestEventSignature CreateQuestEvent(string UID, bool nonRepeatable, bool eventSaved, bool hideEvent, string familyName, string eventName, string description)
        {
            var signature = new QuestEventSignature(UID) { FamilyName = familyName, EventName = eventName, Description = description };
            QuestEventDictionary.RegisterEvent(signature);
            return signature;
        }
    }
}

namespace SideLoader
{
    public static class SLPacks
    {
        public abstract class SLPackCategory
        {
            public abstract string FolderName { get; }
        }

        public static class Categories
        {
            public class AssetBundleCategory : SLPackCategory { public override string FolderName { get { return "AssetBundles"; } } }
            public class Texture2DCategory : SLPackCategory { public override string FolderName { get { return "Texture2D"; } } }
            public class StatusCategory : SLPackCategory { public override string FolderName { get { return "StatusEffects"; } } }
            public class ItemCategory : SLPackCategory { public override string FolderName { get { return "Items"; } } }
            public class CharacterCategory : SLPackCategory { public override string FolderName { get { return "Characters"; } } }
        }
    }
}
