// Stand-in for the factory game that loads the plug-in, which these machines lack: its world
// (stars, planets, factories and their machines), its statistics and dashboard charts, its item and
// sound tables, and the few UI and input members the plug-in reads. Plain data that a host fills;
// only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameMain
{
    public static GameData data;
    public static bool isPaused;
    public static bool isRunning;
    public static long gameTick;
}

public class GameData
{
    public GameStatData statistics = new GameStatData();
    public PlanetFactory[] factories = new PlanetFactory[0];
    public int factoryCount;
    public PlanetData localPlanet;
    public StarData localStar;
    public GalaxyData galaxy = new GalaxyData();
    public Player mainPlayer = new Player();
    public GameHistoryData history = new GameHistoryData();
}

public class GameHistoryData
{
    public HashSet<int> unlockedItems = new HashSet<int>();
    public HashSet<int> unlockedTechs = new HashSet<int>();
    public int inserterStackOutput = 1;
    public float miningSpeedScale = 1f;
    public bool ItemUnlocked(int itemId) => unlockedItems.Contains(itemId);
    public bool TechUnlocked(int techId) => unlockedTechs.Contains(techId);
}

public class GalaxyData
{
    public StarData[] stars = new StarData[0];
    public StarData StarById(int id) => Array.Find(stars, s => s.id == id);
    public PlanetData PlanetById(int id)
    {
        foreach (StarData s in stars)
            foreach (PlanetData p in s.planets)
                if (p.id == id) return p;
        return null;
    }
}

public class StarData
{
    public int id;
    public string displayName;
    public PlanetData[] planets = new PlanetData[0];
    public int planetCount => planets.Length;
}

public class PlanetData
{
    public int id;
    public int astroId => id;
    public string displayName;
    public StarData star;
    public PlanetFactory factory;
    public int factoryIndex = -1;
    public int waterItemId = 1000;
    public double gasTotalHeat;
}

public class Player
{
    public bool sailing;
    public StorageComponent package = new StorageComponent(0);
    public DeliveryPackage deliveryPackage = new DeliveryPackage();
    public Mecha mecha = new Mecha();
    public int inhandItemId;
    public int inhandItemCount;
}

public class DeliveryPackage
{
    public struct GRID { public int itemId; public int count; }
    public GRID[] grids = new GRID[0];
}

public class Mecha
{
    public StorageComponent reactorStorage = new StorageComponent(0);
    public StorageComponent warpStorage = new StorageComponent(0);
    public StorageComponent ammoStorage = new StorageComponent(0);
    public StorageComponent bombStorage = new StorageComponent(0);
    public StorageComponent fighterStorage = new StorageComponent(0);
    public CombatModuleComponent groundCombatModule = new CombatModuleComponent();
    public CombatModuleComponent spaceCombatModule = new CombatModuleComponent();
}

public class StorageComponent
{
    public struct GRID { public int itemId; public int count; }
    public int id;
    public int size;
    public GRID[] grids;
    public StorageComponent(int size) { this.size = size; grids = new GRID[size]; }

    public int GetItemCount(int itemId)
    {
        int n = 0;
        for (int i = 0; i < size; i++) if (grids[i].itemId == itemId) n += grids[i].count;
        return n;
    }
}

public struct ModuleFighter { public int itemId; public int count; }
public struct ModuleFleet { public ModuleFighter[] fighters; }

public class CombatModuleComponent
{
    public int id;
    public ModuleFleet[] moduleFleets = { new ModuleFleet { fighters = new ModuleFighter[0] } };
}

public class DataPool<T> { public T[] buffer = new T[1]; public int cursor = 1; }
public class ObjectPool<T> : DataPool<T> { }

public class PlanetFactory
{
    public int index;
    public PlanetData planet;
    public FactorySystem factorySystem = new FactorySystem();
    public PowerSystem powerSystem = new PowerSystem();
    public CargoTraffic cargoTraffic = new CargoTraffic();
    public FactoryStorage factoryStorage = new FactoryStorage();
    public PlanetTransport transport = new PlanetTransport();
    public DefenseSystem defenseSystem = new DefenseSystem();
    public CombatGroundSystem combatGroundSystem = new CombatGroundSystem();
    public VeinData[] veinPool = new VeinData[1];
}

public class RecipeExecuteData
{
    public int[] requires = new int[0];
    public int[] products = new int[0];
    public int[] productCounts = new int[0];
    public bool productive;
    public int timeSpend = 60;
}

public struct AssemblerComponent
{
    public int id, recipeId, pcId;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, produced;
    public bool forceAccMode, incUsed;
    public int speed;
}

