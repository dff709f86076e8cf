/*
 * Runs a MelonLoader mod that loads every .lua file in the UserData/Lumod folder into its own
 * MoonSharp interpreter and exposes game objects, player data, input, crate spawning, debug
 * drawing and menu pages to those scripts. Each script's globals are built in MakeScript, and its
 * hook functions are collected into handler lists that the mod's per-frame, physics-step and
 * scene-load callbacks iterate. Initialization order matters: the wrapper types are registered
 * with MoonSharp and the menu root is built before any script runs. Pressing L during play clears
 * all handler lists and reloads every script from disk.
 */
using BoneLib;
using BoneLib.Notifications;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.SceneStreaming;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using MoonSharp.Interpreter;
using LabFusion.RPC;
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader.Utils;
using System.IO;
using UnityEngine.SceneManagement;
namespace lumod
{

    /// <summary>
    /// Mod entry point, whose MelonLoader overrides drive all Lua hooks; it also holds the handler
    /// lists shared by every loaded script.
    /// </summary>
    internal class Main : MelonMod
    {
        /// <summary>
        /// Name doubles as the scripts folder name under UserData and as the title of reload
        /// notifications.
        /// </summary>
        internal const string Name = "Lumod";
        internal const string Description = "Lua modding!!!";
        internal const string Author = "ExampleAuthor";
        internal const string Company = "ExampleCo";
        internal const string Version = "1.0.0";
        internal const string DownloadLink = "Link";

        /// <summary>
        /// Handler lists are shared across all scripts, filled through the onUpdate, onFixedUpdate,
        /// onSceneWasLoaded and onKeyDown globals, and emptied only by the L-key reload, which
        /// replaces each list with a new one.
        /// </summary>
        private List<DynValue> updateHandlers = new List<DynValue>();
        private List<DynValue> fixedUpdateHandlers = new List<DynValue>();
        private List<DynValue> sceneHandlers = new List<DynValue>();
        private List<DynValue> keyHandlers = new List<DynValue>();
        /// <summary>
        /// Reads the x, y and z fields of a Lua table as numbers and narrows them to float, so any
        /// vector-like table with those keys works, whether or not it has the vec metatable.
        /// </summary>
        public static Vector3 ToVector3(Table t) => new Vector3 ((float)t.Get("x").Number, (float)t.Get("y").Number, (float)t.Get("z").Number);

        /// <summary>
        /// Menu pages keyed by the full .lua path; being static, entries survive a reload, so a
        /// script keeps the same page and no duplicate page is created.
        /// </summary>
        static Dictionary<string, Page> scriptPages = new Dictionary<string, Page>();
        public override void OnEarlyInitializeMelon() 
        { 
            base.OnEarlyInitializeMelon();
        }
        /// <summary>
        /// Scans the scripts folder and runs each .lua file in a new Script, so scripts share no
        /// Lua globals and interact only through the shared handler lists and the game.
        /// </summary>
        private void LoadScripts()
        {
            // The folder is created if absent so that GetFiles never fails on a first run; an
            // empty folder just loads nothing.
            string scriptsDir = Path.Combine(MelonEnvironment.UserDataDirectory, Main.Name);
            Directory.CreateDirectory(scriptsDir);

            foreach (string file in Directory.GetFiles(scriptsDir, "*.lua"))
            {
                MelonLogger.Msg("Loading " + file);
                // Files added after startup have no page yet, so one is made here; MakeScript
                // reads scriptPages[file] and would fail without this entry.
                if (!scriptPages.ContainsKey(file)) scriptPages[file] = LumodMenu.menu.CreatePage(file.Replace(scriptsDir, ""), Color.white, 0, true);
                // Globals and the vec metatable are installed before the file body runs, so
                // top-level code can already call onUpdate, vec, print and the APIs.
                Script localScript = MakeScript(file);
                try
                {
                    // Passing the path as the chunk name puts the file name into error locations,
                    // and catching InterpreterException per file keeps one broken script from
                    // stopping the rest from loading.
                    localScript.DoString(File.ReadAllText(file), null, file);
                }
                catch (InterpreterException ex)
                {
                    MelonLogger.Error($"[{file}]\n{ex.DecoratedMessage}");
                }
            }
        }

        /// <summary>
        /// Casts a physics ray and, on a hit, returns a Lua table with obj (an ObjectApi for the
        /// hit collider's object), distance, point and normal (vec tables) and layer; a layerMask
        /// of -1 includes every layer.
        /// </summary>
        public Table Raycast(Script s, Vector3 origin, Vector3 direction, float distance, int layerMask = -1)
        {
            if (Physics.Raycast(origin, direction, out var hit, distance, layerMask))
            {
                ObjectApi hitObject = new ObjectApi(s, hit.collider.gameObject);

                Table hitTable = new Table(s);
                hitTable["obj"] = hitObject;
                hitTable["distance"] = hit.distance;
                hitTable["point"] = Vec.ToTable(s, hit.point);
                hitTable["layer"] = hit.collider.gameObject.layer;
                hitTable["normal"] = Vec.ToTable(s, hit.normal);
                return hitTable;
            }
            // A null return reaches Lua as nil, so scripts test the result with "if hit then".
            return null;
        }

