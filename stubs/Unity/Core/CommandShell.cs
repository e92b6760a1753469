// Stand-in for the Unity engine, written for this project: the driver's text front end. It reads
// one command a line (frames, wait, key, hold, release, move, mouse, click, rclick, dclick, drag,
// scroll, type, screen, audio, objects, help, quit) and drives the engine loop with it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public static class CommandShell
    {
        public const string Help =
@"frames N          advance N frames (default 1)         wait S     advance S seconds
key K             press key K for one frame (KeyCode name: Space, Tab, F, Alpha1, W, LeftShift...)
hold K | release K  keep a key down | let it go
move DX DY        mouse movement this frame (look)     mouse X Y  put the pointer at X Y
click X Y | click ""TEXT"" [N]   left press and release at a point, or at the centre of the Nth
                  element of the last screen whose text is TEXT (exact, else contained)
rclick ...        the same with the right button       dclick ...  two clicks 0.1 s apart
drag X1 Y1 X2 Y2 | drag ""A"" ""B""   press at one place, move, release at the other
scroll X Y DY     mouse wheel at a point               type ""TEXT""  type into the focused field
screen [TEXT]     print the last frame's drawn elements, only those containing TEXT if given
audio             print playing sources and this frame's one-shots
objects [TEXT]    print live GameObjects (name, position, rotation, sprite, active)
help | quit";

        /// Runs commands until the input ends, `quit` or Application.Quit.
        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!Engine.QuitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { if (!Execute(line, output)) break; }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidOperationException)
                { output.WriteLine("error: " + e.Message); }
                output.Flush();
            }
        }

        /// Runs one command; false for quit.
        public static bool Execute(string line, TextWriter output)
        {
            var args = Split(line);
            string cmd = args[0].ToLowerInvariant();
            switch (cmd)
            {
                case "frames": Engine.Step(args.Count > 1 ? int.Parse(args[1]) : 1); break;
                case "wait": Engine.Wait(F(args, 1)); break;
                case "key": PressKey(Key(args)); break;
                case "hold": Input.Press(Key(args)); Engine.Step(1); break;
                case "release": Input.Release(Key(args)); Engine.Step(1); break;
                case "move": Input.SetMouseDelta(new Vector2(F(args, 1), F(args, 2))); Engine.Step(1); break;
                case "mouse": Input.SetPointer(new Vector2(F(args, 1), F(args, 2))); Engine.Step(1); break;
                case "click": Click(Point(args, 1), 0); break;
                case "rclick": Click(Point(args, 1), 1); break;
                case "dclick": { var p = Point(args, 1); Click(p, 0); Engine.Wait(0.1f - 2 * Engine.FrameTime); Click(p, 0); break; }
                case "drag":
                    {
                        Vector2 a, b;
                        if (args.Count >= 5 && IsNumber(args[1])) { a = new Vector2(F(args, 1), F(args, 2)); b = new Vector2(F(args, 3), F(args, 4)); }
                        else { a = Find(args[1], 1).rect.center; b = Find(args[2], 1).rect.center; }
                        Drag(a, b, 0);
                        break;
                    }
                case "scroll":
                    {
                        var p = new Vector2(F(args, 1), F(args, 2));
                        Input.SetPointer(p);
                        GUISystem.Enqueue(new GuiInput { type = EventType.ScrollWheel, position = p, delta = new Vector2(0, F(args, 3)) });
                        Engine.Step(1);
                        break;
                    }
                case "type": TypeText(args.Count > 1 ? args[1] : ""); break;
                case "screen":
                    foreach (var e in GUISystem.Screen)
                        if (args.Count < 2 || (e.text ?? "").IndexOf(args[1], StringComparison.OrdinalIgnoreCase) >= 0) output.WriteLine(e);
                    break;
                case "audio":
                    foreach (var s in AudioSystem.PlayingSources())
                        output.WriteLine("playing \"" + (s.clip != null ? s.clip.name : "") + "\" on " + s.gameObject.name + (s.loop ? " loop" : "") + " volume " + s.volume.ToString("0.##", CultureInfo.InvariantCulture));
                    foreach (var o in AudioSystem.OneShots)
                        output.WriteLine("oneshot \"" + (o.clip != null ? o.clip.name : "") + "\" on " + (o.source != null ? o.source.gameObject.name : "") + " volume " + o.volume.ToString("0.##", CultureInfo.InvariantCulture));
                    break;
                case "objects":
                    foreach (var g in Engine.LiveObjects())
                    {
                        if (args.Count > 1 && g.name.IndexOf(args[1], StringComparison.OrdinalIgnoreCase) < 0) continue;
                        var p = g.transform.position;
                        var r = g.transform.eulerAngles;
                        var sr = g.GetComponent<SpriteRenderer>();
                        Sprite sp = sr != null && Object.IsAlive(sr.sprite) ? sr.sprite : null;
                        output.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:0.##;-0.##;0}, {2:0.##;-0.##;0}, {3:0.##;-0.##;0}){4}{5}{6}", g.name, p.x, p.y, p.z,
                            Quaternion.Angle(g.transform.rotation, Quaternion.identity) < 0.05f ? "" : string.Format(CultureInfo.InvariantCulture, " rot ({0:0.#;-0.#;0}, {1:0.#;-0.#;0}, {2:0.#;-0.#;0})", r.x, r.y, r.z),
                            sp == null ? "" : " sprite \"" + (!string.IsNullOrEmpty(sp.name) || sp.texture == null ? sp.name : sp.texture.name) + "\"",
                            g.activeInHierarchy ? "" : " inactive"));
                    }
                    break;
                case "help": output.WriteLine(Help); break;
                case "quit": return false;
                default: output.WriteLine("unknown command: " + cmd + " (help lists them)"); break;
            }
            return true;
        }

        // ---- driver actions, also used by tests ----
        public static void PressKey(KeyCode k)
        {
            Input.Press(k);
            GUISystem.Enqueue(new GuiInput { type = EventType.KeyDown, keyCode = k, position = Input.Pointer });
            Engine.Step(1);
            Input.Release(k);
        }

        public static void Click(Vector2 p, int button)
        {
            Input.SetPointer(p);
            var key = KeyCode.Mouse0 + button;
            Input.Press(key);
            GUISystem.Enqueue(new GuiInput { type = EventType.MouseDown, position = p, button = button });
            Engine.Step(1);
            Input.Release(key);
            GUISystem.Enqueue(new GuiInput { type = EventType.MouseUp, position = p, button = button });
            Engine.Step(1);
        }

        public static void Drag(Vector2 a, Vector2 b, int button)
        {
            var key = KeyCode.Mouse0 + button;
            Input.SetPointer(a);
            Input.Press(key);
            GUISystem.Enqueue(new GuiInput { type = EventType.MouseDown, position = a, button = button });
            Engine.Step(1);
            const int steps = 5;
            Vector2 prev = a;
            for (int i = 1; i <= steps; i++)
            {
                Vector2 p = Vector2.Lerp(a, b, i / (float)steps);
                Input.SetPointer(p);
                GUISystem.Enqueue(new GuiInput { type = EventType.MouseDrag, position = p, delta = p - prev, button = button });
                prev = p;
                Engine.Step(1);
            }
            Input.Release(key);
            GUISystem.Enqueue(new GuiInput { type = EventType.MouseUp, position = b, button = button });
            Engine.Step(1);
        }

        public static void TypeText(string text)
        {
            foreach (char c in text)
                GUISystem.Enqueue(new GuiInput { type = EventType.KeyDown, character = c, position = Input.Pointer });
            Engine.Step(1);
        }

        /// The Nth (1-based) element of the last screen whose text is TEXT exactly, else contains it.
        public static DrawnElement Find(string text, int n = 1)
        {
            var exact = GUISystem.Screen.Where(e => e.text == text).ToList();
            var list = exact.Count > 0 ? exact : GUISystem.Screen.Where(e => (e.text ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (list.Count < n) throw new ArgumentException("nothing on the screen reads \"" + text + "\"");
            // Front-most first: the screen record is back to front.
            return list[list.Count - n];
        }

        private static Vector2 Point(List<string> args, int i)
        {
            if (args.Count > i + 1 && IsNumber(args[i]) && IsNumber(args[i + 1])) return new Vector2(F(args, i), F(args, i + 1));
            if (args.Count <= i) throw new ArgumentException("a point or a \"TEXT\" is needed");
            int n = args.Count > i + 1 ? int.Parse(args[i + 1]) : 1;
            return Find(args[i], n).rect.center;
        }

        private static KeyCode Key(List<string> args)
        {
            if (args.Count < 2) throw new ArgumentException("a key name is needed");
            if (!Enum.TryParse(args[1], true, out KeyCode k)) throw new ArgumentException("unknown key " + args[1]);
            return k;
        }

        private static bool IsNumber(string s) { return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _); }
        private static float F(List<string> args, int i)
        {
            if (args.Count <= i) throw new ArgumentException("missing number");
            return float.Parse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static List<string> Split(string line)
        {
            var list = new List<string>();
            foreach (Match m in Regex.Matches(line, "\"([^\"]*)\"|(\\S+)"))
                list.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            return list;
        }
    }
}