public struct LabComponent
{
    public static int[] matrixIds = { 6001, 6002, 6003, 6004, 6005, 6006 };
    public static int[] matrixPoints = { 1, 1, 1, 1, 1, 1 };
    public int id, pcId;
    public bool matrixMode, researchMode, forceAccMode, incUsed;
    public RecipeExecuteData recipeExecuteData;
    public int[] served, produced, matrixServed;
    public int speed;
}

public enum EMinerType { None, Water, Vein, Oil }

public struct MinerComponent
{
    public int id, pcId, productId, productCount;
    public EMinerType type;
    public int veinCount, currentVeinIndex;
    public int[] veins;
    public int period, speed;
}

public struct VeinData
{
    public static float oilSpeedMultiplier = 4E-05f;
    public int productId, amount;
}

public struct FractionatorComponent
{
    public int id, pcId, fluidId, fluidInputCount, fluidOutputCount, productId, productOutputCount;
    public bool incUsed;
    public float produceProb;
}

public struct EjectorComponent { public int id, bulletId, bulletCount; }
public struct SiloComponent { public int id, bulletId, bulletCount; }
public struct InserterComponent { public int id, itemId, itemCount; }
public struct TurretComponent { public int id, itemId, itemCount; }

public class FactorySystem
{
    public AssemblerComponent[] assemblerPool = new AssemblerComponent[1];
    public int assemblerCursor = 1;
    public LabComponent[] labPool = new LabComponent[1];
    public int labCursor = 1;
    public MinerComponent[] minerPool = new MinerComponent[1];
    public int minerCursor = 1;
    public FractionatorComponent[] fractionatorPool = new FractionatorComponent[1];
    public int fractionatorCursor = 1;
    public EjectorComponent[] ejectorPool = new EjectorComponent[1];
    public int ejectorCursor = 1;
    public SiloComponent[] siloPool = new SiloComponent[1];
    public int siloCursor = 1;
    public InserterComponent[] inserterPool = new InserterComponent[1];
    public int inserterCursor = 1;
}

public struct PowerConsumerComponent { public int id, networkId; }

public struct PowerGeneratorComponent
{
    public int id, networkId, fuelId, fuelCount, productId, catalystId, catalystCount;
    public float productCount, productHeat;
    public bool gamma;
    public long capacityCurrentTick;
}

public struct PowerExchangerComponent { public int id, emptyId, emptyCount, fullId, fullCount; }

public class PowerSystem
{
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[1];
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[1];
    public int genCursor = 1;
    public PowerExchangerComponent[] excPool = new PowerExchangerComponent[1];
    public int excCursor = 1;
}

public struct Cargo
{
    public static double[] incTableMilli = { 0, 0.125, 0.2, 0.225, 0.25, 0.275, 0.3, 0.325, 0.35, 0.375, 0.4 };
    public static double[] accTableMilli = { 0, 0.25, 0.5, 0.75, 1, 1.25, 1.5, 1.75, 2, 2.25, 2.5 };
    public int item, stack;
}

public class CargoContainer { public Cargo[] cargoPool = new Cargo[1]; }
public class CargoPath { public int id, pathLength; public byte[] buffer = new byte[0]; }
public struct SpraycoaterComponent { public int id, incItemId, incSprayTimes, incCount; }

public class CargoTraffic
{
    public CargoPath[] pathPool = new CargoPath[1];
    public int pathCursor = 1;
    public CargoContainer container = new CargoContainer();
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[1];
    public int spraycoaterCursor = 1;
}

public struct TankComponent { public int id, fluidId, fluidCount; }

public class FactoryStorage
{
    public StorageComponent[] storagePool = new StorageComponent[1];
    public int storageCursor = 1;
    public TankComponent[] tankPool = new TankComponent[1];
    public int tankCursor = 1;
}

public struct CourierData { public int itemId, itemCount; }
public struct DispenserStore { public int itemId, count; }
public struct DroneData { public int itemId, itemCount; }
public struct StationStore { public int itemId, count; }

public class DispenserComponent
{
    public int id, workCourierCount, holdupItemCount;
    public CourierData[] workCourierDatas = new CourierData[0];
    public DispenserStore[] holdupPackage = new DispenserStore[0];
}

public class StationComponent
{
    public int id;
    public StationStore[] storage = new StationStore[0];
    public DroneData[] workDroneDatas = new DroneData[0];
    public int workDroneCount, idleDroneCount, idleShipCount, workShipCount, warperCount;
    public bool isCollector;
    public int[] collectionIds;
    public float[] collectionPerTick;
}

public class PlanetTransport
{
    public DispenserComponent[] dispenserPool = new DispenserComponent[1];
    public int dispenserCursor = 1;
    public StationComponent[] stationPool = new StationComponent[1];
    public int stationCursor = 1;
    public double collectorsWorkCost;
}

public class DefenseSystem { public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>(); }
public class CombatGroundSystem { public ObjectPool<CombatModuleComponent> combatModules = new ObjectPool<CombatModuleComponent>(); }