        public override void OnInitializeMelon() 
        {
            base.OnInitializeMelon();
        }
        /// <summary>
        /// Builds one interpreter for a file, wiring the API objects, hook registrars and utility
        /// functions into its globals, then runs a Lua prelude that defines the vec metatable.
        /// </summary>
        Script MakeScript(string file)
        {
            var scr = new Script();
            // Each API wrapper holds this Script so that the tables and wrappers it returns belong
            // to the calling interpreter.
            scr.Globals["player"] = new PlayerApi(scr);
            scr.Globals["page"] = new MelonPageApi(scr, scriptPages[file]);
            scr.Globals["crate"] = new CrateApi(scr);
            scr.Globals["debug"] = new DebugApi(scr);
            scr.Globals["input"] = new InputApi(scr);
            //function hooks
            scr.Globals["onUpdate"] = (Action<DynValue>)(fn => updateHandlers.Add(fn));
            // Like onUpdate, each hook registrar only appends the passed value to a shared list;
            // registering the same function twice makes it run twice per event.
            scr.Globals["onFixedUpdate"] = (Action<DynValue>)(fn => fixedUpdateHandlers.Add(fn));
            scr.Globals["onKeyDown"] = (Action<DynValue>)(fn => keyHandlers.Add(fn));
            scr.Globals["onSceneWasLoaded"] = (Action<DynValue>)(fn => sceneHandlers.Add(fn));

            //utility functions
            scr.Globals["print"] = DynValue.NewCallback((ctx, args) =>
            {
                // Every argument is converted with ToPrintString and joined with tabs behind the
                // script name relative to the scripts folder, so print("hp", 5) from test.lua logs
                // the name with its leading separator, then "hp", a tab and "5".
                var parts = new List<string>();
                string scriptsDir = Path.Combine(MelonEnvironment.UserDataDirectory, Main.Name);
                for (int i = 0; i < args.Count; i++)
                    parts.Add(args[i].ToPrintString());
                MelonLogger.Msg($"[{file.Replace(scriptsDir, "")}] " + string.Join("\t", parts));
                return DynValue.Nil;
            });
            // error and warn here only log the text through MelonLogger.
            scr.Globals["error"] = (Action<string>)(s => MelonLogger.Error(s));
            scr.Globals["warn"] = (Action<string>)(s => MelonLogger.Warning(s));
            // loadSceneBarcode goes through the Marrow scene streamer using a barcode string,
            // while loadSceneDirect asks Unity's SceneManager for a scene by name or path.
            scr.Globals["loadSceneBarcode"] = (Action<string>)(s => SceneStreamer.Load(new Barcode(s), null));
            scr.Globals["loadSceneDirect"] = (Action<string>)(s => SceneManager.LoadScene(s));
            // Argument order is message, title, type, popup length; scripts pass one of the
            // _NOTIFY_* globals as the type.
            scr.Globals["notify"] = (Action<string, string, NotificationType, float>)((msg, title, type, len) => Notify(msg, title, type, len));
            // Lua-facing wrapper around Raycast that unpacks origin and direction tables and
            // always uses the all-layers mask.
            scr.Globals["raycast"] = (Func<Table, Table, float, Table>)((originTable, directionTable, distance) =>
            {
                // Convert the passed-in Lua tables (vectors) to Unity Vector3
                Vector3 origin = new Vector3((float)originTable.Get("x").Number, (float)originTable.Get("y").Number, (float)originTable.Get("z").Number);
                Vector3 direction = new Vector3((float)directionTable.Get("x").Number, (float)directionTable.Get("y").Number, (float)directionTable.Get("z").Number);
                return Raycast(scr, origin, direction, distance, -1);
            });
            // Milliseconds since the Unix epoch in UTC, usable for measuring intervals between
            // calls.
            scr.Globals["time"] = (Func<long>)(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Joins the given name onto UserData/Lumod, so filepath("save.txt") points next to the
            // scripts themselves.
            scr.Globals["filepath"] = (Func<string, string>)(f => Path.Combine(MelonEnvironment.UserDataDirectory, Main.Name, f));
            // Creates an x, y, z table and attaches _VEC_MT when it exists; the Lua prelude below
            // later assigns its own global vec, which replaces this callback for script code.
            scr.Globals["vec"] = (Func<float, float, float, Table>)((x, y, z) =>
            {
                var t = new Table(scr);
                t["x"] = x; t["y"] = y; t["z"] = z;

                // Globals.Get returns a Nil DynValue rather than null when the key is missing, so
                // the type check is what decides whether a metatable is attached.
                var meta = scr.Globals.Get("_VEC_MT");
                t.MetaTable = (meta != null && meta.Type == DataType.Table) ? meta.Table : null;

                return t;
            });
            // Looks up a type by full name in every loaded assembly, taking the first match, and
            // returns its static members as userdata; the Automatic registration policy set at
            // startup lets unregistered types be wrapped this way.
            scr.Globals["import"] = (Func<string, DynValue>)(name =>
            {
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name))
                    .FirstOrDefault(t => t != null);

                return UserData.CreateStatic(type);
            });
            scr.Globals["getScene"] = (Func<string>)(() => SceneManager.GetActiveScene().name);
            // Exposes NotificationType values as globals so scripts can pass them as notify's type
            // argument.
            scr.Globals["_NOTIFY_SUCCESS"] = NotificationType.Success;
            scr.Globals["_NOTIFY_ERROR"] = NotificationType.Error;
            scr.Globals["_NOTIFY_INFO"] = NotificationType.Information;
            scr.Globals["_NOTIFY_WARNING"] = NotificationType.Warning;
            // Defines the vector metatable in Lua: +, - and unary - act per component; * scales
            // when either side is a number, so vec(1,2,3)*2 gives (2, 4, 6), and otherwise
            // multiplies per component. Because __index points at mt, vec(3,4,0):length() returns
            // 5. Storing the table in _VEC_MT lets Vec.ToTable and the C# vec attach it to tables
            // built in C#.
            scr.DoString(@"
    local mt = {}
    mt.__index = mt

    function vec(x, y, z)
        return setmetatable({x = x or 0, y = y or 0, z = z or 0}, mt)
    end

    mt.__add = function(a, b) return vec(a.x + b.x, a.y + b.y, a.z + b.z) end
    mt.__sub = function(a, b) return vec(a.x - b.x, a.y - b.y, a.z - b.z) end
    mt.__unm = function(a) return vec(-a.x, -a.y, -a.z) end
    mt.__mul = function(a, b)
        if type(a) == 'number' then return vec(a * b.x, a * b.y, a * b.z) end
        if type(b) == 'number' then return vec(a.x * b, a.y * b, a.z * b) end
        return vec(a.x * b.x, a.y * b.y, a.z * b.z)
    end
    mt.__eq = function(a, b) return a.x == b.x and a.y == b.y and a.z == b.z end
    mt.__tostring = function(a) return '(' .. a.x .. ', ' .. a.y .. ', ' .. a.z .. ')' end

    function mt:length() return math.sqrt(self.x^2 + self.y^2 + self.z^2) end
    function mt:dot(b) return self.x * b.x + self.y * b.y + self.z * b.z end

    _VEC_MT = mt
");
            return scr;
        }
        
