// Stand-in for BONELAB and MelonLoader: a console program that does the host's part and no more.
// Like MelonLoader it takes the working folder as the game folder (UserData/, MelonLoader/Latest.log),
// loads the mod's assembly and LabFusion, finds the mod's class through its MelonInfo attribute and
// starts it. Like the game it makes a level (a player rig with a head, two hands holding controllers,
// and a floor), then reads commands, one a line ('#' starts a comment), and prints what the player
// would see: popups, log lines, sounds and buzzes. Run `help` for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow;
using LabFusion.Network;
using MelonLoader;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var game = new Game();
            game.Start();
            TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            string? line;
            while (!game.Quit && (line = input.ReadLine()) != null)
                game.Run(line);
            if (!game.Quit) game.Run("quit");
            return 0;
        }
    }

    public sealed class Game
    {
        private const float FrameTime = 1f / 90f;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private MelonMod? mod;
        private Transform? head;
        private readonly Hand?[] hands = new Hand?[2];
        private readonly BaseController?[] controllers = new BaseController?[2];
        private readonly GameObject?[] held = new GameObject?[2];
        private readonly List<GameObject> items = new List<GameObject>();
        public bool Quit { get; private set; }

        private static void Say(string line) => Console.WriteLine(line);

        // What MelonLoader does at the game's start, then the first level.
        public void Start()
        {
            Notifier.Sent += n => Say("[popup] " + n.Title + ": " + n.Message);
            AudioSource.ClipPlayedAtPoint += (clip, at, volume) =>
                Say("[sound] " + clip.name + " at " + V(at) + " volume " + volume.ToString("0.00", Inv));
            Haptor.Buzzed += (c, amp) =>
                Say("[buzz] " + (c == controllers[1] ? "right" : "left") + " " + amp.ToString("0.00", Inv));
            Assembly.Load("LabFusion");
            Assembly modAssembly = Assembly.Load("SlingMod");
            MelonInfoAttribute info = modAssembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException("SlingMod has no MelonInfo attribute");
            Say("[host] loading " + info.Name + " " + info.Version + " by " + info.Author);
            mod = (MelonMod)Activator.CreateInstance(info.SystemType)!;
            mod.OnInitializeMelon();
            mod.OnLateInitializeMelon();
            // MelonLoader also calls OnSceneWasLoaded and OnSceneWasInitialized on a mod for every
            // scene it loads; this host calls neither, here or in the load command.
            Load();
        }

        // A level: the rig, standing at the origin and facing +z, and a floor.
        private void Load()
        {
            var floor = new GameObject("Floor");
            floor.transform.position = new Vector3(0f, -0.5f, 0f);
            floor.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            head = new GameObject("Head").transform;
            head.position = new Vector3(0f, 1.7f, 0f);
            for (int side = 0; side < 2; side++)
            {
                var hand = new GameObject(side == 1 ? "Right Hand" : "Left Hand");
                hand.transform.position = new Vector3(side == 1 ? 0.2f : -0.2f, 1.15f, 0.3f);
                hands[side] = hand.AddComponent<Hand>();
                var controller = new GameObject(side == 1 ? "Right Controller" : "Left Controller");
                controller.transform.SetParent(hand.transform, false);
                controllers[side] = controller.AddComponent<BaseController>();
                held[side] = null;
            }
            Player.SetRig(head, hands[0]!, hands[1]!, controllers[0]!, controllers[1]!);
        }

        public void Run(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            string[] a = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try
            {
                if (!Command(a[0].ToLowerInvariant(), a)) Say("[host] error: unknown command '" + a[0] + "' (try help)");
            }
            catch (HostError e) { Say("[host] error: " + e.Message); }
        }

        private bool Command(string verb, string[] a)
        {
            string rest = string.Join(" ", a.Skip(1));
            switch (verb)
            {
                case "help":
                    Say("menu [path] | press <path> | set <path> <value> | spawn <name> [length] | grab <left|right> <name> | drop <left|right>"
                        + " | move <head|left|right|name> x y z | turn <head|name> yaw | aim <left|right> <name|x y z>"
                        + " | hold <left|right> <trigger|grip|a|b> | let <left|right> <button> | fire <name> | frames <n>"
                        + " | fusion <on|off> | light <intensity> | scene | clipboard [text] | unload | load | quit");
                    return true;
                case "menu":
                    if (a.Length == 1) ShowTree(Page.Root, "");
                    else if (Find(rest) is PageLinkElement link) ShowTree(link.LinkedPage, "", false);
                    else throw new HostError("'" + rest + "' is not a page");
                    return true;
                case "press":
                    if (Find(rest) is not FunctionElement f) throw new HostError("'" + rest + "' is not a function");
                    f.Press();
                    return true;
                case "set":
                    Need(a, 3);
                    SetValue(string.Join(" ", a.Skip(1).Take(a.Length - 2)), a[^1]);
                    return true;
                case "spawn":
                    Need(a, 2);
                    Spawn(a[1], a.Length > 2 ? Num(a[2]) : 0.7f);
                    return true;
                case "grab":
                    Need(a, 3);
                    Grab(Side(a[1]), Item(a[2]));
                    return true;
                case "drop":
                    Need(a, 2);
                    Drop(Side(a[1]));
                    return true;
                case "move":
                    Need(a, 5);
                    Body(a[1]).position = new Vector3(Num(a[2]), Num(a[3]), Num(a[4]));
                    Follow();
                    return true;
                case "turn":
                    Need(a, 3);
                    Body(a[1]).rotation = Quaternion.Euler(0f, Num(a[2]), 0f);
                    Follow();
                    return true;
                case "aim":
                    Need(a, 3);
                    Transform hand = Body(a[1]);
                    Vector3 target = a.Length >= 5 ? new Vector3(Num(a[2]), Num(a[3]), Num(a[4])) : Item(a[2]).transform.position;
                    hand.rotation = Quaternion.LookRotation(target - hand.position, Vector3.up);
                    Follow();
                    return true;
                case "hold":
                case "let":
                    Need(a, 3);
                    Controller(a[1]).SetPressed(Button(a[2]), verb == "hold");
                    return true;
                case "fire":
                    Need(a, 2);
                    // This calls Gun.Fire at once on any gun, held or lying loose. In the game a
                    // gun fires only when the trigger is pulled on a hand that holds it.
                    Gun gun = Item(a[1]).GetComponent<Gun>() ?? throw new HostError("'" + a[1] + "' is not a gun");
                    gun.Fire();
                    return true;
                case "frames":
                    Need(a, 2);
                    Frames((int)Num(a[1]));
                    return true;
                case "fusion":
                    Need(a, 2);
                    if (a[1] == "on") Loopback.Start(head);
                    else Loopback.Stop();
                    Say("[host] fusion " + (Loopback.On ? "on: one other player in the server" : "off"));
                    return true;
                case "light":
                    Need(a, 2);
                    RenderSettings.ambientIntensity = Num(a[1]);
                    Say("[host] the level's light is " + a[1]);
                    return true;
                case "scene":
                    ShowScene();
                    return true;
                case "clipboard":
                    if (a.Length > 1) GUIUtility.systemCopyBuffer = rest;
                    else Say("[clipboard] " + GUIUtility.systemCopyBuffer);
                    return true;
                case "unload":
                    Hooking.RaiseLevelUnloaded();
                    Player.ClearRig();
                    Say("[host] level unloaded, " + GameObject.UnloadLevel() + " object(s) went with it");
                    items.Clear();
                    return true;
                case "load":
                    if (head == null) Load();
                    Say("[host] level loaded");
                    return true;
                case "quit":
                    mod!.OnApplicationQuit();
                    Quit = true;
                    return true;
            }
            return false;
        }

        // The game's frame: Update, FixedUpdate (one step a frame at 90 Hz) with the physics, LateUpdate.
        private void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Time.deltaTime = Time.unscaledDeltaTime = Time.fixedDeltaTime = FrameTime;
                Time.time += FrameTime;
                Time.unscaledTime += FrameTime;
                Time.frameCount++;
                // The order here is Update, then the one FixedUpdate, then the physics step. Unity
                // runs FixedUpdate and its physics before Update in each frame. Unity also runs as
                // many fixed steps as the elapsed time calls for, which may be none or several,
                // not always exactly one.
                mod!.OnUpdate();
                mod.OnFixedUpdate();
                Physics.Simulate(FrameTime);
                RestOnFloor();
                Follow();
                mod.OnLateUpdate();
            }
        }

        // No contacts in the engine's stand-in: a loose item that sinks into the floor is put back on it.
        private void RestOnFloor()
        {
            foreach (GameObject go in items)
            {
                if (go == null || held.Contains(go)) continue;
                Rigidbody? rb = go.GetComponent<Rigidbody>();
                float low = float.MaxValue;
                foreach (Collider c in go.GetComponentsInChildren<Collider>()) low = Math.Min(low, c.bounds.min.y);
                // Only the plane y = 0 stops an item in this host, wherever the floor's
                // BoxCollider lies, and items pass through each other. In Unity the floor's
                // collider and every other collider, other items included, would stop it.
                if (rb == null || low >= 0f) continue;
                go.transform.position += new Vector3(0f, -low, 0f);
                rb.velocity = new Vector3(rb.velocity.x * 0.5f, 0f, rb.velocity.z * 0.5f);
                rb.angularVelocity = rb.angularVelocity * 0.5f;
                if (rb.velocity.magnitude < 0.05f) rb.Sleep();   // a body at rest sleeps until a force wakes it
            }
        }

        // A held item sits in the hand and moves with it.
        private void Follow()
        {
            for (int side = 0; side < 2; side++)
            {
                GameObject? item = held[side];
                Hand? hand = hands[side];
                if (item == null || hand == null) continue;
                Rigidbody? rb = item.GetComponent<Rigidbody>();
                if (rb != null) rb.velocity = (hand.transform.position - item.transform.position) / FrameTime;
                item.transform.SetPositionAndRotation(hand.transform.position, hand.transform.rotation);
            }
        }

        // A gun: a body with a Gun, box colliders for its receiver, barrel, grip and stock, each part
        // with a readable box mesh.
        private void Spawn(string name, float length)
        {
            if (head == null) throw new HostError("no level is loaded");
            var gun = new GameObject(name);
            Vector3 ahead = head.forward;
            ahead.y = 0f;
            gun.transform.position = head.position + ahead.normalized * 0.6f + Vector3.down * 0.5f + Vector3.right * (0.3f * (items.Count % 3 - 1));
            gun.transform.rotation = Quaternion.LookRotation(ahead, Vector3.up);
            Rigidbody rb = gun.AddComponent<Rigidbody>();
            rb.mass = 2f + length * 3f;
            gun.AddComponent<Gun>();
            Part(gun, "Receiver", new Vector3(0f, 0f, 0f), new Vector3(0.05f, 0.09f, length * 0.4f));
            Part(gun, "Barrel", new Vector3(0f, 0.02f, length * 0.4f), new Vector3(0.025f, 0.025f, length * 0.4f));
            Part(gun, "Grip", new Vector3(0f, -0.08f, -0.04f), new Vector3(0.03f, 0.1f, 0.04f));
            Part(gun, "Stock", new Vector3(0f, -0.01f, -length * 0.35f), new Vector3(0.04f, 0.08f, length * 0.3f));
            items.Add(gun);
            Say("[host] spawned " + name + " at " + V(gun.transform.position));
        }

        private static void Part(GameObject gun, string name, Vector3 at, Vector3 size)
        {
            var part = new GameObject(gun.name + " " + name);
            part.transform.SetParent(gun.transform, false);
            part.transform.localPosition = at;
            part.AddComponent<BoxCollider>().size = size;
            Vector3 h = size * 0.5f;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Six faces, four corners each, wound clockwise seen from outside (Unity's front faces).
            Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
            for (int f = 0; f < 6; f++)
            {
                Vector3 n = axes[f % 3] * (f < 3 ? 1f : -1f);
                Vector3 u = axes[(f + 1) % 3], v = Vector3.Cross(n, u);
                Vector3 c = Mul(n, h), du = Mul(u, h), dv = Mul(v, h);
                int b = verts.Count;
                verts.Add(c - du - dv); verts.Add(c - du + dv); verts.Add(c + du + dv); verts.Add(c + du - dv);
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            var mesh = new Mesh { name = name };
            mesh.vertices = verts.ToArray();
            mesh.triangles = tris.ToArray();
            mesh.RecalculateBounds();
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var material = new Material(Shader.Find("Standard")) { color = new Color(0.18f, 0.2f, 0.17f, 1f) };
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        private static Vector3 Mul(Vector3 p, Vector3 q) => new Vector3(p.x * q.x, p.y * q.y, p.z * q.z);

        private void Grab(int side, GameObject item)
        {
            Hand hand = hands[side] ?? throw new HostError("no level is loaded");
            Drop(side);
            for (int other = 0; other < 2; other++)
                if (held[other] == item) Drop(other);
            held[side] = item;
            hand.m_CurrentAttachedGO = item;
            Follow();
            Rigidbody? rb = item.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.velocity = Vector3.zero;
                rb.WakeUp();
            }
            Hooking.RaiseGrabObject(item, hand);
            Say("[host] " + (side == 1 ? "right" : "left") + " hand holds " + item.name);
        }

        private void Drop(int side)
        {
            if (held[side] == null) return;
            Say("[host] " + (side == 1 ? "right" : "left") + " hand lets go of " + held[side]!.name);
            held[side] = null;
            if (hands[side] != null) hands[side]!.m_CurrentAttachedGO = null;
        }

        private void SetValue(string path, string value)
        {
            switch (Find(path))
            {
                case BoolElement b:
                    b.Set(value is "on" or "true" or "1");
                    break;
                case FloatElement f:
                    f.Set(Num(value));
                    break;
                case EnumElement e:
                    object? v = Enum.GetNames(e.Value.GetType()).FirstOrDefault(n => n.Equals(value, StringComparison.OrdinalIgnoreCase));
                    if (v == null) throw new HostError("'" + value + "' is not one of " + string.Join(", ", Enum.GetNames(e.Value.GetType())));
                    e.Set((Enum)Enum.Parse(e.Value.GetType(), (string)v));
                    break;
                default:
                    throw new HostError("'" + path + "' has no value to set");
            }
        }

        // A menu path: element names from the root, joined by '/'. A name may itself hold a '/',
        // so the longest name that fits is taken first.
        private static Element Find(string path)
        {
            string[] parts = path.Split('/');
            Page page = Page.Root;
            Element? found = null;
            for (int i = 0; i < parts.Length;)
            {
                found = null;
                for (int k = parts.Length - i; k >= 1 && found == null; k--)
                {
                    string name = string.Join("/", parts, i, k).Trim();
                    found = page.Elements.FirstOrDefault(e => e.ElementName.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (found != null) i += k;
                }
                if (found == null) throw new HostError("the menu has no '" + path + "'");
                if (found is PageLinkElement link) page = link.LinkedPage;
                else if (i < parts.Length) throw new HostError("the menu has no '" + path + "'");
            }
            return found ?? throw new HostError("the menu has no '" + path + "'");
        }

        private static void ShowTree(Page page, string indent, bool deep = true)
        {
            foreach (Element e in page.Elements)
            {
                string kind = e switch
                {
                    PageLinkElement => "page",
                    FunctionElement => "function",
                    BoolElement => "bool",
                    FloatElement => "float",
                    EnumElement => "enum",
                    _ => "element",
                };
                Say(indent + "[" + kind + "] " + e);
                if (deep && e is PageLinkElement link) ShowTree(link.LinkedPage, indent + "  ");
            }
        }

        private static void ShowScene()
        {
            foreach (GameObject go in GameObject.Live)
            {
                if (go == null) continue;
                int depth = 0;
                for (Transform? t = go.transform.parent; t != null; t = t.parent) depth++;
                string line = new string(' ', depth * 2) + go.name + (go.activeSelf ? "" : " (inactive)") + " at " + V(go.transform.position)
                    + " facing " + V(go.transform.forward);
                Mesh? mesh = go.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh != null) line += ", mesh " + mesh.vertexCount + " vertices " + mesh.triangles.Length / 3 + " triangles";
                LineRenderer? lr = go.GetComponent<LineRenderer>();
                if (lr != null) line += ", line of " + lr.positionCount + " points";
                Material? m = go.GetComponent<Renderer>()?.sharedMaterial;
                if (m != null)
                {
                    line += ", colour " + Rgb(m.color.r, m.color.g, m.color.b);
                    if (m.mainTexture != null) line += ", texture " + m.mainTexture.width + "x" + m.mainTexture.height;
                }
                // The mod's meshes carry their colour and shading in the vertex colours: their mean.
                Color[] vc = mesh != null ? mesh.colors : Array.Empty<Color>();
                if (vc.Length > 0) line += ", vertex colour " + Rgb(vc.Average(c => c.r), vc.Average(c => c.g), vc.Average(c => c.b));
                Say(line);
            }
        }

        private GameObject Item(string name)
        {
            for (int i = GameObject.Live.Count - 1; i >= 0; i--)
            {
                GameObject go = GameObject.Live[i];
                if (go != null && go.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return go;
            }
            throw new HostError("nothing is called '" + name + "'");
        }

        private Transform Body(string name) => name switch
        {
            "head" => head ?? throw new HostError("no level is loaded"),
            "left" or "right" => (hands[Side(name)] ?? throw new HostError("no level is loaded")).transform,
            _ => Item(name).transform,
        };

        private BaseController Controller(string side) =>
            controllers[Side(side)] ?? throw new HostError("no level is loaded");

        private static int Side(string s) => s switch
        {
            "left" => 0,
            "right" => 1,
            _ => throw new HostError("'" + s + "' is not left or right"),
        };

        private static BaseController.Button Button(string s) => s switch
        {
            "trigger" => BaseController.Button.Trigger,
            "grip" => BaseController.Button.Grip,
            "a" => BaseController.Button.Primary,
            "b" => BaseController.Button.Secondary,
            _ => throw new HostError("'" + s + "' is not trigger, grip, a or b"),
        };

        private static float Num(string s) =>
            float.TryParse(s, NumberStyles.Float, Inv, out float f) ? f : throw new HostError("'" + s + "' is not a number");

        private static void Need(string[] a, int count)
        {
            if (a.Length < count) throw new HostError(a[0] + " needs more words (try help)");
        }

        private static string Rgb(float r, float g, float b) =>
            r.ToString("0.00", Inv) + " " + g.ToString("0.00", Inv) + " " + b.ToString("0.00", Inv);

        private static string V(Vector3 v) =>
            "(" + v.x.ToString("0.00", Inv) + ", " + v.y.ToString("0.00", Inv) + ", " + v.z.ToString("0.00", Inv) + ")";

        private sealed class HostError : Exception
        {
            public HostError(string message) : base(message) { }
        }
    }
}