// Statistics: per-factory production totals and the dashboard's chart plans.
public class GameStatData
{
    public ProductionStatistics production = new ProductionStatistics();
    public ChartData charts = new ChartData();
}

public class ProductStat
{
    public int itemId;
    // Slots 1-5 hold production and 8-12 consumption over 1 minute, 10 minutes, 1, 10 and 100 hours.
    public long[] total = new long[14];
}

public class FactoryProductionStat
{
    public int[] productIndices = new int[12000];
    public ProductStat[] productPool = new ProductStat[1];
    public int productCursor = 1;

    public ProductStat Product(int itemId)
    {
        if (productIndices[itemId] > 0) return productPool[productIndices[itemId]];
        if (productCursor >= productPool.Length) Array.Resize(ref productPool, productPool.Length * 2);
        productIndices[itemId] = productCursor;
        return productPool[productCursor++] = new ProductStat { itemId = itemId };
    }
}

public class ProductionStatistics
{
    public FactoryProductionStat[] factoryStatPool = new FactoryProductionStat[0];
    public ProductionExtraInfoCalculator extraInfoCalculator = new ProductionExtraInfoCalculator();
}

// The game's own recount for charts: a plan asks for it, and it runs on the next game tick.
public class ProductionExtraInfoCalculator
{
    public Action<double> onEndCalculate;
    private readonly List<StatPlan> queued = new List<StatPlan>();

    public void Request(StatPlan plan) { if (!queued.Contains(plan)) queued.Add(plan); }

    public void GameTick(GameData data)
    {
        if (queued.Count == 0) return;
        double sum = 0;
        foreach (StatPlan plan in queued) sum += plan.Recount(data);
        queued.Clear();
        onEndCalculate?.Invoke(sum);
    }
}

public enum EStatPlanType { None = 0, AstroItemProduction = 1, AstroStorage = 2 }

public class StatPlan
{
    public int id;
    public EStatPlanType type;
    public string displayName;
    public void CalculateExtraInfo() => GameMain.data.statistics.production.extraInfoCalculator.Request(this);
    internal virtual double Recount(GameData data) => 0;

    // The factories a chart's area filter covers: -1 all, 0 the local planet, a multiple of 100 a star.
    internal static IEnumerable<PlanetFactory> Factories(GameData data, int astroFilter)
    {
        for (int i = 0; i < data.factoryCount; i++)
        {
            PlanetFactory f = data.factories[i];
            if (f != null && (astroFilter == -1 || (astroFilter == 0 ? f.planet == data.localPlanet
                : astroFilter % 100 == 0 ? f.planet.star?.id == astroFilter / 100 : f.planet.id == astroFilter)))
                yield return f;
        }
    }
}

public class AstroItemProductionStatPlan : StatPlan
{
    public int itemId, astroFilter, timeLevel;
    private float refSpeed;
    public AstroItemProductionStatPlan() { type = EStatPlanType.AstroItemProduction; }

    public void GetItemsCyclicRefSpeed(out float real, out float theory) { real = theory = refSpeed; }

    // Powered assemblers' full-speed output of the item, per minute.
    internal override double Recount(GameData data)
    {
        double speed = 0;
        foreach (PlanetFactory f in Factories(data, astroFilter))
        {
            FactorySystem fs = f.factorySystem;
            for (int i = 1; i < fs.assemblerCursor; i++)
            {
                AssemblerComponent a = fs.assemblerPool[i];
                if (a.id != i || a.recipeExecuteData == null || f.powerSystem.consumerPool[a.pcId].networkId <= 0) continue;
                int k = Array.IndexOf(a.recipeExecuteData.products, itemId);
                if (k >= 0) speed += 3600.0 * a.speed / a.recipeExecuteData.timeSpend * a.recipeExecuteData.productCounts[k];
            }
        }
        refSpeed = (float)speed;
        return speed;
    }
}

public class AstroStorageStatPlan : StatPlan
{
    public int itemId, astroFilter;
    public long[] detailedStorageCounts;
    public AstroStorageStatPlan() { type = EStatPlanType.AstroStorage; }

    public long[] GetDetailedStorageCount() => detailedStorageCounts;

    // The item held in storage boxes and in stations, one entry each.
    internal override double Recount(GameData data)
    {
        long storages = 0, stations = 0;
        foreach (PlanetFactory f in Factories(data, astroFilter))
        {
            for (int i = 1; i < f.factoryStorage.storageCursor; i++)
                storages += f.factoryStorage.storagePool[i]?.GetItemCount(itemId) ?? 0;
            for (int i = 1; i < f.transport.stationCursor; i++)
                foreach (StationStore s in f.transport.stationPool[i]?.storage ?? new StationStore[0])
                    if (s.itemId == itemId) stations += s.count;
        }
        detailedStorageCounts = new[] { storages, stations };
        return storages + stations;
    }
}