        /// <summary>
        /// Registers every wrapper type with MoonSharp before any script runs, so API objects
        /// placed in globals are exposed with their members.
        /// </summary>
        public override void OnLateInitializeMelon() 
        {
            base.OnLateInitializeMelon();
            // Automatic policy lets MoonSharp register other types on first use, as needed by
            // import and by values returned from wrapper members.
            UserData.RegistrationPolicy = MoonSharp.Interpreter.Interop.InteropRegistrationPolicy.Automatic;
            UserData.RegisterType<InputApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<PlayerApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<Vector3>(InteropAccessMode.Default, null);
            UserData.RegisterType<ObjectApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<CameraApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<RigidBodyApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<DebugApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<CrateApi>(InteropAccessMode.Default, null);
            UserData.RegisterType<MelonPageApi>(InteropAccessMode.Default, null);
            // The menu root must exist before LoadScripts, which creates pages under
            // LumodMenu.menu, and the pages built here are what MakeScript hands to each script.
            LumodMenu.CreateElements();
            LoadScripts();
        }
        /// <summary>
        /// Calls every registered scene handler with the new scene's name; only script runtime
        /// errors are caught and logged, so one failing handler does not stop later ones.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            base.OnSceneWasLoaded(buildIndex, sceneName);
            foreach (var handler in sceneHandlers)
            {
                try
                {
                    handler.Function.Call(sceneName);
                }
                catch (ScriptRuntimeException ex)
                {
                    MelonLogger.Error(ex.DecoratedMessage);
                }
            }
        }

        /// <summary>
        /// Builds and sends a BoneLib notification with the title shown on the popup; used both by
        /// scripts through notify and by the reload messages.
        /// </summary>
        private void Notify(string msg, string title, NotificationType type, float len)
        {
            var notif = new Notification()
            {
                Title = title,
                Message = msg,
                Type = type,
                ShowTitleOnPopup = true,
                PopupLength = len
            };
            Notifier.Send(notif);
        }

