/*
 * Gathers the game's tunable values into one Settings object whose field initializers and
 * constructors supply defaults, and loads it from an XML file into the static Global.Settings. The
 * three upgrade classes hold up to ten prices each under named level fields; after loading,
 * LoadFromXml flattens each into a list, always keeping the leading levels and adding the later
 * ones only when positive. Global.Settings starts null and LoadFromXml is the shown code that
 * fills it, so it must run before anything reads the settings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace At
{
    /// <summary>
    /// Price of each speed upgrade level, one named field per level so the XML can set each one by
    /// element name.
    /// </summary>
    public class SpeedUpgrades
    {
        public int Level1;
        public int Level2;
        public int Level3;
        public int Level4;
        public int Level5;
        public int Level6;
        public int Level7;
        public int Level8;
        public int Level9;
        public int Level10;

        public SpeedUpgrades()
        {
            Level1 = 1;
            Level2 = 2;
            Level3 = 5;
            Level4 = 10;
            Level5 = 15;
            Level6 = 20;
            Level7 = 30;
            // The -1 keeps levels 8 to 10 out of SpeedUpgradePricesTable, so by default it holds
            // seven prices: 1, 2, 5, 10, 15, 20, 30.
            Level8 = -1;
            Level9 = -1;
            Level10 = -1;
        }
    }

    /// <summary>
    /// Prices of the attack upgrade levels, laid out like SpeedUpgrades.
    /// </summary>
    public class AttackUpgrades
    {
        public int Level1;
        public int Level2;
        public int Level3;
        public int Level4;
        public int Level5;
        public int Level6;
        public int Level7;
        public int Level8;
        public int Level9;
        public int Level10;

        public AttackUpgrades()
        {
            Level1 = 5;
            Level2 = 10;
            Level3 = 15;
            Level4 = 20;
            Level5 = 30;
            Level6 = 50;
            // The -1 keeps levels 7 to 10 out of AttackUpgradePricesTable, so the default table
            // has six prices: 5, 10, 15, 20, 30, 50.
            Level7 = -1;
            Level8 = -1;
            Level9 = -1;
            Level10 = -1;
        }
    }

    /// <summary>
    /// Prices of the cargo upgrade levels; unlike the other two, all ten are copied into the table
    /// whatever their value.
    /// </summary>
    public class CargoUpgrades
    {
        public int Level1;
        public int Level2;
        public int Level3;
        public int Level4;
        public int Level5;
        public int Level6;
        public int Level7;
        public int Level8;
        public int Level9;
        public int Level10;

        public CargoUpgrades()
        {
            Level1 = 1;
            Level2 = 2;
            Level3 = 5;
            Level4 = 10;
            Level5 = 15;
            Level6 = 20;
            Level7 = 30;
            Level8 = 40;
            Level9 = 50;
            Level10 = 70;
        }
    }

    /// <summary>
    /// Each field maps to an XML element of the same name unless an attribute renames it; the
    /// initializer value stays when the element is missing or when loading fails.
    /// </summary>
    public class Settings
    {
        public bool ShowDebug;
        public bool DebugBoughtGame;
        public bool FinalMonsterOneAttackWeaker;

        public int PlayerCargo = 5;
        public int PlayerSpeed = 3;
        public int PlayerMoney = 100;

        public int PlayerAttack0 = 1;
        public int PlayerAttack1 = 1;
        public int PlayerAttack2 = 1;

        public int GoodsMinPrice = 1;
        public int GoodsMaxPrice = 50;
        public int GoodsMaxCount = 40;

        public int ScreenWidth = 1280;
        public int ScreenHeight = 720;
        public bool ScreenWindowed = true;

        public int PriceRange = 20;
        public int MaxPrice = 9;
        public int IndependentResourceCenterShift = 6;

        /// <summary>
        /// Read from an element named SpeedUpgrades, not the field name; the attack and cargo
        /// prices below are renamed the same way.
        /// </summary>
        [XmlElement("SpeedUpgrades")]
        public SpeedUpgrades SpeedUpgradePrices = new SpeedUpgrades();
        /// <summary>
        /// Replaced by a fresh list in LoadFromXml, so anything the XML puts here is thrown away
        /// and only the level fields count. If LoadFromXml falls into its outer catch, this stays
        /// the empty list from the initializer.
        /// </summary>
        public List<int> SpeedUpgradePricesTable = new List<int>();

        [XmlElement("AttackUpgrades")]
        public AttackUpgrades AttackUpgradePrices = new AttackUpgrades();
        public List<int> AttackUpgradePricesTable = new List<int>();

        [XmlElement("CargoUpgrades")]
        public CargoUpgrades CargoUpgradePrices = new CargoUpgrades();
        public List<int> CargoUpgradePricesTable = new List<int>();

        public string Language = "Eng";

        public int PickupMoneyMin = 5;
        public int PickupMoneyMax = 20;
        public int PickupCargoMin = 3;
        public int PickupCargoMax = 7;

        public int QuestMonsterRewardBase = 10;
        public int QuestMonsterRewardPerLevel = 5;

        public int QuestExplorationRewardPerLevel = 10;
        public int QuestExplorationLevelPerDistance = 7;
        public int QuestExplorationTurnsToAccept = 20;
        /// <summary>
        /// A float, unlike the integer turn counts beside it, so fractional values are accepted
        /// here and in the finishing decrease below.
        /// </summary>
        public float QuestExplorationTurnsToAcceptDecreasePerLevel = 2;
        public int QuestExplorationTurnsToFinish = 15;
        public float QuestExplorationTurnsToFinishDecreasePerLevel = 1;

        public float PlayerWinRewardPerLevel = 7;
        public float HumanPlayerWinRewardPerLevel = 3;

        public int BaseArtefactPrice = 20;
        public int ArtefactPriceIncrement = 20;

        public float FogFadeTime = 0.8f;

        public float FogSpeedBase = 10;
        public float FogSpeedMul = 6;

        public float FogPhaseX = 0.5f;
        public float FogAmplitudeX = 0.05f;
        public float FogPhaseY = 0.2f;
        public float FogAmplitudeY = 0.05f;

        public int FogDensity = 10;

        public int PickupDensity = 30;
        public int MonsterDensity = 30;
        public int QuestDensity = 40;

        public int PickupSpawnPause = 2;
        public int MonsterSpawnPause = 1;
        public int QuestSpawnPause = 2;

        public float StrongMonstersCoef = 0.3f;

        public int FinalMonsterAttackCount = 2;
        public int FinalMonsterAttackLevel = 8;

        /// <summary>
        /// No initializer, so these two default to 0, as do StrongMonstersLevelBiasMax,
        /// WeakMonstersLevelBiasMax and the three bools at the top.
        /// </summary>
        public int QuestMonstersLevelBiasMin;
        public int QuestMonstersLevelBiasMax;

        public int StrongMonstersLevelBiasMin = 1;
        public int StrongMonstersLevelBiasMax;

        public int WeakMonstersLevelBiasMin = -1;
        public int WeakMonstersLevelBiasMax;

        public float DialogFadeIn = 0.3f;

        public float TileAnimationsDensity = 50;
        public float TileAnimationsPause = 2;

        /// <summary>
        /// Colours are byte values per channel; the three-argument constructor gives alpha 255, and
        /// the named colours come from the XNA Color presets.
        /// </summary>
        public Color GreyTextColor = Color.Pink;
        public Color NormalTextColor = new Color(238, 130, 238);
        public Color DisabledTextColor = new Color(255, 165, 0);
        public Color TradeActiveTextColor = new Color(240, 230, 140);
        public Color TradeUnableTextColor = new Color(184, 134, 11);
        public Color CardNumberColor = new Color(0,128,0);
        public Color RulerColor = new Color(165, 42, 42);
        public Color AcceptedQuest = new Color(0, 128, 0);
        public Color AcceptedQuestGrey = Color.DarkGreen;
        public Color TutorialTextColor = new Color(255, 0, 0);

        /// <summary>
        /// The fourth argument is alpha, here 32 of 255, about one eighth opacity.
        /// </summary>
        public Color BackgroundFadeColor = new Color(255, 255, 192, 32);

        /// <summary>
        /// Every human and computer player colour uses alpha 100 of 255.
        /// </summary>
        public Color HumanPlayerColor0 = new Color(255, 242, 0, 100);
        public Color HumanPlayerColor1 = new Color(242, 109, 125, 100);
        public Color HumanPlayerColor2 = new Color(255, 247, 153, 100);
        public Color HumanPlayerColor3 = new Color(146, 39, 143, 100);

        public Color ComputerPlayerColor0 = new Color(238, 28, 36, 100);
        public Color ComputerPlayerColor1 = new Color(0, 174, 240, 100);
        public Color ComputerPlayerColor2 = new Color(247, 148, 29, 100);
        public Color ComputerPlayerColor3 = new Color(0, 114, 54, 100);

        public int LooserBonusThreshold = 100;
        public float LooserBonusMultiplier = 2;
        public int LooserBonusCargoMax = 20;

        /// <summary>
        /// A byte, so an XML value outside 0 to 255 makes deserialization throw, and LoadFromXml
        /// then falls back to a default Settings object.
        /// </summary>
        public byte CursorMinOpacity = 128;

        public float CursorFlashingTimeAttack = 0.5f;
        public float CursorFlashingTimeOn = 0.5f;
        public float CursorFlashingTimeDecay = 0.5f;
        public float CursorFlashingTimeOff = 1.5f;

        /// <summary>
        /// Nine blocks of five values, one per difficulty and map size pairing; all share the
        /// defaults 20 by 20, 123 AI money, one AI player and one monster, so they differ only if
        /// the XML sets them.
        /// </summary>
        public int GeneratedEasySmallMapWidth = 20;
        public int GeneratedEasySmallMapHeight = 20;
        public int GeneratedEasySmallMapAIMoney = 123;
        public int GeneratedEasySmallMapAIPlayers = 1;
        public int GeneratedEasySmallMapMonsters = 1;

        public int GeneratedEasyMediumMapWidth = 20;
        public int GeneratedEasyMediumMapHeight = 20;
        public int GeneratedEasyMediumMapAIMoney = 123;
        public int GeneratedEasyMediumMapAIPlayers = 1;
        public int GeneratedEasyMediumMapMonsters = 1;

        public int GeneratedEasyLargeMapWidth = 20;
        public int GeneratedEasyLargeMapHeight = 20;
        public int GeneratedEasyLargeMapAIMoney = 123;
        public int GeneratedEasyLargeMapAIPlayers = 1;
        public int GeneratedEasyLargeMapMonsters = 1;

        public int GeneratedMediumSmallMapWidth = 20;
        public int GeneratedMediumSmallMapHeight = 20;
        public int GeneratedMediumSmallMapAIMoney = 123;
        public int GeneratedMediumSmallMapAIPlayers = 1;
        public int GeneratedMediumSmallMapMonsters = 1;

        public int GeneratedMediumMediumMapWidth = 20;
        public int GeneratedMediumMediumMapHeight = 20;
        public int GeneratedMediumMediumMapAIMoney = 123;
        public int GeneratedMediumMediumMapAIPlayers = 1;
        public int GeneratedMediumMediumMapMonsters = 1;

        public int GeneratedMediumLargeMapWidth = 20;
        public int GeneratedMediumLargeMapHeight = 20;
        public int GeneratedMediumLargeMapAIMoney = 123;
        public int GeneratedMediumLargeMapAIPlayers = 1;
        public int GeneratedMediumLargeMapMonsters = 1;

        public int GeneratedHardSmallMapWidth = 20;
        public int GeneratedHardSmallMapHeight = 20;
        public int GeneratedHardSmallMapAIMoney = 123;
        public int GeneratedHardSmallMapAIPlayers = 1;
        public int GeneratedHardSmallMapMonsters = 1;

        public int GeneratedHardMediumMapWidth = 20;
        public int GeneratedHardMediumMapHeight = 20;
        public int GeneratedHardMediumMapAIMoney = 123;
        public int GeneratedHardMediumMapAIPlayers = 1;
        public int GeneratedHardMediumMapMonsters = 1;

        public int GeneratedHardLargeMapWidth = 20;
        public int GeneratedHardLargeMapHeight = 20;
        public int GeneratedHardLargeMapAIMoney = 123;
        public int GeneratedHardLargeMapAIPlayers = 1;
        public int GeneratedHardLargeMapMonsters = 1;
    }

    /// <summary>
    /// Static holder that makes the loaded Settings reachable from anywhere.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Null until LoadFromXml runs; that method leaves it non-null on every path, including
        /// both failure paths.
        /// </summary>
        public static Settings Settings;

        /// <summary>
        /// Any failure, such as a missing file, bad XML or a null result, falls back to defaults,
        /// whose prices then fill the three price tables.
        /// </summary>
        public static void LoadFromXml(string path)
        {
            // The outer try also catches failures after deserialization, such as a null upgrade
            // price object while the tables are built.
            try
            {
                XmlSerializer s = Helpers.CreateXmlSerializer(typeof(Settings));
                try
                {
                    using System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    using XmlReader reader = XmlReader.Create(stream);
                    // The as cast yields null when the root is not a Settings; the null check
                    // below then handles it.
                    Settings = s.Deserialize(reader) as Settings;
                }
                catch (Exception)
                {
                    // A missing or unreadable file or malformed XML lands here, and nothing partly
                    // read is kept.
                    Settings = null;
                }
                // Both null cases end in a default object, so the table building below always has
                // settings to read.
                if (Settings == null)
                    Settings = new Settings();
                // Each table starts as a new list, discarding any values deserialized into it, so
                // only the level fields decide its contents.
                Settings.SpeedUpgradePricesTable = new List<int>();
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level1);
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level2);
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level3);
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level4);
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level5);
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level6);
                Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level7);
                // A level that is zero or negative is skipped, not stored, so later levels move
                // down: with Level8 at -1 and Level9 at 40, the table ends 30, 40 and the 40 sits
                // at index 7.
                if (Settings.SpeedUpgradePrices.Level8 > 0) {
                    Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level8);
                }
                if (Settings.SpeedUpgradePrices.Level9 > 0) {
                    Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level9);
                }
                if (Settings.SpeedUpgradePrices.Level10 > 0) {
                    Settings.SpeedUpgradePricesTable.Add(Settings.SpeedUpgradePrices.Level10);
                }
                // Attack levels 1 to 6 are always kept; levels 7 to 10 follow the same
                // positive-only rule as speed.
                Settings.AttackUpgradePricesTable = new List<int>();
                Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level1);
                Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level2);
                Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level3);
                Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level4);
                Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level5);
                Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level6);
                if (Settings.AttackUpgradePrices.Level7 > 0) {
                    Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level7);
                }
                if (Settings.AttackUpgradePrices.Level8 > 0) {
                    Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level8);
                }
                if (Settings.AttackUpgradePrices.Level9 > 0) {
                    Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level9);
                }
                if (Settings.AttackUpgradePrices.Level10 > 0) {
                    Settings.AttackUpgradePricesTable.Add(Settings.AttackUpgradePrices.Level10);
                }
                // All ten cargo levels are kept unconditionally, so on this path the cargo table
                // always has exactly ten entries.
                Settings.CargoUpgradePricesTable = new List<int>();
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level1);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level2);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level3);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level4);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level5);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level6);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level7);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level8);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level9);
                Settings.CargoUpgradePricesTable.Add(Settings.CargoUpgradePrices.Level10);
            }
            catch (Exception)
            {
                // Defaults are installed here without building the tables, so on this path all
                // three price tables are the empty lists from the Settings initializers.
                Settings = new Settings();
            }
        }
    }
}
