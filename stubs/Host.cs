// Stands in for BONELAB running MelonLoader and BoneLib: loads a mod through its MelonInfo, runs its frames and takes typed commands.
using System.Globalization;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Stubs
{
    public class Host
    {
        private const string Usage = "commands: wait SECONDS | menu | press NAME [+|-] | head X Y Z YAW | cameras | scene INDEX NAME | quit";
        private readonly MelonMod _mod;
        private readonly Transform _head;

        public Host(Assembly assembly)
        {
            Object.Live.Clear();
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            _mod.LoggerInstance = new MelonLogger { Name = info.Name };
            _mod.OnInitializeMelon();
            MelonPreferences.Save();

            Page.Root = new Page { Name = "BoneMenu" };
            var head = new GameObject("Head");
            _head = head.transform;
            _head.position = new Vector3(0f, 1.7f, 0f);
            Camera.main = head.AddComponent<Camera>();
            Player.RigManager = new RigManager { physicsRig = new PhysicsRig { m_head = _head } };
            Frame();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: dotnet run --project stubs -- <path to ThirdPerson.dll>");
                return;
            }

            var host = new Host(Assembly.LoadFrom(Path.GetFullPath(args[0])));
            Console.WriteLine(Usage);
            while (host.Run(Console.ReadLine() ?? "quit"))
            {
            }
        }

        // False once the game has quit.
        public bool Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words.FirstOrDefault())
                {
                    case "wait":
                        for (int frame = (int)Math.Round(Number(words[1]) * 60f); frame > 0; frame--)
                            Frame();
                        return true;
                    case "menu":
                        Print(Page.Root, "");
                        return true;
                    case "press":
                        int step = words[^1] == "+" ? 1 : words[^1] == "-" ? -1 : 0;
                        string name = string.Join(' ', words[1..(step == 0 ? words.Length : words.Length - 1)]);
                        Element element = Elements(Page.Root).FirstOrDefault(e => e.Name == name);
                        if (element == null)
                            break;
                        element.Press(step);
                        return true;
                    case "head":
                        float yaw = Number(words[4]) * MathF.PI / 180f;
                        _head.SetPositionAndRotation(new Vector3(Number(words[1]), Number(words[2]), Number(words[3])),
                            Quaternion.LookRotation(new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw)), Vector3.up));
                        return true;
                    case "cameras":
                        foreach (Camera camera in Object.FindObjectsOfType<Camera>())
                            Console.WriteLine($"{camera.gameObject.name} at {camera.transform.position} forward {camera.transform.forward} depth {camera.depth} stereo {camera.stereoTargetEye}");
                        return true;
                    case "scene":
                        // Only the mod's callback runs and Object.Live is left as it is, unlike a
                        // single-mode Unity scene load, which destroys every object not marked to
                        // survive loads.
                        _mod.OnSceneWasLoaded(int.Parse(words[1]), string.Join(' ', words[2..]));
                        return true;
                    case "quit":
                        _mod.OnDeinitializeMelon();
                        MelonPreferences.Save();
                        return false;
                }
            }
            catch (FormatException)
            {
            }
            catch (IndexOutOfRangeException)
            {
            }

            Console.WriteLine(Usage);
            return true;
        }

        private void Frame()
        {
            // Each frame lasts exactly 1/60 s, so 'wait 0.4' runs 24 frames, while in the game
            // unscaledDeltaTime is the measured length of each real frame.
            Time.unscaledDeltaTime = 1f / 60f;
            Time.unscaledTime += Time.unscaledDeltaTime;
            _mod.OnUpdate();
            _mod.OnLateUpdate();
        }

        private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        private static IEnumerable<Element> Elements(Page page) => page.Elements.Concat(page.Pages.SelectMany(Elements));

        private static void Print(Page page, string indent)
        {
            Console.WriteLine(indent + page.Name);
            foreach (Element element in page.Elements)
                Console.WriteLine($"{indent}  {element.Name}{(element.Value == null ? "" : " = " + element.Value)}");
            foreach (Page child in page.Pages)
                Print(child, indent + "  ");
        }
    }
}