        /// <summary>
        /// Per frame: runs the update hooks, checks for the L reload key, then sends each key
        /// pressed this frame to every key hook.
        /// </summary>
        public override void OnUpdate()
        {
            base.OnUpdate();
            // The current keyboard is re-enabled every frame before input is read by either the
            // hooks or this method.
            if (Keyboard.current != null)
                InputSystem.EnableDevice(Keyboard.current);
            foreach (var handler in updateHandlers)
            {
                try
                {
                    // Each update hook receives its own DynValue as its only argument; errors are
                    // logged per handler so the rest still run.
                    handler.Function.Call(handler);
                }
                catch (ScriptRuntimeException ex)
                {
                    MelonLogger.Error(ex.DecoratedMessage);
                }
            }

            // Update hooks have already run this frame, so reloading here takes effect from the
            // key dispatch below onward.
            if (Keyboard.current != null && Keyboard.current.lKey.wasPressedThisFrame)
            {
                MelonLogger.Msg("Reloading lua");
                // Swapping in new lists drops every handler from the previous scripts, since the
                // new Script instances register fresh handlers during LoadScripts.
                updateHandlers = new List<DynValue>();
                fixedUpdateHandlers = new List<DynValue>();
                sceneHandlers = new List<DynValue>();
                keyHandlers = new List<DynValue>();
                try
                {
                    // Per-file Lua errors are already logged inside LoadScripts; this catch covers
                    // other failures such as file access errors and shows them in a notification.
                    LoadScripts();
                    Notify("Reloaded Lua scripts", Name, NotificationType.Success, 0.55f);
                }
                catch (Exception ex)
                {
                    MelonLogger.Error(ex.ToString());
                    Notify("Error reloading lua: " + ex.Message, Name, NotificationType.Error, 2f);
                }
            }

            // Because the reload ran first, newly loaded key hooks also receive the L press that
            // triggered it.
            var keyboard = Keyboard.current;
            if (keyboard == null) return;
            var keys = keyboard.allKeys;
            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                if (!key.wasPressedThisFrame) continue;
                // The name is the Input System key enum name, so hooks compare against strings
                // such as "Space" or "A".
                string keyName = key.keyCode.ToString();
                foreach (var handler in keyHandlers)
                {
                    try
                    {
                        handler.Function.Call(keyName);
                    }
                    catch (ScriptRuntimeException ex)
                    {
                        MelonLogger.Error(ex.DecoratedMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the fixed-update hooks on each physics step, passing each handler its own DynValue
        /// like OnUpdate does.
        /// </summary>
        public override void OnFixedUpdate()
        {
            base.OnFixedUpdate();
            foreach (var handler in fixedUpdateHandlers)
            {
                try
                {
                    handler.Function.Call(handler);
                }
                catch (ScriptRuntimeException ex)
                {
                    MelonLogger.Error(ex.DecoratedMessage);
                }
            }
        }

        public override void OnLateUpdate()
        {
            base.OnLateUpdate();
        }
        
        /// <summary>
        /// Builds the BoneMenu root page for the mod and one sub-page per script found at startup.
        /// </summary>
        static class LumodMenu
        {
            public static Page menu;
            public static void CreateElements()
            {
                menu = Page.Root.CreatePage("_Lumod", Color.cyan, 0, true);
                // The "What?" entry is a button with no action attached.
                menu.CreateFunction("What?", Color.white, null);

                string scriptsDir = Path.Combine(MelonEnvironment.UserDataDirectory, Main.Name);
                Directory.CreateDirectory(scriptsDir);
                foreach (string file in Directory.GetFiles(scriptsDir, "*.lua"))
                {
                    // The label is the path with the scripts folder removed, so it keeps the
                    // leading separator before the file name.
                    scriptPages[file] = menu.CreatePage(file.Replace(scriptsDir, ""), Color.white, 0, true);
                }
            }
        }
        /// <summary>
        /// Converts between Unity Vector3 and Lua x, y, z tables for the wrapper classes.
        /// </summary>
        public static class Vec
        {
            public static Table ToTable(Script s, Vector3 v)
            {
                var t = new Table(s);
                t["x"] = v.x;
                t["y"] = v.y;
                t["z"] = v.z;
                // The metatable is looked up in the target script's own globals, so the returned
                // table supports vector arithmetic only after that script's prelude has defined
                // _VEC_MT.
                var meta = s.Globals.Get("_VEC_MT");
                if (meta.Type == DataType.Table) t.MetaTable = meta.Table;
                return t;
            }
            public static Vector3 ToVector(Table v)
            {
                return new Vector3((float)v["x"], (float)v["y"], (float)v["z"]);
            }
        }
        /// <summary>
        /// Wraps one Rigidbody for Lua; every member checks for a missing body, so a destroyed body
        /// makes getters return false or nil and setters do nothing.
        /// </summary>
        [MoonSharpUserData]
        public class RigidBodyApi
        {
            private readonly Script script;
            private readonly Rigidbody rb;

            public RigidBodyApi(Script script, Rigidbody rb)
            {
                this.script = script;
                this.rb = rb;
            }

            public bool isKinematic
            {
                // Unity's overloaded null comparison means a Rigidbody destroyed after wrapping
                // also counts as null here.
                get => rb != null && rb.isKinematic;
                set { if (rb != null) rb.isKinematic = value; }
            }
            /// <summary>
            /// Reading Velocity gives a new vec table each time, so changing its fields does
            /// nothing until the table is assigned back.
            /// </summary>
            public Table Velocity
            {
                get {
                    if (rb == null) return null;
                    return ToVecTable(rb.velocity);
                }
                set
                {
                    if (rb == null || value == null) return;
                    rb.velocity = new Vector3(
                        (float)value.Get("x").Number,
                        (float)value.Get("y").Number,
                        (float)value.Get("z").Number
                    );
                }
            }
            public Table AngVel
            {
                get
                {
                    if (rb == null) return null;
                    return ToVecTable(rb.angularVelocity);
                }
                set
                {
                    if (rb == null || value == null) return;
                    rb.angularVelocity = new Vector3(
                        (float)value.Get("x").Number,
                        (float)value.Get("y").Number,
                        (float)value.Get("z").Number
                    );
                }
            }

            /// <summary>
            /// Removes only the Rigidbody component; the GameObject and its other components stay.
            /// </summary>
            public void Destroy()
            {
                if (rb == null) return;
                UnityEngine.Object.Destroy(rb);
            }

            private Table ToVecTable(Vector3 v) => Vec.ToTable(script, v);
        }
        /// <summary>
        /// Wraps one GameObject for Lua; most members return nil or do nothing once the object is
        /// destroyed, and every object-returning member builds a fresh wrapper.
        /// </summary>
        [MoonSharpUserData]
        public class ObjectApi
        {
            private readonly Script script;
            private readonly GameObject go;
            /// <summary>
            /// Unity's overloaded null comparison makes a destroyed object report as dead here.
            /// </summary>
            public override string ToString() => go == null ? "ObjectApi(dead)" : $"ObjectApi({go.name})";
            public ObjectApi(Script script, GameObject go)
            {
                this.script = script;
                this.go = go;
            }

            public string Name
            {
                get => go == null ? null : go.name;
                set { if (go != null) go.name = value; }
            }
            public int Layer
            {
                // A destroyed object reports layer -1, a value no real layer uses.
                get => go == null ? -1 : go.layer;
                set { if (go != null) go.layer = value; }
            }

            public string LayerName { get => LayerMask.LayerToName(go.layer); }

            /// <summary>
            /// Returns nil when the object has no Rigidbody, so scripts can test obj.Rigidbody
            /// before using it.
            /// </summary>
            public RigidBodyApi Rigidbody
            {
                get
                { 
                    if(go.GetComponent<Rigidbody>() == null) { return null; }
                    return new RigidBodyApi(script, go.GetComponent<Rigidbody>()); 
                }
            }

            public void Destroy()
            {
                if (go == null) return;
                UnityEngine.Object.Destroy(go);
            }
            /// <summary>
            /// Renderer color exposed as a vec table with r, g and b mapped to x, y and z; alpha is
            /// not read.
            /// </summary>
            public Table MatColor
            {
                get
                {
                    if (go == null) return null;
                    var r = go.GetComponent<Renderer>();
                    if (r == null) return null;
                    return ToVecTable(new Vector3(r.material.color.r, r.material.color.g, r.material.color.b));
                }
                set
                {
                    if (go == null) return;
                    var r = go.GetComponent<Renderer>();
                    if (r == null) return;
                    // The three-argument Color constructor sets alpha to 1, so assigning a color
                    // makes the material opaque in its color value.
                    r.material.color = new UnityEngine.Color((float)value.Get("x").Number, (float)value.Get("y").Number, (float)value.Get("z").Number);
                }
            }

            /// <summary>
            /// Returns nil for a top-level object as well as for a destroyed one.
            /// </summary>
            public ObjectApi Parent
            {
                get
                {
                    if (go == null || go.transform.parent == null) return null;
                    return new ObjectApi(script, go.transform.parent.gameObject);
                }
            }

            /// <summary>
            /// Transform.Find searches direct children by name and also accepts slash-separated
            /// paths; it yields nil when nothing matches.
            /// </summary>
            public ObjectApi FindChild(string name)
            {
                return go.transform.Find(name) is Transform child ? new ObjectApi(script, child.gameObject) : null;
            }
            /// <summary>
            /// For a top-level object, the root is the object itself.
            /// </summary>
            public ObjectApi Root
            {
                get
                {
                    if (go == null) return null;
                    return new ObjectApi(script, go.transform.root.gameObject);
                }
            }
            /// <summary>
            /// Children are appended in transform order, so Lua indices 1 to childCount match
            /// GetChild(0) to GetChild(childCount - 1).
            /// </summary>
            public Table Children
            {
                get
                {
                    if (go == null) return null;
                    var t = new Table(script);
                    for (int i = 0; i < go.transform.childCount; i++)
                    {
                        t.Append(DynValue.FromObject(script, new ObjectApi(script, go.transform.GetChild(i).gameObject)));
                    }
                    return t;
                }
            }

            public Table Forward
            {
                get
                {
                    if (go == null) return null;
                    return ToVecTable(go.transform.forward);
                }
            }
            public Table Right
            {
                get
                {
                    if (go == null) return null;
                    return ToVecTable(go.transform.right);
                }
            }
            /// <summary>
            /// Position and Rotation use world space, with Rotation in Euler degrees, while
            /// LocalScale is relative to the parent.
            /// </summary>
            public Table Position
            {
                get
                {
                    if (go == null) return null;
                    return ToVecTable(go.transform.position);
                }
                set
                {
                    if (go == null || value == null) return;
                    float x = (float)value.Get("x").Number;
                    float y = (float)value.Get("y").Number;
                    float z = (float)value.Get("z").Number;
                    go.transform.position = new Vector3(x, y, z);
                }
            }
            public Table Rotation
            {
                get
                {
                    if (go == null) return null;
                    return ToVecTable(go.transform.eulerAngles);
                }
                set
                {
                    if (go == null || value == null) return;
                    float x = (float)value.Get("x").Number;
                    float y = (float)value.Get("y").Number;
                    float z = (float)value.Get("z").Number;
                    go.transform.eulerAngles = new Vector3(x, y, z);
                }
            }
            /// <summary>
            /// Like the other setters, a nil table or destroyed object leaves the transform
            /// untouched.
            /// </summary>
            public Table LocalScale
            {
                get
                {
                    if (go == null) return null;
                    return ToVecTable(go.transform.localScale);
                }
                set
                {
                    if (go == null || value == null) return;
                    float x = (float)value.Get("x").Number;
                    float y = (float)value.Get("y").Number;
                    float z = (float)value.Get("z").Number;
                    go.transform.localScale = new Vector3(x, y, z);
                }
            }
            private Table ToVecTable(Vector3 v) => Vec.ToTable(script, v);
        }
        /// <summary>
        /// Wraps one Camera for Lua; unlike the other wrappers it does no null checks before using
        /// the camera.
        /// </summary>
        [MoonSharpUserData]
        public class CameraApi
        {
            private readonly Script script;
            private readonly Camera camera;

            public CameraApi(Script script, Camera camera)
            {
                this.script = script;
                this.camera = camera;
            }
            public ObjectApi GameObject
            {
                get
                {
                    return new ObjectApi(script, camera.gameObject);
                }
            }
            public int CullingMask
            {
                get => camera.cullingMask;
                set => camera.cullingMask = value;
            }
            /// <summary>
            /// Returns a plain table without the vec metatable, with r, g and b stored in x, y and
            /// z.
            /// </summary>
            public Table BackgroundColor
            {
                get
                {
                    return new Table(script)
                    {
                        ["x"] = camera.backgroundColor.r,
                        ["y"] = camera.backgroundColor.g,
                        ["z"] = camera.backgroundColor.b
                    };
                }
                set
                {
                    if (value == null) return;
                    float x = (float)value.Get("x").Number;
                    float y = (float)value.Get("y").Number;
                    float z = (float)value.Get("z").Number;
                    camera.backgroundColor = new UnityEngine.Color(x, y, z);
                }
            }
            /// <summary>
            /// Clear flags cross to Lua as the integer value of CameraClearFlags and are cast back
            /// on assignment.
            /// </summary>
            public int ClearFlags
            {
                get => (int)camera.clearFlags;
                set => camera.clearFlags = (CameraClearFlags)value;
            }
        }

        /// <summary>
        /// Exposes the local player through BoneLib's static Player accessors, read afresh on each
        /// access so values follow the current rig after a scene load.
        /// </summary>
        [MoonSharpUserData]
        public class PlayerApi
        {
            private readonly Script script;
            public PlayerApi(Script script) => this.script = script;
            public CameraApi MainCamera
            {
                get
                {
                    // Takes the first Camera found under the controller rig, or nil when there is
                    // none.
                    Camera cam = Player.ControllerRig.gameObject.GetComponentInChildren<Camera>();
                    if (cam == null) return null;
                    return new CameraApi(script, cam);
                }
            }
            public CameraApi SpectatorCamera
            {
                get
                {
                    // Finds the spectator camera by its hierarchy path; the ?. turns a missing
                    // object into nil instead of throwing.
                    Camera cam = GameObject.Find("GameplaySystems [0]/DisabledContainer/Spectator Camera/")?.GetComponentInChildren<Camera>();
                    if (cam == null) return null;
                    return new CameraApi(script, cam);
                }
            }
            public void Revive()
            {
                Player.RigManager.health.Respawn();
            }
            /// <summary>
            /// Ignores the call when the table is nil or there is no rig manager, otherwise moving
            /// the rig to the given x, y, z.
            /// </summary>
            public void Teleport(Table pos)
            {
                if (pos == null || Player.RigManager == null) return;
                float x = (float)pos.Get("x").Number;
                float y = (float)pos.Get("y").Number;
                float z = (float)pos.Get("z").Number;
                Player.RigManager.Teleport(new Vector3(x, y, z), true);
            }

            public ObjectApi RigManager
            {
                get
                {
                    return new ObjectApi(script, Player.RigManager.gameObject);
                }
            }
            public ObjectApi PhysicsRig
            {
                get
                {
                    return new ObjectApi(script, Player.PhysicsRig.gameObject);
                }
            }

            /// <summary>
            /// The getter falls back to 1 when there is no health component.
            /// </summary>
            public float Health
            {
                get
                {
                    if (Player.RigManager.health == null) return 1;
                    return Player.RigManager.health.curr_Health;
                }
                set
                {
                    // A positive value first marks the player alive and respawns, then sets
                    // current health, so Health = 50 revives at 50; zero or a negative value only
                    // writes the number.
                    if(value > 0)
                    {
                        Player.RigManager.health.alive = true;
                        Player.RigManager.health.deathIsImminent = false;
                        Player.RigManager.health.Respawn();
                    }
                    Player.RigManager.health.curr_Health = value;
                }
            }
            public float MaxHealth
            {
                get
                {
                    if (Player.RigManager.health == null) return 1;
                    return Player.RigManager.health.max_Health;
                }
                set
                {
                    Player.RigManager.health.max_Health = value;
                }
            }
            /// <summary>
            /// Hand and body-part getters return nil when the rig does not provide that part.
            /// </summary>
            public ObjectApi RightHand
            {
                get
                {
                    Hand hand = Player.RightHand;
                    if (hand == null) return null;
                    return new ObjectApi(script, hand.gameObject);
                }
            }
            public ObjectApi LeftHand
            {
                get
                {
                    Hand hand = Player.LeftHand;
                    if (hand == null) return null;
                    return new ObjectApi(script, hand.gameObject);
                }
            }
            public ObjectApi Head
            {
                get
                {
                    Transform head = Player.Head;
                    if (head == null) return null;
                    return new ObjectApi(script, head.gameObject);
                }
            }
            public ObjectApi Chest
            {
                get
                {
                    Transform chest = Player.Chest;
                    if (chest == null) return null;
                    return new ObjectApi(script, chest.gameObject);
                }
            }
            public ObjectApi Pelvis
            {
                get
                {
                    Transform pelvis = Player.PhysicsRig.m_pelvis;
                    if (pelvis == null) return null;
                    return new ObjectApi(script, pelvis.gameObject);
                }
            }
            public ObjectApi Feet
            {
                get
                {
                    GameObject feet = Player.PhysicsRig.feet;
                    if (feet == null) return null;
                    return new ObjectApi(script, feet);
                }
            }
            public ObjectApi LeftShoulder
            {
                get
                {
                    Transform shoulder = Player.PhysicsRig.m_shoulderLf;
                    if (shoulder == null) return null;
                    return new ObjectApi(script, shoulder.gameObject);
                }
            }
            public ObjectApi RightShoulder
            {
                get
                {
                    Transform shoulder = Player.PhysicsRig.m_shoulderRt;
                    if (shoulder == null) return null;
                    return new ObjectApi(script, shoulder.gameObject);
                }
            }
            public ObjectApi LeftElbow
            {
                get
                {
                    Transform elbow = Player.PhysicsRig.m_elbowLf;
                    if (elbow == null) return null;
                    return new ObjectApi(script, elbow.gameObject);
                }
            }
            public ObjectApi RightElbow
            {
                get
                {
                    Transform elbow = Player.PhysicsRig.m_elbowRt;
                    if (elbow == null) return null;
                    return new ObjectApi(script, elbow.gameObject);
                }
            }
            public ObjectApi LeftHip
            {
                get
                {
                    Transform hip = Player.PhysicsRig.m_hipLf;
                    if (hip == null) return null;
                    return new ObjectApi(script, hip.gameObject);
                }
            }
            public ObjectApi RightHip
            {
                get
                {
                    Transform hip = Player.PhysicsRig.m_hipRt;
                    if (hip == null) return null;
                    return new ObjectApi(script, hip.gameObject);
                }
            }
            public ObjectApi LeftKnee
            {
                get
                {
                    Transform knee = Player.PhysicsRig.m_kneeLf;
                    if (knee == null) return null;
                    return new ObjectApi(script, knee.gameObject);
                }
            }
            public ObjectApi RightKnee
            {
                get
                {
                    Transform knee = Player.PhysicsRig.m_kneeRt;
                    if (knee == null) return null;
                    return new ObjectApi(script, knee.gameObject);
                }
            }
            public ObjectApi LeftFoot
            {
                get
                {
                    Transform foot = Player.PhysicsRig.m_footLf;
                    if (foot == null) return null;
                    return new ObjectApi(script, foot.gameObject);
                }
            }
            public ObjectApi RightFoot
            {
                get
                {
                    Transform foot = Player.PhysicsRig.m_footRt;
                    if (foot == null) return null;
                    return new ObjectApi(script, foot.gameObject);
                }
            }
            
        }
        /// <summary>
        /// Keyboard and controller queries for Lua; "Down" methods are true only on the frame a
        /// press begins, "Held" methods while it stays pressed.
        /// </summary>
        [MoonSharpUserData]
        public class InputApi
        {
            private readonly Script script;
            public InputApi(Script script) => this.script = script;

            public bool KeyDown(string name)
            {
                var keyboard = Keyboard.current;
                if (keyboard == null) return false;
                // Parsing ignores case, so "space" matches Key.Space; an unknown name returns
                // false instead of raising a Lua error.
                if (!Enum.TryParse<UnityEngine.InputSystem.Key>(name, true, out var key)) return false;
                return keyboard[key].wasPressedThisFrame;
            }

            public bool KeyHeld(string name)
            {
                var keyboard = Keyboard.current;
                if (keyboard == null) return false;
                if (!Enum.TryParse<UnityEngine.InputSystem.Key>(name, true, out var key)) return false;
                return keyboard[key].isPressed;
            }

            /// <summary>
            /// Returns the first key in allKeys order that is held, so when two keys are down only
            /// one name is reported; nil means none.
            /// </summary>
            public string CurrentKey()
            {
                var keyboard = Keyboard.current;
                if (keyboard == null) return null;
                foreach (var key in keyboard.allKeys)
                {
                    if (key.isPressed)
                    {
                        return key.keyCode.ToString();
                    }
                }
                return null;
            }


            /// <summary>
            /// Menu reads the controllers' B button and A reads their A button, each split into
            /// this-frame and held variants.
            /// </summary>
            public bool RightMenuDown() => Player.RightHand != null && Player.RightController.GetBButtonDown();
            public bool RightMenuHeld() => Player.RightController != null && Player.RightController.GetBButton();

            public bool LeftMenuDown() => Player.LeftController != null && Player.LeftController.GetBButtonDown();
            public bool LeftMenuHeld() => Player.LeftController != null && Player.LeftController.GetBButton();

            public bool RightADown() => Player.RightController != null && Player.RightController.GetAButtonDown();
            public bool RightAHeld() => Player.RightController != null && Player.RightController.GetAButton();

            public bool LeftADown() => Player.LeftController != null && Player.LeftController.GetAButtonDown();
            public bool LeftAHeld() => Player.LeftController != null && Player.LeftController.GetAButton();

            public bool RightStickDown() => Player.RightController != null && Player.RightController.GetThumbStickDown();
            public bool LeftStickDown() => Player.LeftController != null && Player.LeftController.GetThumbStickDown();

            /// <summary>
            /// Returns a plain x, y table without the vec metatable, or nil when the controller is
            /// missing.
            /// </summary>
            public Table RightStickAxis()
            {
                if (Player.RightController == null) return null;
                var axis = Player.RightController.GetThumbStickAxis();
                var t = new Table(script);
                t["x"] = axis.x;
                t["y"] = axis.y;
                return t;
            }

            public Table LeftStickAxis()
            {
                if (Player.LeftController == null) return null;
                var axis = Player.LeftController.GetThumbStickAxis();
                var t = new Table(script);
                t["x"] = axis.x;
                t["y"] = axis.y;
                return t;
            }

            /// <summary>
            /// Triggers read the hand's index-button state and trigger axis; the value falls back
            /// to 0 when the controller is missing.
            /// </summary>
            public bool RightTriggerDown() => Player.RightController != null && Player.RightHand._indexButtonDown;
            public bool LeftTriggerDown() => Player.LeftController != null && Player.LeftHand._indexButtonDown;

            public float RightTriggerValue() => Player.RightController != null ? Player.RightHand._indexTriggerAxis : 0f;
            public float LeftTriggerValue() => Player.LeftController != null ? Player.LeftHand._indexTriggerAxis : 0f;
        }
        /// <summary>
        /// Creates visible debug shapes in the scene and returns their objects so scripts can move
        /// or Destroy them later.
        /// </summary>
        [MoonSharpUserData]
        public class DebugApi
        {
            private readonly Script script;

            public DebugApi(Script script) => this.script = script;

            /// <summary>
            /// Each call creates a new GameObject, so lines drawn every frame accumulate until the
            /// script destroys the returned objects.
            /// </summary>
            public ObjectApi DrawLine(Table fromTable, Table toTable, Table color, float alpha = 1.0f, float startWidth = 0.01f, float endWidth = 0.01f)
            {
                Vector3 from = ToVector3(fromTable);
                Vector3 to = ToVector3(toTable);
                UnityEngine.Color col = new UnityEngine.Color((float)color.Get("x").Number, (float)color.Get("y").Number, (float)color.Get("z").Number, alpha);
                GameObject lineObj = new GameObject("DebugLine");
                LineRenderer lr = lineObj.AddComponent<LineRenderer>();
                lr.positionCount = 2;
                // World-space positions mean the two endpoints are used as given, whatever
                // transform the line object has.
                lr.useWorldSpace = true;
                lr.startWidth = startWidth;
                lr.endWidth = endWidth;
                lr.material = new Material(Shader.Find("Sprites/Default"));
                lr.startColor = col;
                lr.endColor = col;
                lr.SetPosition(0, from);
                lr.SetPosition(1, to);
                return new ObjectApi(script, lineObj);
            }

            /// <summary>
            /// Size goes to localScale, so vec(1,1,1) keeps the primitive's default size and
            /// vec(2,1,1) stretches it along x.
            /// </summary>
            public ObjectApi DrawSphere(Table pos, Table size, Table color, float alpha = 1.0f)
            {
                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The collider is disabled so the marker does not collide with anything or get hit
                // by raycast.
                sphere.GetComponent<SphereCollider>().enabled = false;
                sphere.transform.position = ToVector3(pos);
                sphere.transform.localScale = ToVector3(size);
                Renderer r = sphere.GetComponent<Renderer>();
                r.material = new Material(Shader.Find("UI/Default"));
                r.material.color = new UnityEngine.Color((float)color.Get("x").Number, (float)color.Get("y").Number, (float)color.Get("z").Number, alpha);
                return new ObjectApi(script, sphere);
            }
        }

        /// <summary>
        /// Spawns crates by barcode through LabFusion's network spawner and reports the spawned
        /// object back to Lua.
        /// </summary>
        [MoonSharpUserData]
        public class CrateApi
        {
            private readonly Script script;
            public CrateApi(Script script) => this.script = script;

            /// <summary>
            /// Position is a vec table and rotation is Euler angles in degrees; spawnCallback is
            /// optional and ignored unless it is a Lua function.
            /// </summary>
            public void Spawn(string barcode, Table pos, Table rotation, DynValue spawnCallback = null)
            {
                Action<ObjectApi> onSpawned = (obj) =>
                {
                    if (spawnCallback != null && spawnCallback.Type == DataType.Function)
                    {
                        try
                        {
                            script.Call(spawnCallback, obj);
                        }
                        catch (ScriptRuntimeException ex)
                        {
                            MelonLogger.Error(ex.DecoratedMessage);
                        }
                    }
                };
                // Only the crate reference is filled in, built from the barcode string.
                Spawnable spawnable = new Spawnable();
                spawnable.crateRef = new SpawnableCrateReference(barcode);

                NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo()
                {
                    Spawnable = spawnable,
                    Position = ToVector3(pos),
                    Rotation = UnityEngine.Quaternion.Euler(ToVector3(rotation)),
                    SpawnCallback = new System.Action<NetworkAssetSpawner.SpawnCallbackInfo>(info =>
                    {
                        // The spawner callback wraps the spawned object and passes it through
                        // onSpawned, which calls the Lua function and logs its runtime errors.
                        if (onSpawned != null && info.Spawned != null)
                        {
                            script.Call(onSpawned, DynValue.FromObject(script, new ObjectApi(script, info.Spawned)));
                        }
                    })
                });
            }
        }

        /// <summary>
        /// Gives one script access to its own menu page, the one matching its file.
        /// </summary>
        [MoonSharpUserData]
        public class MelonPageApi
        {
            private readonly Script script;
            private readonly Page page;

            public MelonPageApi(Script script, Page page)
            {
                this.script = script;
                this.page = page;
            }

            public void CreateFunction(string name, Table color, DynValue callback)
            {
                // Without a Lua function no button is created, and the call returns silently.
                if (callback == null || callback.Type != DataType.Function) return;
                var col = new UnityEngine.Color((float)color.Get("x").Number, (float)color.Get("y").Number, (float)color.Get("z").Number);
                // The button runs the Lua callback in this script's interpreter when pressed,
                // logging runtime errors instead of passing them to the menu.
                page.CreateFunction(name, col, () =>
                {
                    try
                    {
                        script.Call(callback);
                    }
                    catch(ScriptRuntimeException ex)
                    {
                        MelonLogger.Error(ex.DecoratedMessage);
                    }
                });
            }
        }
    }
}