public class StatPlanPool
{
    public StatPlan[] buffer = new StatPlan[1];
    public int cursor = 1;
    public StatPlan this[int index] => buffer[index];

    public T Add<T>(T plan) where T : StatPlan
    {
        if (cursor >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
        plan.id = cursor;
        buffer[cursor++] = plan;
        return plan;
    }
}

public class ChartData { public StatPlanPool statPlans = new StatPlanPool(); }

// Item and sound tables.
public class PrefabDesc { public int[] incItemId = new int[0]; }

public class ItemProto
{
    public int ID, Ability;
    public string name;
    public PrefabDesc prefabDesc = new PrefabDesc();
}

public class AudioProto
{
    public string name;
    public float Volume = 1f;
    public AudioClip audioClip;
    public void Preload() { audioClip = new AudioClip { name = name, length = 1f }; }
}

public class ProtoSet<T> where T : class
{
    public readonly List<T> dataArray = new List<T>();
    private readonly Func<T, int> idOf;
    public ProtoSet(Func<T, int> idOf) { this.idOf = idOf; }
    public T Select(int id) => dataArray.Find(p => idOf(p) == id);
}

public class AudioProtoSet
{
    public readonly List<AudioProto> dataArray = new List<AudioProto>();
    public AudioProto this[string name] => dataArray.Find(a => a.name == name);
}

public static class LDB
{
    public static ProtoSet<ItemProto> items = new ProtoSet<ItemProto>(i => i.ID);
    public static AudioProtoSet audios = new AudioProtoSet();
}

public static class VFAudio
{
    public static float audioVolume = 1f;
    public static float soundVolume = 1f;
    public static bool backgroundMute;
}

public static class Localization
{
    // 1033 English, 2052 Chinese.
    public static int CurrentLanguageLCID = 1033;
}

// Input and UI: the members the plug-in reads, and the few game UI methods its patches target.
// Methods that a patch targets are kept out of line, or Mono inlines them past the patch.
public static class VFInput
{
    public static bool inputing;   // a game text field has the keyboard: shortcuts stand back
    public static bool onGUI;      // the mouse is over UI: clicks and camera moves stand back

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Update(bool gameTyping, bool mouseOverGameUI)
    {
        inputing = gameTyping;
        onGUI = mouseOverGameUI;
    }
}

public class UIRoot : Component
{
    public static UIRoot instance;
    public UIGame uiGame;
}

public class UIGame : Component
{
    public bool active = true;
    public bool gameMenuOpen;
    public float topBarY;          // pixels from the top of the screen to the top bar
    public UIChartMenu chartMenu = new UIChartMenu();
    public UIOptionWindow optionWindow = new UIOptionWindow();

    // Escape opens or closes the game menu.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEscape() { gameMenuOpen = !gameMenuOpen; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LayoutTopBar() { topBarY = 0f; }
}

// The menu that a dashboard chart's menu button opens: entry texts and what each does.
public class UIChartMenu
{
    public StatPlan plan;
    public readonly List<string> entries = new List<string>();
    public readonly List<Action> actions = new List<Action>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(StatPlan plan)
    {
        this.plan = plan;
        entries.Clear();
        actions.Clear();
        Add("Remove chart", () => GameMain.data.statistics.charts.statPlans.buffer[plan.id] = null);
    }

    public void Add(string text, Action action) { entries.Add(text); actions.Add(action); }

    public bool Choose(string text)
    {
        int i = entries.IndexOf(text);
        if (i < 0) return false;
        Action a = actions[i];
        entries.Clear();
        actions.Clear();
        a();
        return true;
    }
}

// A slider or checkbox on a tab of the game's Settings window.
public class UIOptionControl
{
    public string label;
    public bool isToggle;
    public float value, min, max;
    public Action<float> onChange;

    public void Set(float v)
    {
        value = isToggle ? (v != 0 ? 1 : 0) : Mathf.Clamp(v, min, max);
        onChange?.Invoke(value);
    }
}

public class UIOptionWindow
{
    public readonly List<UIOptionControl> audioControls = new List<UIOptionControl>();

    public UIOptionControl Add(string label, bool isToggle, float value, float min, float max, Action<float> onChange)
    {
        var c = new UIOptionControl { label = label, isToggle = isToggle, value = value, min = min, max = max, onChange = onChange };
        audioControls.Add(c);
        return c;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenAudioTab()
    {
        audioControls.Clear();
        Add("Master volume", false, VFAudio.audioVolume * 100, 0, 100, v => VFAudio.audioVolume = v / 100);
        Add("Sound effects", false, VFAudio.soundVolume * 100, 0, 100, v => VFAudio.soundVolume = v / 100);
    }
}
