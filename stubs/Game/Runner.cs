// The game runner: stands in for the game with MelonLoader in it. It loads the mods beside it through their
// MelonInfo, builds the town from a town file, runs frames at 60 a second, and takes typed commands (README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone.Map;
using MelonLoader;
using S1API.PhoneApp;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Game
{
    public sealed class Runner
    {
        readonly string _town;
        bool _inGame, _ui;

        public static void Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var runner = new Runner(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "town.txt"));
            for (string line; (line = Console.ReadLine()) != null;) runner.Do(line);
        }

        public Runner(string townFile)
        {
            _town = townFile;
            MelonHost.LoadFrom(AppContext.BaseDirectory);
            MelonEvents.OnSceneWasLoaded.Invoke(0, "Menu");
        }

        public void Do(string line)
        {
            var w = Words(line);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
            bool On() => w.Length > 1 && w[1] == "on";
            try
            {
                switch (w[0])
                {
                    case "load": if (!_inGame) Load(); break;
                    case "menu": if (_inGame) Menu(); break;
                    case "frames": for (int i = 0; i < (int)F(1); i++) Frame(); break;
                    case "walk": Player.Local.transform.position = new Vector3(F(1), 0, F(2)); break;
                    case "face": Player.Local.transform.localRotation = Quaternion.Euler(0, MathF.Atan2(F(1), F(2)) * Mathf.Rad2Deg, 0); break;
                    case "key": Hold(Enum.Parse<KeyCode>(w[1], true), 1); break;
                    case "hold": Hold(Enum.Parse<KeyCode>(w[1], true), (int)F(2)); break;
                    case "typing": GameInput.IsTyping = On(); break;
                    case "ui":
                        if (On() != _ui) PlayerCamera.Instance.ActiveUIElementCount += On() ? 1 : -1;
                        _ui = On();
                        break;
                    case "sleep": Player.Local.IsSleeping = On(); break;
                    case "tap": Press(new Vector2(F(1), F(2)), new Vector2(F(1), F(2)), 0); break;
                    case "drag": Press(new Vector2(F(1), F(2)), new Vector2(F(3), F(4)), 10); break;
                    case "wheel": Input.mouseScrollDelta = new Vector2(0, F(1)); Frame(); break;
                    case "click": Click(line.Trim().Substring(5).Trim()); break;
                    case "dump": Dump(w.Length > 1 ? w[1] : null); break;
                    case "prefs":
                        var cfg = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
                        Console.WriteLine(File.Exists(cfg) ? File.ReadAllText(cfg) : "(no preferences file)");
                        break;
                    default: Console.WriteLine("? unknown command: " + line); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is NullReferenceException)
            {
                Console.WriteLine("? can't do that: " + line);
            }
        }

        // Words, or "quoted words", of a line.
        static string[] Words(string line)
            => Regex.Matches(line, "\"[^\"]*\"|\\S+").Select(m => m.Value.Trim('"')).ToArray();

        // One frame: input is set, then scroll views drag, the phone's back key, the mods, end-of-frame destroys.
        void Frame()
        {
            // Each frame advances time by exactly 1/60 s, and unscaledTime comes from the frame
            // count (frame 120 reads 2 s), unlike Unity, which measures the real time that has
            // passed.
            Time.frameCount++;
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime = Time.frameCount / 60f;
            ScrollRect.DragAll();
            if (_inGame && Input.GetKeyDown(KeyCode.Escape)) PhoneApp.CloseAll();
            MelonHost.Update();
            MelonHost.LateUpdate();
            Object.EndFrame();
            Input.Down.Clear();
            Array.Clear(Input.MouseWentDown);
            Input.mouseScrollDelta = Vector2.zero;
        }

        void Hold(KeyCode key, int frames)
        {
            Input.Down.Add(key);
            Input.Held.Add(key);
            for (int i = 0; i < frames; i++) Frame();
            Input.Held.Remove(key);
        }

        // The left button goes down at one point, moves over the given frames to the other, and comes up.
        void Press(Vector2 from, Vector2 to, int moves)
        {
            Input.mousePosition = from;
            Input.MouseWentDown[0] = Input.MouseHeld[0] = true;
            Frame();
            for (int i = 1; i <= moves; i++)
            {
                Input.mousePosition = from + (to - from) * (i / (float)moves);
                Frame();
            }
            Input.MouseHeld[0] = false;
            Frame();
        }

        void Click(string label)
        {
            var button = Object.FindObjectsOfType<Button>().FirstOrDefault(b =>
                b.GetComponentsInChildren<Text>().FirstOrDefault()?.text.StartsWith(label, StringComparison.Ordinal) == true);
            if (button == null) { Console.WriteLine("? no button shows " + label); return; }
            // The button's onClick runs directly, with no pointer press at its position, unlike
            // Unity, where a click reaches a Button through the EventSystem's pointer events.
            button.onClick.Invoke();
            Frame();
        }

        void Menu()
        {
            _inGame = _ui = false;
            Object.UnloadScene();
            MelonEvents.OnSceneWasLoaded.Invoke(0, "Menu");
        }

        void Load()
        {
            var lines = File.ReadAllLines(_town)
                .Select(l => Words(l.Split('#')[0]))
                .Where(l => l.Length > 0).ToList();
            float F(string[] l, int i) => float.Parse(l[i], CultureInfo.InvariantCulture);
            Vector3 At(string[] l, int i) => new(F(l, i), 0, F(l, i + 1));
            var map = lines.FirstOrDefault(l => l[0] == "map") ?? new[] { "map", "1024", "1000" };
            int px = (int)F(map, 1);

            // The screen: the game's HUD and the phone.
            var hud = Screen("HUD");
            hud.AddComponent<HUD>().canvas = hud.GetComponent<Canvas>();
            var phone = Screen("Phone");
            var home = UIFactory.Panel("HomeScreen", phone.transform, new Color(0.1f, 0.1f, 0.1f), new Vector2(1, 0), new Vector2(1, 0));
            var homeRt = home.GetComponent<RectTransform>();
            homeRt.pivot = new Vector2(1, 0); homeRt.sizeDelta = new Vector2(420, 120); homeRt.anchoredPosition = new Vector2(-20, 20);

            // The map app, closed: its content is px units square; the picture is a blank placeholder.
            var app = Screen("MapApp").AddComponent<MapApp>();
            app.gameObject.SetActive(false);
            app.ContentRect = UIFactory.Make("Content", app.transform);
            app.ContentRect.sizeDelta = new Vector2(px, px);
            var tex = new Texture2D(px, px, TextureFormat.RGBA32, false);
            app.MainMapSprite = Sprite.Create(tex, new Rect(0, 0, px, px), new Vector2(0.5f, 0.5f));
            app.BackgroundImage = UIFactory.Fill(UIFactory.Make("Background", app.ContentRect)).gameObject.AddComponent<Image>();
            app.BackgroundImage.sprite = app.MainMapSprite;
            app.PoIContainer = UIFactory.Fill(UIFactory.Make("PoIContainer", app.ContentRect));
            var icon = Sprite.Create(new Texture2D(16, 16, TextureFormat.RGBA32, false), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f));

            var world = new GameObject("Map");
            var mpu = world.AddComponent<MapPositionUtility>();
            mpu.PixelsPerMetre = px / F(map, 2);
            var regions = world.AddComponent<Map>();
            var trees = new List<Vector3>();
            foreach (var l in lines)
            {
                switch (l[0])
                {
                    case "region":
                        regions.Regions.Add((l[1], new Rect(F(l, 2), F(l, 3), F(l, 4) - F(l, 2), F(l, 5) - F(l, 3))));
                        break;
                    case "place":
                        var poi = Thing(l[1], At(l, 2)).AddComponent<POI>();
                        poi.MainText = l[1];
                        poi.UI = UIFactory.Make(l[1], app.PoIContainer);
                        poi.UI.sizeDelta = new Vector2(40, 40);
                        poi.UI.anchoredPosition = mpu.GetMapPosition(At(l, 2));
                        poi.IconContainer = UIFactory.Make("IconContainer", poi.UI);
                        poi.IconContainer.sizeDelta = new Vector2(30, 30);
                        poi.IconContainer.gameObject.AddComponent<Image>().sprite = icon;
                        break;
                    case "police": Thing("Officer", At(l, 1)).AddComponent<PoliceOfficer>(); break;
                    case "player":
                        var me = Thing("Player", At(l, 1));
                        me.AddComponent<Player>();
                        me.AddComponent<PlayerCamera>();
                        var cam = new GameObject("Main Camera");
                        cam.transform.SetParent(me.transform, false);
                        cam.transform.position = At(l, 1) + Vector3.up * 1.7f;
                        cam.AddComponent<Camera>();
                        break;
                    case "tree": trees.Add(At(l, 1)); break;
                    case "trunk": Thing("Tree", At(l, 1)).AddComponent<FoliageRustleSound>(); break;
                }
            }
            if (trees.Count > 0)
            {
                // One instanced tree group: x, y, z, 1 per tree.
                var data = new Texture2D(trees.Count, 1, TextureFormat.RGBAFloat, false);
                var f = trees.SelectMany(t => new[] { t.x, t.y, t.z, 1f }).ToArray();
                var bytes = new byte[f.Length * 4];
                Buffer.BlockCopy(f, 0, bytes, 0, bytes.Length);
                data.LoadRawTextureData(bytes);
                new GameObject("Instancing").AddComponent<InstancingManager>().BackedInstanceObjects.Add(
                    new InstanceObjectData { Id = "Tree", PositionData = data, InstanceCount = trees.Count });
            }

            _inGame = true;
            MelonEvents.OnSceneWasLoaded.Invoke(1, "Main");
            PhoneApp.CreateAll(phone.transform, home.transform);
        }

        static GameObject Thing(string name, Vector3 at)
        {
            var g = new GameObject(name);
            g.transform.position = at;
            return g;
        }

        // A screen-sized overlay canvas.
        static GameObject Screen(string name)
        {
            var g = new GameObject(name);
            UIFactory.Fill(g.AddComponent<RectTransform>());
            g.AddComponent<Canvas>();
            return g;
        }

        // Each shown object under the first shown one named so (default: all): its path; for UI, the centre and
        // size on screen, z rotation, colour and text; for the rest, the world position and scale.
        void Dump(string name)
        {
            var tops = Object.All.Where(g => g.activeInHierarchy && (name == null ? g.transform.parent is null : g.name == name));
            foreach (var top in name == null ? tops.ToList() : tops.Take(1).ToList()) Dump(top);
        }

        static void Dump(GameObject g)
        {
            if (!g.activeSelf) return;
            var path = g.name;
            for (var t = g.transform.parent; t is not null; t = t.parent) path = t.name + "/" + path;
            string I(float v) => (MathF.Round(v, 1) + 0f).ToString("0.0", CultureInfo.InvariantCulture);
            if (g.transform is RectTransform rt)
            {
                var c = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
                rt.GetWorldCorners(c);
                var right = c[3] - c[0];
                var line = $"{path}  at {I((c[0].x + c[2].x) / 2)},{I((c[0].y + c[2].y) / 2)}  size {I(right.magnitude)}x{I((c[1] - c[0]).magnitude)}"
                         + $"  rot {I(MathF.Atan2(right.y, right.x) * Mathf.Rad2Deg)}";
                if (g.GetComponent<Graphic>() is { } gr)
                    line += $"  colour {gr.color.r:0.00},{gr.color.g:0.00},{gr.color.b:0.00},{gr.color.a:0.00}";
                if (g.GetComponent<Text>() is { } tx) line += "  \"" + tx.text.Replace("\n", "\\n") + "\"";
                Console.WriteLine(line);
            }
            else
            {
                var p = g.transform.position; var s = g.transform.localScale;
                Console.WriteLine($"{path}  at {I(p.x)},{I(p.y)},{I(p.z)}  scale {I(s.x)},{I(s.y)},{I(s.z)}");
            }
            foreach (var child in g.transform.Children.ToList()) Dump(child.gameObject);
        }
    }
}
