// The start: stands in for the game's executable with BepInEx in it. It makes the game folder, loads
// FarmHand (and, with --planteasily, a plain stand-in plug-in named PlantEasily) as BepInEx does,
// starts the game's scene with the local player, and runs frames of 0.1 s on commands read one a line
// from standard input. Messages and log lines are printed as they come.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string root = ".";
            bool plantEasily = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
                else if (args[i] == "--planteasily") plantEasily = true;
            }
            var game = new Game(root, plantEasily);
            string line;
            while ((line = System.Console.ReadLine()) != null) game.Run(line);
        }
    }

    /// A plug-in named PlantEasily that does nothing: FarmHand only looks for its name.
    [BepInPlugin("stand-in.planteasily", "PlantEasily", "1.0.0")]
    public class PlantEasily : BaseUnityPlugin { }

    public class Game
    {
        private const float Frame = 0.1f;
        private static readonly Regex Tags = new Regex("<[^>]*>");

        /// Loads the plug-ins from the game folder's BepInEx, then starts the game's scene.
        public Game(string root, bool plantEasily)
        {
            Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The plug-in assembly is loaded from the host's own folder here. BepInEx instead
            // finds plug-ins by scanning the BepInEx/plugins folder under the game root.
            var plugins = new List<Assembly> { Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "FarmHand.dll")) };
            if (plantEasily) plugins.Add(typeof(PlantEasily).Assembly);
            Chainloader.Start(plugins.ToArray());

            var main = new GameObject("_GameMain");
            foreach (Type part in new[] { typeof(ZoneSystem), typeof(EnvMan), typeof(Heightmap), typeof(ZNetScene), typeof(Hud),
                         typeof(Menu), typeof(Chat), typeof(global::Console), typeof(InventoryGui), typeof(Minimap) })
                main.AddComponent(part);
            new GameObject("Player").AddComponent<Player>();
        }

        private static void Print(string text) => System.Console.WriteLine(text);
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        private static Vector3 At(string x, string z) => new Vector3(F(x), 0f, F(z));
        private static string Flat(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", p.x + 0f, p.z + 0f);

        private static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Engine.Step(Frame);
        }

        private static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Step();
            Input.SetKey(key, false);
        }

        public void Run(string line)
        {
            int comment = line.IndexOf('#');
            string[] a = (comment >= 0 ? line.Substring(0, comment) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            Print("> " + string.Join(" ", a));
            try { Command(a[0], a.Skip(1).ToArray()); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is NullReferenceException)
            {
                Print($"{a[0]}: {e.Message}");
            }
        }

        private static void Command(string command, string[] a)
        {
            Player player = Player.m_localPlayer;
            GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name) ?? throw new ArgumentException("no prefab " + name);
            switch (command)
            {
                case "give": player.GetInventory().AddItem(Prefab(a[0]), a.Length > 1 ? int.Parse(a[1]) : 1); break;
                case "equip":
                    player.EquipItem(player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == a[0])
                        ?? throw new ArgumentException("no " + a[0] + " in the inventory"));
                    break;
                case "spawn": Object.Instantiate(Prefab(a[0]), At(a[1], a[2]), Quaternion.identity); break;
                case "cultivate": Heightmap.FindHeightmap(Vector3.zero).Cultivate(At(a[0], a[1]), F(a[2])); break;
                case "biome":
                    Heightmap.FindHeightmap(Vector3.zero).SetBiome((Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), a[0], true), At(a[1], a[2]), F(a[3]));
                    break;
                case "move": player.transform.position = At(a[0], a[1]); break;
                case "aim": player.m_aimPoint = At(a[0], a[1]); break;
                case "press": Press(Key(a[0])); break;
                case "hold": Input.SetKey(Key(a[0]), true); break;
                case "release": Input.SetKey(Key(a[0]), false); break;
                case "wheel": Input.Scroll(F(a[0])); Step(); break;
                case "wait": Step((int)Math.Round(F(a[0]) / Frame)); break;
                case "build":
                    PieceTable table = player.RightItem?.m_shared.m_buildPieces ?? throw new ArgumentException("no build tool in hand");
                    table.m_selected = table.m_pieces.FindIndex(p => p.name == a[0]);
                    if (table.m_selected < 0) throw new ArgumentException("no piece " + a[0] + " on " + player.RightItem.m_dropPrefab.name);
                    break;
                case "place": Press(KeyCode.Mouse0); break;
                case "pick": Press(KeyCode.E); break;
                case "look": Print(player.GetHoverObject()?.GetComponentInParent<Hoverable>()?.GetHoverText() ?? "(nothing)"); break;
                case "click": Click(a); break;
                case "slide":
                    Object.FindObjectsOfType<Slider>()[int.Parse(a[0]) - 1].value = F(a[1]);
                    Step();
                    break;
                case "drag":
                    var handle = Object.FindObjectsOfType<MonoBehaviour>().OfType<IDragHandler>().First();
                    handle.OnDrag(new PointerEventData { delta = new Vector2(F(a[0]), F(a[1])) });
                    Step();
                    Print("window at " + ((RectTransform)((Component)handle).transform.parent).anchoredPosition);
                    break;
                case "language": Localization.instance.SetLanguage(a[0]); break;
                case "screen":
                    foreach (TMP_Text text in Object.FindObjectsOfType<TMP_Text>().Where(t => t.enabled && t.text.Length > 0)) Print(text.text);
                    break;
                case "inv": Inventory(player); break;
                case "objects": Objects(player); break;
                default: Print("unknown command: " + command); break;
            }
        }

        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        /// The Nth button or row on screen whose label, tags removed, is the text.
        private static void Click(string[] a)
        {
            int n = 1;
            if (a.Length > 1 && int.TryParse(a[^1], out n)) a = a[..^1];
            else n = 1;
            string label = string.Join(" ", a);
            Button button = Object.FindObjectsOfType<Button>()
                .Where(b => b.enabled && Tags.Replace(b.GetComponentInChildren<TMP_Text>()?.text ?? "", "") == label)
                .Skip(n - 1).FirstOrDefault() ?? throw new ArgumentException($"no button \"{label}\" on screen");
            button.onClick.Invoke();
            Step();
        }

        private static void Inventory(Player player)
        {
            string Item(ItemDrop.ItemData i) => i.m_dropPrefab.name + (i.m_shared.m_useDurability
                ? $" ({i.m_durability:0.#}/{i.m_shared.m_maxDurability:0.#})" : i.m_stack > 1 ? " x" + i.m_stack : "");
            Print("items: " + string.Join(", ", player.GetInventory().GetAllItems().Select(Item)));
            Print($"hands: right {player.RightItem?.m_dropPrefab.name ?? "-"}, left {player.LeftItem?.m_dropPrefab.name ?? "-"}");
            Print(string.Format(CultureInfo.InvariantCulture, "stamina: {0:0.#}/{1:0.#}", player.m_stamina, player.m_maxStamina));
            Print(("skills: " + string.Join(", ", player.m_skills.Select(s => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.#}", s.Key, s.Value)))).TrimEnd());
        }

        /// The world's visible objects within 50 m of the player, and what state they are in.
        private static void Objects(Player player)
        {
            foreach (Transform root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            {
                Renderer[] renderers = root.GetComponentsInChildren<Renderer>();
                if (renderers.Length == 0 || Vector3.Distance(root.position, player.transform.position) > 50f) continue;
                Pickable pickable = root.GetComponent<Pickable>();
                Plant plant = root.GetComponent<Plant>();
                ZNetView view = root.GetComponent<ZNetView>();
                string state = pickable != null ? (pickable.CanBePicked() ? "ripe" : "picked")
                    : view == null || !view.IsValid() ? "ghost"
                    : plant == null ? ""
                    : plant.GetStatus() == Plant.Status.Healthy ? "growing" : "not growing: " + plant.GetStatus();
                float yaw = root.eulerAngles.y;
                Print($"{root.name} {Flat(root.position)} {state}{(yaw > 0.1f && yaw < 359.9f ? $" turned {yaw:0.#}°" : "")}"
                    + (renderers.Any(r => r.HasPropertyBlock()) ? " tinted" : ""));
            }
        }
    }
}
