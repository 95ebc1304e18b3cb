/*
 * Registers a BepInEx plugin that uses Jotunn managers to add a monk creature, two blessing status
 * effects, crosses, bells, an altar, ten commandment tablets, generated world locations and
 * recipes. Awake loads the embedded asset bundle and binds the config entries before anything
 * reads them. It then registers effects, the smelter conversion, items, the creature and pieces,
 * and unloads the bundle while keeping the assets already loaded. Location and commandment setup
 * waits for OnVanillaPrefabsAvailable and reloads the bundle itself, filling the static pieces and
 * items lists that RenderSprites later uses for icons once OnPiecesRegistered fires. Audio files
 * next to the plugin DLL load across frames into the shared audioClips dictionary.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;
using System;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Entities;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Christianity
{
    /// <summary>
    /// BepInEx loads each listed plugin before this one and will not load this one if a hard
    /// dependency is missing. Jotunn's network check requires clients to run the mod, with major
    /// and minor versions matching the server's.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("org.bepinex.plugins.bid.bell")]
    [BepInDependency("org.bepinex.plugins.bid.monkarmor")]
    [BepInDependency("org.bepinex.plugins.bid.brew")]
    [BepInDependency("org.bepinex.plugins.bid.coloredcrystalglass")]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    internal class Christianity : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also the Harmony id, which is what links the patches applied in Awake to the
        /// UnpatchAll call in OnDestroy.
        /// </summary>
        public const string PluginGUID = "org.bepinex.plugins.bid.christianity";
        public const string PluginName = "Christianity";
        public const string PluginVersion = "1.2.3";
        /// <summary>
        /// OnDestroy uses this instance only for unpatching. Awake patches through a second
        /// instance with the same id, and UnpatchAll(PluginGUID) removes patches by that id, so
        /// those patches are included.
        /// </summary>
        private readonly Harmony harmony = new(PluginGUID);

        /// <summary>
        /// Filled only by AddClonedItems with the ten commandment pieces and items. RenderSprites
        /// replaces their icons and then clears both lists. They are static so the static coroutine
        /// can read them.
        /// </summary>
        private static List<CustomPiece> pieces = new List<CustomPiece>();
        private static List<CustomItem> items = new List<CustomItem>();
        /// <summary>
        /// Filled by Co_LoadAudio. Each key is the file name with its extension, lower-cased, so a
        /// file "Bell.WAV" next to the DLL is stored under "bell.wav".
        /// </summary>
        public static Dictionary<string, AudioClip> audioClips = new();
        /// <summary>
        /// Hammer build category given to every piece added here except the Jesus piece, which sets
        /// no Category.
        /// </summary>
        public static string CategoryName = "christianity";

        /// <summary>
        /// All config entries are public static so they can be read without a plugin instance. They
        /// stay null until CreateConfigValues runs inside Awake.
        /// </summary>
        public static ConfigEntry<bool> AllowSlaughterConfig;
        public static ConfigEntry<int> SlaughterRadiusConfig;
        public static ConfigEntry<int> SlaughterMinNumberConfig;

        public static ConfigEntry<int> BlessingCostsConfig;
        public static ConfigEntry<int> BlessingTypeConfig;
        public static ConfigEntry<float> BlessingDurationConfig;
        public static ConfigEntry<int> TamedSearchRadiusConfig;
        public static ConfigEntry<bool> AllowPickingConfig;

        public static ConfigEntry<bool> AllowRepairConfig;
        public static ConfigEntry<int> RepairRadiusConfig;
        public static ConfigEntry<float> RepairThresholdConfig;
        public static ConfigEntry<int> RepairDistanceConfig;
        public static ConfigEntry<int> BellSearchRadiusConfig;
        public static ConfigEntry<float> BellMinRadiusConfig;
        public static ConfigEntry<float> BellMaxRadiusConfig;
        public static ConfigEntry<int> WaysideCrossSearchRadiusConfig;
        public static ConfigEntry<int> ShepherdSearchRadiusConfig;
        public static ConfigEntry<float> ShepherdFollowDistanceConfig;
        public static ConfigEntry<string> AdditionalBlessingConfig;
        public static ConfigEntry<string> AdditionalSlaughterConfig;
        public static ConfigEntry<bool> MonksEnabledConfig;
        public static ConfigEntry<bool> JesusConfig;
        public static ConfigEntry<bool> ForceJesusConfig;
        public static ConfigEntry<int> LocationWSCrossAmountConfig;
        public static ConfigEntry<int> LocationChapelMeadowsAmountConfig;
        public static ConfigEntry<int> LocationChapelForestAmountConfig;
        public static ConfigEntry<int> LocationChurchMountainAmountConfig;
        public static ConfigEntry<int> LocationChurchMistAmountConfig;
        public static ConfigEntry<int> CommandmentSearchRadiusConfig;
        public static ConfigEntry<float> ChapelMonksKnowledgeDistanceConfig;
        public static ConfigEntry<int> LocationMinCreatureStarsConfig;
        public static ConfigEntry<int> LocationMaxCreatureStarsConfig;

        /// <summary>
        /// Set once in AddStatusEffects, one object for each of the two blessing classes, and kept
        /// here for later lookup.
        /// </summary>
        public static CustomStatusEffect BlessedEffect;
        public static CustomStatusEffect BlessedEffectFall;

        void Awake()
        {
            // Loaded from the resources embedded in this assembly rather than from a file on disk.
            AssetBundle christianityAssetBundle = AssetUtils.LoadAssetBundleFromResources("christianity");
            // If the bundle is missing, Awake stops here: no configs are bound, nothing is
            // registered and no Harmony patches are applied.
            if (christianityAssetBundle == null) { print("Error loading assetbundle christianity"); return; }
            // This must run first, because AddCreatures reads MonksEnabledConfig and AddPieces
            // reads JesusConfig and ForceJesusConfig while registering.
            CreateConfigValues();
            AddStatusEffects();
            AddCustomItemConversions();
            AddItemsWithConfigs();
            LoadAudioResources();
            // If one step throws, the steps after it in this block are skipped, but the bundle is
            // still unloaded. Unload(false) keeps already loaded prefabs alive so the managers can
            // keep using them.
            try { 
                AddItems(christianityAssetBundle);
                AddCreatures(christianityAssetBundle);
                AddPieces(christianityAssetBundle);
                // Works only on the bell and bell_church prefabs that are already registered. It
                // loads nothing from the bundle passed in.
                ModifyBellPieces(christianityAssetBundle);
            }
            catch (Exception exception) { Logger.LogWarning($"Exception caught while adding custom creatures: {exception}"); }
            finally { christianityAssetBundle.Unload(false); }

            // AddClonedItems unsubscribes itself at its end, so the locations, commandments and
            // chapels are built only once.
            PrefabManager.OnVanillaPrefabsAvailable += AddClonedItems;
            // This stays subscribed. Once RenderSprites has run and cleared both lists, any later
            // registration event runs the coroutine over empty lists and changes nothing.
            PieceManager.OnPiecesRegistered += MakeIcons;
            // Recipes are keyed by item names only, so they can be registered before the items
            // they refer to are resolved.
            AddRecipes();
            // Applies every Harmony-annotated patch class in this assembly.
            new Harmony(PluginGUID).PatchAll();
        }
    
        void OnDestroy()
        {
            harmony.UnpatchAll(PluginGUID);
        }

        /// <summary>
        /// Collects .wav, .mp3 and .wma files from the top level of the directory that holds the
        /// plugin DLL, not its subfolders. The actual loading is handed to a coroutine because each
        /// request finishes over several frames.
        /// </summary>
        private void LoadAudioResources()
        {
            FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
            string[] audioFiles = Array.Empty<string>();
            List<string> media = new List<string>();
            media.Add("*.wav");
            media.Add("*.mp3");
            media.Add("*.wma");
            string filePath = fileInfo.DirectoryName;
            // Clearing first keeps Dictionary.Add in the coroutine from throwing on keys left over
            // from an earlier call.
            audioClips.Clear();

            foreach(string mediaType in media)
            {
                // HarmonyLib's AddRangeToArray returns a new array, so the result is reassigned on
                // each pass. The files end up in order: all .wav first, then .mp3, then .wma.
                audioFiles = audioFiles.AddRangeToArray(Directory.GetFiles(filePath, mediaType, SearchOption.TopDirectoryOnly));
            }

            StartCoroutine(Co_LoadAudio(filePath, audioFiles));
        }

        /// <summary>
        /// Loads one file per iteration. It builds a file URI, yields the WWW request until it
        /// completes, converts the result to an AudioClip and stores it under the lower-cased file
        /// name.
        /// </summary>
        IEnumerator Co_LoadAudio(string filePath, String[] audioFiles)
        {
            WWW www = null;
            for (int i = 0; i < audioFiles.Length; i++)
            {
                string clipUri = new Uri(audioFiles[i]).AbsoluteUri;
                // Removes the directory and the following separator. For example, with filePath
                // "/game/plugins" and file "/game/plugins/Bell.wav", the result is "Bell.wav".
                string clipName = audioFiles[i].Substring(filePath.Length + 1);

                try
                {
                    www = new WWW(clipUri);
                }
                catch (Exception exception)
                {
                    print("Can't find audio resource: " + exception.Message);
                }

                // When a coroutine yields a WWW object, Unity resumes it only after that download
                // has finished.
                yield return www;

                if (www != null)
                {
                    try
                    {
                        // The arguments request a 2D clip that is fully decoded rather than
                        // streamed. Add throws on a duplicate key, for example two files whose
                        // names differ only in letter case; the catch below logs that case and the
                        // loop continues.
                        AudioClip clip = www.GetAudioClip(false, false);
                        Christianity.audioClips.Add(clipName.ToLower(), clip);
                        clip = null;
                    }
                    catch (Exception exception)
                    {
                        print("Failed to load clip " + clipUri + ": " + exception.Message);
                    }
                    // Releases the request's native resources once the clip has been taken or has
                    // failed.
                    www.Dispose();
                }
                else
                {
                    print("Failed to get URL for " + clipUri);
                }
            }
        }
    
        /// <summary>
        /// Binds every setting into the plugin's BepInEx config file. Entries under "Server config"
        /// carry IsAdminOnly, so Jotunn lets only admins change them and syncs them from the
        /// server. Entries under "Client config" stay local to each machine.
        /// </summary>
        void CreateConfigValues()
        {
            // Writes the config file on every value change instead of only on an explicit save.
            Config.SaveOnConfigSet = true;

            AllowSlaughterConfig = Config.Bind("Client config", "AllowSlaughter", true, new ConfigDescription("Allow monks to manage the number of tamed creatures"));
            SlaughterRadiusConfig = Config.Bind("Client config", "SlaughterRadius", 20, new ConfigDescription("Radius to count creatures to be slaughtered"));
            SlaughterMinNumberConfig = Config.Bind("Client config", "SlaughterMinCreatures", 5, new ConfigDescription("If there are more than this number of creatures of a kind monks will slaughter (if DetailedSlaughterConfig is empty)"));
            // Read at startup by AddPieces and again on every config sync. Neither path
            // deactivates the corpse once it has been shown.
            JesusConfig = Config.Bind("Client config", "ShowCorpse", false, new ConfigDescription("Show or hide the corpse of Jesus on the cross (needs restart)"));

            TamedSearchRadiusConfig = Config.Bind("Client config", "TamedSearchRadius", 30, new ConfigDescription("Radius monks are looking for tamed creatures"));
            AllowPickingConfig = Config.Bind("Client config", "AllowPicking", true, new ConfigDescription("Allow monks to pick consumables for tamed creatures"));

            AllowRepairConfig = Config.Bind("Client config", "AllowRepair", true, new ConfigDescription("Allow monks to repair structures"));
            RepairRadiusConfig = Config.Bind("Client config", "RepairRadius", 30, new ConfigDescription("Radius monks are looking for structures to repair"));
            RepairDistanceConfig = Config.Bind("Client config", "RepairDistance", 6, new ConfigDescription("Max distance monks may be away from pieces to repair"));
            RepairThresholdConfig = Config.Bind("Client config", "RepairThreshold", 0.75f, new ConfigDescription("Health percentage a structure needs repair (0-1)"));

            BellSearchRadiusConfig = Config.Bind("Client config", "BellSearchRadius", 50, new ConfigDescription("Radius monks are looking for bells in case of nearby enemies"));
            BellMinRadiusConfig = Config.Bind("Client config", "BellMinRadius", 10f, new ConfigDescription("Distance within which the bell sounds at full volume"));
            BellMaxRadiusConfig = Config.Bind("Client config", "BellMaxRadius", 200f, new ConfigDescription("Distance up to which the bell can be heard"));
            WaysideCrossSearchRadiusConfig = Config.Bind("Client config", "WaysideCrossSearchRadius", 100, new ConfigDescription("Radius monks are looking for wayside crosses"));

            // The values below are bound with defaults only. Their meaning and range are enforced
            // by the code that reads them.
            BlessingCostsConfig = Config.Bind("Server config", "BlessingCosts", 250, new ConfigDescription("Amount of gold to pay for blessing", null, new ConfigurationManagerAttributes { IsAdminOnly = true}));
            BlessingTypeConfig = Config.Bind("Server config", "BlessingType", 0, new ConfigDescription("Blessing Type: 0: NoDeathPenalty; 1: no damage from falling effects", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            BlessingDurationConfig = Config.Bind("Server config", "BlessingDuration", 1200f, new ConfigDescription("Duration in minutes the blessing is granted", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CommandmentSearchRadiusConfig = Config.Bind("Client config", "CommandmentSearchRadius", 100, new ConfigDescription("Radius monks are looking for placed commandments to apply a discount on blessings"));
            // Defaults to an empty string. The format in the description is documentation for
            // users; nothing in this method parses it.
            AdditionalBlessingConfig = Config.Bind("Server config", "AdditionalBlessings", "", new ConfigDescription("additional blessings in form of: Prefabname:Cost:BlessingType;Prefabname:Cost::BlessingType;...", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            AdditionalSlaughterConfig = Config.Bind("Client config", "DetailedSlaughterConfig", "", new ConfigDescription("detailed slaughter config: Prefabname:MinCreatues;Prefabname:MinCreatures;..."));

            ShepherdSearchRadiusConfig = Config.Bind("Client config", "ShepherdSearchRadius", 30, new ConfigDescription("Radius monk will search for a shepherd (humanoid with cross in hand)"));
            ShepherdFollowDistanceConfig = Config.Bind("Client config", "ShepherdFollowDistance", 3f, new ConfigDescription("Distance the monks are following the shepherd"));

            // The five location amounts are read only when AddClonedItems builds the location
            // configs. A value synced from the server after that point does not change the
            // registered quantity.
            LocationWSCrossAmountConfig = Config.Bind("Server config", "LocationWSCrossAmount", 100, new ConfigDescription("number of wayside crosses to spawn during world generation", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LocationChapelMeadowsAmountConfig = Config.Bind("Server config", "LocationChapelMeadowsAmount", 30, new ConfigDescription("number of chapels to spawn during world generation in Meadows", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LocationChapelForestAmountConfig = Config.Bind("Server config", "LocationChapelForestAmount", 50, new ConfigDescription("number of chapels to spawn during world generation in Black Forest", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LocationChurchMountainAmountConfig = Config.Bind("Server config", "LocationChurchMountainAmount", 30, new ConfigDescription("number of churches to spawn during world generation in Mountains", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LocationChurchMistAmountConfig = Config.Bind("Server config", "LocationChurchMistAmount", 30, new ConfigDescription("number of churches to spawn during world generation in Mistlands", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ChapelMonksKnowledgeDistanceConfig = Config.Bind("Server config", "ChapelMonksKnowledgeDistance", 3000f, new ConfigDescription("monks at chapel location (not churches) have knowledge where to find one of the 10 commandments within this distance", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // The key text includes " (1-3)" literally, so renaming it would create a new key and
            // drop values that users have already saved.
            LocationMinCreatureStarsConfig = Config.Bind("Server config", "LocationMinCreatureLevel (1-3)", 1, new ConfigDescription("minimum level of the creatures at chapel and church locations", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LocationMaxCreatureStarsConfig = Config.Bind("Server config", "LocationMaxCreatureLevel (1-3)", 2, new ConfigDescription("maximum level of the creatures at chapel and church locations", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Read once in AddCreatures during Awake. If it is false at that moment, the monk is
            // registered with no spawn configs.
            MonksEnabledConfig = Config.Bind("Server config", "MonkSpawn", true, new ConfigDescription("shall monks spawn?", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ForceJesusConfig = Config.Bind("Server config", "ForceShowCorpse", false, new ConfigDescription("Show or hide the corpse of Jesus on the cross (server enforced)", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));

            // Runs whenever Jotunn syncs admin-only values. On the first sync the corpse is
            // switched on through the registered CustomPiece's prefab; on later syncs it is
            // switched on through the prefab looked up by name. Both paths only ever switch the
            // "Visual/jesus" child on, never off.
            SynchronizationManager.OnConfigurationSynchronized += (obj, attr) =>
            {
                if (attr.InitialSynchronization)
                {
                    Jotunn.Logger.LogMessage("Initial Config sync event received");
                    // Looked up as a registered piece because the initial sync can arrive when the
                    // piece exists but before a by-name prefab lookup is wanted.
                    CustomPiece cp = PieceManager.Instance.GetPiece("standingcross");
                    if(cp!=null && cp.PiecePrefab != null && (JesusConfig.Value || ForceJesusConfig.Value))
                    {
                        Transform visual = cp.PiecePrefab.transform.Find("Visual");
                        Transform trans = visual.transform.Find("jesus");
                        trans.gameObject.SetActive(true);
                    }
                }
                else
                {
                    Jotunn.Logger.LogMessage("Config sync event received");
                    GameObject standingCross = PrefabManager.Instance.GetPrefab("standingcross");
                    if (standingCross != null)
                    {
                        if (JesusConfig.Value || ForceJesusConfig.Value)
                        {
                            Transform visual = standingCross.transform.Find("Visual");
                            Transform trans = visual.transform.Find("jesus");
                            trans.gameObject.SetActive(true);
                        }
                    }
                }
                // AddJesus returns early once the piece exists, so repeated sync events register
                // it only once.
                if(JesusConfig.Value || ForceJesusConfig.Value)
                {
                    AddJesus();
                }
            };
        }

        /// <summary>
        /// Builds two status effects that share the name token and the icon. They differ only in
        /// class, object name and the "_0" or "_1" suffix on their start and end HUD messages. Each
        /// is registered with ItemManager and kept in a static field.
        /// </summary>
        private void AddStatusEffects()
        {
            SEBlessed blessedStatusEffect = ScriptableObject.CreateInstance<SEBlessed>();
            blessedStatusEffect.name = "BlessedStatusEffect";
            blessedStatusEffect.m_name = "$blessing_name";
            FileInfo fileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
            // The icon is read from blessed.jpg next to the plugin DLL, not from the asset bundle.
            // The same path is reused for the second effect.
            string iconFile = fileInfo.DirectoryName + "/blessed.jpg";
            blessedStatusEffect.m_icon = AssetUtils.LoadSpriteFromFile(iconFile);
            blessedStatusEffect.m_startMessageType = MessageHud.MessageType.Center;
            blessedStatusEffect.m_stopMessageType = MessageHud.MessageType.Center;
            blessedStatusEffect.m_startMessage = "$blessing_start_hudmsg_0";
            blessedStatusEffect.m_stopMessage = "$blessing_end_hudmsg_0";
            // With fixReference set to false, Jotunn does not try to resolve mock references on
            // this effect, which is built entirely in code.
            BlessedEffect = new CustomStatusEffect(blessedStatusEffect, fixReference: false);
            ItemManager.Instance.AddStatusEffect(BlessedEffect);

            SEBlessedFall blessedFallStatusEffect = ScriptableObject.CreateInstance<SEBlessedFall>();
            blessedFallStatusEffect.name = "BlessedStatusEffectFall";
            blessedFallStatusEffect.m_name = "$blessing_name";
            blessedFallStatusEffect.m_icon = AssetUtils.LoadSpriteFromFile(iconFile);
            blessedFallStatusEffect.m_startMessageType = MessageHud.MessageType.Center;
            blessedFallStatusEffect.m_stopMessageType = MessageHud.MessageType.Center;
            blessedFallStatusEffect.m_startMessage = "$blessing_start_hudmsg_1";
            blessedFallStatusEffect.m_stopMessage = "$blessing_end_hudmsg_1";
            BlessedEffectFall = new CustomStatusEffect(blessedFallStatusEffect, fixReference: false);
            ItemManager.Instance.AddStatusEffect(BlessedEffectFall);
        }

        /// <summary>
        /// Registers a smelter conversion that turns an item_holycross into Coins. The item name is
        /// the ItemDrop name given to the cross in AddItems.
        /// </summary>
        private void AddCustomItemConversions()
        {
            SmelterConversionConfig conf = new SmelterConversionConfig();
            conf.FromItem = "item_holycross";
            conf.ToItem = "Coins";
            CustomItemConversion cic = new CustomItemConversion(conf);
            ItemManager.Instance.AddItemConversion(cic);
        }

        private void  AddItemsWithConfigs()
        {
        }

        /// <summary>
        /// Runs once vanilla prefabs exist. It reloads the bundle because Awake has already
        /// unloaded it, then registers the world locations, the ten commandment items and pieces,
        /// the two chapels and the two churches. It unloads the bundle and unsubscribes itself at
        /// the end.
        /// </summary>
        private void AddClonedItems()
        {
            // Create and add a custom item
            AssetBundle christianityAssetBundle = AssetUtils.LoadAssetBundleFromResources("christianity");
            try
            {
                //creating wayside cross
                GameObject locMarterlPrefab = christianityAssetBundle.LoadAsset<GameObject>("locMarterl");
                // Wayside crosses may appear in Meadows, Swamp or Black Forest; the biome flags
                // are OR-ed together. Each must be at least 150 units from another one and at
                // least 1 unit above sea level.
                LocationConfig config = new LocationConfig();
                config.Biome = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest;
                config.Quantity = LocationWSCrossAmountConfig.Value;
                config.MinDistanceFromSimilar = 150f;
                config.Priotized = false;
                config.ExteriorRadius = 2f;
                config.MinAltitude = 1f;
                config.ClearArea = true;
                ZoneManager.Instance.AddCustomLocation(new CustomLocation(locMarterlPrefab, true, config));

                //creating ten commandment locations
                GameObject locCommandmentPrefab = christianityAssetBundle.LoadAsset<GameObject>("locCommandments");
                // One config object is shared by all ten tablet locations. Each tablet asks for
                // one placement in the Mountains at an altitude of 200 or more, on nearly flat
                // ground (terrain delta up to 1.5). All ten share the group "10commandments".
                LocationConfig config2 = new LocationConfig();
                config2.Biome = Heightmap.Biome.Mountain;
                config2.Quantity = 1;
                config2.Priotized = true;
                config2.ExteriorRadius = 3f;
                config2.MaxTerrainDelta = 1.5f;
                config2.MinAltitude = 200f;
                config2.MinDistanceFromSimilar = 10f;
                config2.Group = "10commandments";
                config2.ClearArea = true;
                config2.SlopeRotation = true;
                // Makes ten clones, locCommandments1 to locCommandments10. Each clone's
                // Commandment component gets its number, and text, topic and name from the static
                // Commandment helpers for that number.
                for (int i = 1; i <= 10; i++)
                {
                    GameObject cloneCommandment = PrefabManager.Instance.CreateClonedPrefab("locCommandments" + i, locCommandmentPrefab);
                    // Every GetComponentInChildren call returns the same first Commandment found,
                    // so all five assignments configure one component.
                    cloneCommandment.GetComponentInChildren<Commandment>().m_text = Commandment.GetCommandmentText(i);
                    cloneCommandment.GetComponentInChildren<Commandment>().m_topic = Commandment.GetCommandmentTopic(i);
                    cloneCommandment.GetComponentInChildren<Commandment>().m_number = i;
                    cloneCommandment.GetComponentInChildren<Commandment>().m_name = Commandment.GetCommandmentName(i);
                    // Set only on these location clones. The buildable piece clones below leave
                    // m_location at its default.
                    cloneCommandment.GetComponentInChildren<Commandment>().m_location = true;
                    ZoneManager.Instance.AddCustomLocation(new CustomLocation(cloneCommandment, true, config2));
                }
                
                
                //comandment
                GameObject commandment = christianityAssetBundle.LoadAsset<GameObject>("commandment");
                GameObject comPrefab = christianityAssetBundle.LoadAsset<GameObject>("piece_commandment");
                // For each number from 1 to 10, registers an item named item_commandmentN and a
                // piece named piece_commandmentN. Each piece costs exactly one of its matching
                // items and returns it when removed.
                for (int i = 1; i <= 10; i++)
                {
                    CustomItem ci = new CustomItem( PrefabManager.Instance.CreateClonedPrefab("item_commandment" + i, commandment) ,true);
                    ci.ItemDrop.name = "item_commandment" + i;
                    ci.ItemDrop.m_itemData.m_shared.m_name = Commandment.GetCommandmentName(i);
                    ci.ItemDrop.m_itemData.m_shared.m_description = "$piece_commandment_description";
                    ItemManager.Instance.AddItem(ci);
                    // Kept so RenderSprites can overwrite this item's icon after the pieces have
                    // been registered.
                    items.Add(ci);

                    GameObject cloned = PrefabManager.Instance.CreateClonedPrefab("piece_commandment" + i, comPrefab);
                    cloned.GetComponent<Piece>().m_name = Commandment.GetCommandmentName(i);
                    cloned.GetComponentInChildren<Commandment>().m_number = i;
                    cloned.GetComponentInChildren<Commandment>().m_topic = Commandment.GetCommandmentTopic(i);
                    cloned.GetComponentInChildren<Commandment>().m_text = Commandment.GetCommandmentText(i);
                    cloned.GetComponentInChildren<Commandment>().m_name = Commandment.GetCommandmentName(i);
                    CustomPiece cp = new CustomPiece(cloned, fixReference: true, new PieceConfig
                    {
                        PieceTable = "Hammer",
                        Requirements = new[]
                        {
                            new RequirementConfig { Item = "item_commandment" + i, Recover = true, Amount = 1 }
                        },
                        Icon = RenderManager.Instance.Render(cloned, RenderManager.IsometricRotation),
                        Category = CategoryName
                    });
                    PieceManager.Instance.AddPiece(cp);
                    // Collected for the second icon render in RenderSprites.
                    pieces.Add(cp);

                }

                // CreateLocationContainer returns an empty container. Two TerrainModifiers smooth
                // the ground within radius 15 and level it within radius 7, and BuildLocation then
                // fills the container with the meadow chapel's objects.
                GameObject chapelPrefabMeadows = ZoneManager.Instance.CreateLocationContainer("locChapelMeadows");
                TerrainModifier chapelTerrainModifierMeadowsSmooth = chapelPrefabMeadows.AddComponent<TerrainModifier>();
                chapelTerrainModifierMeadowsSmooth.m_smooth = true;
                chapelTerrainModifierMeadowsSmooth.m_smoothRadius = 15f;
                TerrainModifier chapelTerrainModifierMeadowsLevel = chapelPrefabMeadows.AddComponent<TerrainModifier>();
                chapelTerrainModifierMeadowsLevel.m_level = true;
                chapelTerrainModifierMeadowsLevel.m_levelRadius = 7f;
                chapelTerrainModifierMeadowsLevel.m_levelOffset = 0f;
                Locations.BuildLocation(Locations.LOCATION_MEADOWS_CHAPEL, chapelPrefabMeadows.transform, 0f, 0f, 0f);
                // A new LocationConfig is created for each location, so the CustomLocations
                // registered earlier keep their own settings even though the variable is reused.
                config = new LocationConfig();
                config.Biome = Heightmap.Biome.Meadows;
                config.Quantity = LocationChapelMeadowsAmountConfig.Value;
                config.Priotized = true;
                config.ExteriorRadius = 15f;
                config.MaxTerrainDelta = 3f;
                config.MinAltitude = 1f;
                config.ClearArea = true;
                config.SlopeRotation = true;
                config.MinDistanceFromSimilar = 250f;
                CustomLocation cl = new CustomLocation(chapelPrefabMeadows, true, config);
                // Chapels and churches are generated with random damage, and players may build
                // inside them.
                cl.Location.m_applyRandomDamage = true;
                cl.Location.m_noBuild = false;
                ZoneManager.Instance.AddCustomLocation(cl);

                // Same layout as the meadow chapel, but placed in the Black Forest with its own
                // configured amount.
                GameObject chapelPrefabForest = ZoneManager.Instance.CreateLocationContainer("locChapelForest");
                TerrainModifier chapelTerrainModifierForestSmooth = chapelPrefabForest.AddComponent<TerrainModifier>();
                chapelTerrainModifierForestSmooth.m_smooth = true;
                chapelTerrainModifierForestSmooth.m_smoothRadius = 15f;
                TerrainModifier chapelTerrainModifierForestLevel = chapelPrefabForest.AddComponent<TerrainModifier>();
                chapelTerrainModifierForestLevel.m_level = true;
                chapelTerrainModifierForestLevel.m_levelRadius = 7f;
                chapelTerrainModifierForestLevel.m_levelOffset = 0f;
                Locations.BuildLocation(Locations.LOCATION_FOREST_CHAPEL, chapelPrefabForest.transform, 0f, 0f, 0f);
                config = new LocationConfig();
                config.Biome = Heightmap.Biome.BlackForest;
                config.Quantity = LocationChapelForestAmountConfig.Value;
                config.Priotized = true;
                config.ExteriorRadius = 15f;
                config.MaxTerrainDelta = 3f;
                config.MinAltitude = 1f;
                config.ClearArea = true;
                config.SlopeRotation = true;
                config.MinDistanceFromSimilar = 250f;
                cl = new CustomLocation(chapelPrefabForest, true, config);
                cl.Location.m_applyRandomDamage = true;
                cl.Location.m_noBuild = false;
                ZoneManager.Instance.AddCustomLocation(cl);

                // Churches smooth a wider radius, 35, level within radius 10 and paint dirt on the
                // cleared ground within radius 10. BuildLocation gets -4 as its last offset
                // argument instead of 0.
                GameObject churchPrefabMountain = ZoneManager.Instance.CreateLocationContainer("locChurchMountain");
                TerrainModifier churchMountainTerrainModifierSmooth = churchPrefabMountain.AddComponent<TerrainModifier>();
                churchMountainTerrainModifierSmooth.m_smooth = true;
                churchMountainTerrainModifierSmooth.m_smoothRadius = 35f;
                TerrainModifier churchMountainTerrainModifierLevel = churchPrefabMountain.AddComponent<TerrainModifier>();
                churchMountainTerrainModifierLevel.m_level = true;
                churchMountainTerrainModifierLevel.m_levelRadius = 10f;
                TerrainModifier churchMountainTerrainModifierPaint = churchPrefabMountain.AddComponent<TerrainModifier>();
                churchMountainTerrainModifierPaint.m_paintCleared = true;
                churchMountainTerrainModifierPaint.m_paintRadius = 10f;
                churchMountainTerrainModifierPaint.m_paintType = TerrainModifier.PaintType.Dirt;
                Locations.BuildLocation(Locations.LOCATION_MOUNTAIN_CHURCH, churchPrefabMountain.transform, 0f, 0f, -4f);
                config = new LocationConfig();
                config.Biome = Heightmap.Biome.Mountain;
                config.Quantity = LocationChurchMountainAmountConfig.Value;
                config.Priotized = true;
                config.ExteriorRadius = 17f;
                // A terrain delta of 17, compared with 3 for chapels, lets churches be placed on
                // much rougher mountain ground.
                config.MaxTerrainDelta = 17f;
                config.MinAltitude = 1f;
                config.ClearArea = true;
                config.SlopeRotation = true;
                config.MinDistanceFromSimilar = 250f;
                cl = new CustomLocation(churchPrefabMountain, true, config);
                cl.Location.m_applyRandomDamage = true;
                cl.Location.m_noBuild = false;
                ZoneManager.Instance.AddCustomLocation(cl);

                // Same setup as the mountain church, but placed in the Mistlands with the
                // Mistlands amount.
                GameObject churchPrefabMistlands = ZoneManager.Instance.CreateLocationContainer("locChurchMist");
                TerrainModifier churchMistlandsTerrainModifierSmooth = churchPrefabMistlands.AddComponent<TerrainModifier>();
                churchMistlandsTerrainModifierSmooth.m_smooth = true;
                churchMistlandsTerrainModifierSmooth.m_smoothRadius = 35f;
                TerrainModifier churchMistlandsTerrainModifierLevel = churchPrefabMistlands.AddComponent<TerrainModifier>();
                churchMistlandsTerrainModifierLevel.m_level = true;
                churchMistlandsTerrainModifierLevel.m_levelRadius = 10f;
                TerrainModifier churchMistlandsTerrainModifierPaint = churchPrefabMistlands.AddComponent<TerrainModifier>();
                churchMistlandsTerrainModifierPaint.m_paintCleared = true;
                churchMistlandsTerrainModifierPaint.m_paintRadius = 10f;
                churchMistlandsTerrainModifierPaint.m_paintType = TerrainModifier.PaintType.Dirt;
                Locations.BuildLocation(Locations.LOCATION_MIST_CHURCH, churchPrefabMistlands.transform, 0f, 0f, -4f);
                config = new LocationConfig();
                config.Biome = Heightmap.Biome.Mistlands;
                config.Quantity = LocationChurchMistAmountConfig.Value;
                config.Priotized = true;
                config.ExteriorRadius = 17f;
                config.MaxTerrainDelta = 17f;
                config.MinAltitude = 1f;
                config.ClearArea = true;
                config.SlopeRotation = true;
                config.MinDistanceFromSimilar = 250f;
                cl = new CustomLocation(churchPrefabMistlands, true, config);
                cl.Location.m_applyRandomDamage = true;
                cl.Location.m_noBuild = false;
                ZoneManager.Instance.AddCustomLocation(cl);

            }
            catch (Exception exception) { Logger.LogWarning($"Exception caught while adding custom creatures: {exception}"); }
            finally { christianityAssetBundle.Unload(false); }
            // Unsubscribing here means any later OnVanillaPrefabsAvailable event will not register
            // the locations and commandments a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= AddClonedItems;
        }

        /// <summary>
        /// Waits one frame, then renders a 64x64 isometric icon for each stored commandment piece,
        /// turned 180 degrees. spr ends up holding the last piece's icon, and every stored
        /// commandment item receives that same sprite in slot 0. With ten pieces, all ten items
        /// show piece_commandment10's render. Both lists are cleared afterwards.
        /// </summary>
        private static IEnumerator RenderSprites()
        {
            // Yielding null delays the rendering by one frame after OnPiecesRegistered.
            yield return null;
            Sprite spr=null;
            foreach (CustomPiece p in pieces)
            {
                p.Piece.m_icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(p.PiecePrefab)
                {
                    Width = 64,
                    Height = 64,
                    Rotation = RenderManager.IsometricRotation * Quaternion.Euler(0, -180, 0)
            });
                spr = p.Piece.m_icon;
            }

            // spr is null only when the pieces list was empty. In that case the item icons are
            // left unchanged.
            if(spr!=null)
            {
                foreach(CustomItem i in items)
                {
                    i.ItemDrop.m_itemData.m_shared.m_icons[0] = spr;
                }
            }
            pieces.Clear();
            items.Clear();
        }

        /// <summary>
        /// Wrapper that matches the OnPiecesRegistered event signature. The rendering runs as a
        /// coroutine on this MonoBehaviour.
        /// </summary>
        private void MakeIcons()
        {
            StartCoroutine(RenderSprites());
        }

        /// <summary>
        /// Registers the two cross items from the bundle. The first is renamed item_holycross,
        /// which is the name used by the drops, conversion, recipes and piece requirements. The
        /// handheld cross keeps its prefab name, cross_handheld, which AddRecipes refers to.
        /// </summary>
        private void AddItems(AssetBundle christianityAssetBundle)
        {
            CustomItem ci = new CustomItem(christianityAssetBundle.LoadAsset<GameObject>("cross"), true);
            ci.ItemDrop.name = "item_holycross";
            ItemManager.Instance.AddItem(ci);
            CustomItem ci2 = new CustomItem(christianityAssetBundle.LoadAsset<GameObject>("cross_handheld"), true);
            ItemManager.Instance.AddItem(ci2);

        }

        /// <summary>
        /// Registers the monk as a creature in the AnimalsVeg faction. Every monk drops one or two
        /// holy crosses at a chance of 100, and the amount is not scaled by the monk's level.
        /// </summary>
        private void AddCreatures(AssetBundle christianityAssetBundle)
        {
            // Load Custom Prefab
            GameObject creature = christianityAssetBundle.LoadAsset<GameObject>("monk");
            // Create and add a custom creature
            CreatureConfig creature_config = new CreatureConfig();
            creature_config.Name = "$creature_monk";
            creature_config.Faction = Character.Faction.AnimalsVeg;
            creature_config.AddDropConfig(new DropConfig { Item = "item_holycross", Chance = 100f, LevelMultiplier = false, MinAmount = 1, MaxAmount = 2 });
            // Read at startup only. Spawn rules are attached only when this is true, and without
            // them the monk can still exist, for example when a location places it.
            if(MonksEnabledConfig.Value)
            { 
                // Meadows spawn with chance 100 and interval 1, with at most one spawned at a
                // time. The second rule covers Black Forest or Plains, combined with AnyBiomeOf,
                // with chance 50 and interval 2.
                creature_config.AddSpawnConfig(new SpawnConfig { Name = "monkSpawn1", SpawnChance = 100, SpawnInterval = 1, SpawnDistance = 1, MaxSpawned = 1, MinAltitude = 1f, Biome = Heightmap.Biome.Meadows });
                creature_config.AddSpawnConfig(new SpawnConfig { Name = "monkSpawn2", SpawnChance = 50, SpawnInterval = 2, SpawnDistance = 2, MaxSpawned = 1, MinAltitude = 1f, Biome = ZoneManager.AnyBiomeOf(Heightmap.Biome.BlackForest, Heightmap.Biome.Plains) });
            }
            CustomCreature creatureCustom = new CustomCreature(creature, true, creature_config);
            CreatureManager.Instance.AddCreature(creatureCustom);
        }

        /// <summary>
        /// Turns the "Jesus" prefab, registered as a plain prefab in AddPieces, into a hammer piece
        /// that costs 3 holy crosses and 10 FineWood at the workbench. It then activates that
        /// prefab's "Visual/jesus" child. It does nothing if the piece already exists, so it can
        /// safely be called from both AddPieces and the sync handler.
        /// </summary>
        private void AddJesus()
        {
            GameObject jesusGameObject = PrefabManager.Instance.GetPrefab("Jesus");
            if (PieceManager.Instance.GetPiece("Jesus") != null)
            {
                return;
            }
            // The prefab registration is removed before the piece is added under the same name.
            PrefabManager.Instance.RemovePrefab("Jesus");
            PieceManager.Instance.AddPiece(new CustomPiece(jesusGameObject, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                    {
                        new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 3 },
                        new RequirementConfig { Item = "FineWood", Recover = true, Amount = 10 },
                    },
                CraftingStation = "piece_workbench"
            }));
            // Fetched again by name after AddPiece, so the child that gets activated belongs to
            // the prefab now registered under "Jesus".
            jesusGameObject = PrefabManager.Instance.GetPrefab("Jesus");  
            Transform visual = jesusGameObject.transform.Find("Visual");
            Transform trans = visual.transform.Find("jesus");
            trans.gameObject.SetActive(true);
        }
        /// <summary>
        /// Takes the bell and bell_church pieces that are already registered, removes them and adds
        /// them back with new costs. Both are now built at the forge and listed in this mod's
        /// hammer category. The church bell costs twice as much of each material as the small bell.
        /// </summary>
        private void ModifyBellPieces(AssetBundle christianityAssetBundle)
        {
            GameObject bellGameObject = PrefabManager.Instance.GetPrefab("bell");
            PieceManager.Instance.RemovePiece("bell");
            PieceManager.Instance.AddPiece(new CustomPiece(bellGameObject, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Recover = true, Amount = 2 },
                        new RequirementConfig { Item = "Tin", Recover = true, Amount = 5 },
                        new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 5 }
                    },
                CraftingStation = "forge",
                Category = CategoryName
            }));

            GameObject churchBellGameObject = PrefabManager.Instance.GetPrefab("bell_church");
            PieceManager.Instance.RemovePiece("bell_church");
            PieceManager.Instance.AddPiece(new CustomPiece(churchBellGameObject, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Recover = true, Amount = 4 },
                        new RequirementConfig { Item = "Tin", Recover = true, Amount = 10 },
                        new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 10 }
                    },
                CraftingStation = "forge",
                Category = CategoryName
            }));

        }

        /// <summary>
        /// Registers the wayside cross, the standing cross, the Jesus prefab, the chaltar and the
        /// altar piece from the bundle. Only the standing cross and Jesus parts depend on the
        /// corpse options.
        /// </summary>
        private void AddPieces(AssetBundle christianityAssetBundle)
        {
            GameObject marterlCross = christianityAssetBundle.LoadAsset<GameObject>("marterl");
            PieceManager.Instance.AddPiece(new CustomPiece(marterlCross, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Recover = true},
                        new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 3 },
                        new RequirementConfig { Item = "FineWood", Recover = true },
                    },
                CraftingStation = "piece_workbench",
                Category = CategoryName
            }));

            GameObject standingCross = christianityAssetBundle.LoadAsset<GameObject>("standingcross");
            // When either corpse option is set at startup, the "Visual/jesus" child is activated
            // and the piece icon is swapped for the bundle's "iconcrosscorpse" sprite before
            // registration.
            if(JesusConfig.Value || ForceJesusConfig.Value)
            {
                Transform visual = standingCross.transform.Find("Visual");
                Transform trans = visual.transform.Find("jesus");
                trans.gameObject.SetActive(true);
                standingCross.GetComponentInChildren<Piece>().m_icon = christianityAssetBundle.LoadAsset<Sprite>("iconcrosscorpse");
            }
            PieceManager.Instance.AddPiece(new CustomPiece(standingCross, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                    {
                        new RequirementConfig { Item = "Iron", Recover = true, Amount = 15 },
                        new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 3 },
                        new RequirementConfig { Item = "FineWood", Recover = true, Amount = 10 },
                        new RequirementConfig { Item = "BlackMarble", Recover = true, Amount = 10 },
                    },
                CraftingStation = "forge",
                Category = CategoryName
            }));

            // Always registered as a prefab so AddJesus can find it by name later. It becomes a
            // buildable piece only when a corpse option is on, either here or when a config sync
            // arrives.
            GameObject jesusGameObject = christianityAssetBundle.LoadAsset<GameObject>("Jesus");
            PrefabManager.Instance.AddPrefab(jesusGameObject);
            if (JesusConfig.Value || ForceJesusConfig.Value)
            {
                AddJesus();
            }

            // The chaltar has no CraftingStation set. AddRecipes uses it as the station for both
            // cross recipes.
            GameObject chaltarGameObject = christianityAssetBundle.LoadAsset<GameObject>("chaltar");
            PieceManager.Instance.AddPiece(new CustomPiece(chaltarGameObject, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                    {
                        new RequirementConfig { Item = "Wood", Recover = true, Amount = 3 },
                        new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 1 },
                        new RequirementConfig { Item = "FineWood", Recover = true, Amount = 1 },
                    },
                Category = CategoryName
            }));

            // With ExtendStation set, this piece is placed as an extension of a chaltar, not as a
            // free-standing build.
            GameObject altarPiece = christianityAssetBundle.LoadAsset<GameObject>("altar_piece_ghent");
            PieceManager.Instance.AddPiece(new CustomPiece(altarPiece, true, new PieceConfig
            {
                PieceTable = "Hammer",
                Requirements = new[]
                {
                    new RequirementConfig { Item = "item_holycross", Recover = true, Amount = 5 },
                    new RequirementConfig { Item = "FineWood", Recover = true, Amount = 5 }
                },
                ExtendStation = "chaltar",
                Category = CategoryName
            }));
        }

        /// <summary>
        /// Adds two recipes crafted at the chaltar. A holy cross costs 100 Coins, 2 Ruby and 2
        /// AmberPearl. The handheld cross costs 5 holy crosses, plus 5 more for each upgrade level
        /// through the third constructor argument.
        /// </summary>
        private void AddRecipes()
        {
            RecipeConfig recipeConfig = new RecipeConfig();
            recipeConfig.Item = "item_holycross";
            recipeConfig.AddRequirement(new RequirementConfig("Coins", 100));
            recipeConfig.AddRequirement(new RequirementConfig("Ruby", 2));
            recipeConfig.AddRequirement(new RequirementConfig("AmberPearl", 2));
            recipeConfig.CraftingStation = "chaltar";
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipeConfig));
            RecipeConfig recipeConfig2 = new RecipeConfig();
            recipeConfig2.Item = "cross_handheld";
            recipeConfig2.AddRequirement(new RequirementConfig("item_holycross",5,5));
            recipeConfig2.CraftingStation = "chaltar";
            ItemManager.Instance.AddRecipe(new CustomRecipe(recipeConfig2));
        }

        public static void debug(string text, Vector3 pos)
        {
        }
    }
}
