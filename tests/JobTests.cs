/*
 * Runs each Lua feature of the mod once through ModTest.Run, which writes test.lua, starts the
 * host and replays host commands such as "key G", "frames 3" or "press Hello", and then returns
 * everything printed. Most checks look for lines a script printed, which carry its "[/test.lua]"
 * prefix. Some tests put targets or a dead player into the shared world before Run. Others read
 * the world, the BoneMenu root page or the player rig after Run, to confirm that a script's change
 * reached the C# side.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

// One test for each job in JOBS.md, in its order.
public class JobTests : ModTest
{
    [Fact]
    public void StartLoadsEveryScriptAndLogsTheBrokenOne()
    {
        Write("broken.lua", "print('never' ..");
        var log = Run("print('good ran')");
        Assert.Contains("[/test.lua] good ran", log);
        // A syntax error is logged as an error under the script's full path inside UserData/Lumod,
        // and its position begins "broken.lua:(1,". The good script still runs, so one bad file
        // does not stop the others from loading.
        Assert.Contains($"[ERROR] [{Path.Combine(UserDataDir, "Lumod", "broken.lua")}]\n", log);
        Assert.Contains("broken.lua:(1,", log);
        // BoneMenu is shared by every test, so earlier hosts may have left "_Lumod" pages behind.
        // Last takes the page this run added, and its subpages are named by each script's path
        // under the folder with a leading slash.
        var pages = Page.Root.Pages.Last(p => p.Name == "_Lumod").Pages.Select(p => p.Name);
        Assert.Equal(new[] { "/broken.lua", "/test.lua" }, pages.OrderBy(n => n));
    }

    [Fact]
    public void PressingLReloadsTheScriptsOnce()
    {
        Run("print('loaded') onUpdate(function() print('tick') end) onFixedUpdate(function() print('step') end)");
        Write("added.lua", "page:CreateFunction('Added', vec(1, 1, 1), function() print('pressed') end)");
        // added.lua is written after the first load, so its button can only exist once the L-key
        // reload has read the folder again.
        Host.Run("key L");
        Host.Run("frames");
        Host.Run("press Added");
        var log = Log;
        Assert.Contains("[NOTIFICATION Success] Lumod: Reloaded Lua scripts", log);
        Assert.Contains("[/added.lua] pressed", log);
        // After the reload, one frame must log exactly one tick and one step. That shows the
        // reload replaced the first run's hooks rather than keeping them beside the new ones.
        var afterReload = log.Substring(log.IndexOf("Reloaded"));
        Assert.Equal(1, afterReload.Split("tick").Length - 1);
        Assert.Equal(1, afterReload.Split("step").Length - 1);
    }

    [Fact]
    public void FrameHooksRunEveryFrameAndEveryStep()
    {
        var log = Run("u, f = 0, 0 onUpdate(function() u = u + 1 end) onFixedUpdate(function() f = f + 1 print(u, f) end)", "frames 3");
        // Over three frames the third fixed step prints u=2 and f=3. Each frame's fixed step
        // therefore runs before its update: frame 1 gives f=1 then u=1, frame 2 gives f=2 then
        // u=2, and frame 3 prints 2 and 3 before u becomes 3.
        Assert.Contains("[/test.lua] 2\t3", log);
    }

    [Fact]
    public void KeyHookGetsTheKeyName()
    {
        Assert.Contains("[/test.lua] key\tG", Run("onKeyDown(function(k) print('key', k) end)", "key G"));
    }

    [Fact]
    public void SceneHookGetsTheSceneName()
    {
        var log = Run(@"onSceneWasLoaded(function(name) print('loaded', name, getScene()) end)
            onKeyDown(function(k) if k == 'B' then loadSceneBarcode('SLZ.Level.Hub') elseif k == 'D' then loadSceneDirect('Direct') end end)",
            "scene Lab", "key B", "key D");
        Assert.Contains("[/test.lua] loaded\tLab\tLab", log);
        Assert.Contains("[/test.lua] loaded\tSLZ.Level.Hub\tSLZ.Level.Hub", log);
        Assert.Contains("[/test.lua] loaded\tDirect\tDirect", log);
    }

    [Fact]
    public void LoggingPrefixesAndMarks()
    {
        // print joins its arguments with tabs and writes nil as "nil", while warn and error go to
        // the logger's warning and error lines.
        var log = Run("print('a', 1, nil) warn('careful') error('broke')");
        Assert.Contains("[/test.lua] a\t1\tnil", log);
        Assert.Contains("[WARNING] careful", log);
        Assert.Contains("[ERROR] broke", log);
    }

    [Fact]
    public void NotifySendsTheNotification()
    {
        // The arguments come as message, title, type and duration, and the logged line puts the
        // title before the message.
        Assert.Contains("[NOTIFICATION Error] Title: message", Run("notify('message', 'Title', _NOTIFY_ERROR, 2)"));
    }

    [Fact]
    public void VectorsHaveTheirOperators()
    {
        var log = Run(@"local a, b = vec(1, 2, 3), vec(1, 1, 1)
            print(tostring(a + b), tostring(a - b), tostring(-a), tostring(a * 2), tostring(2 * a), tostring(a * b), a == vec(1, 2, 3), vec(3, 4, 0):length(), a:dot(b))");
        // a * b multiplies each component: (1,2,3)*(1,1,1) = (1,2,3). The length of (3,4,0) is 5,
        // and a:dot(b) = 1+2+3 = 6.
        Assert.Contains("[/test.lua] (2, 3, 4)\t(0, 1, 2)\t(-1, -2, -3)\t(2, 4, 6)\t(2, 4, 6)\t(1, 2, 3)\ttrue\t5\t6", log);
    }

    [Fact]
    public void RaycastGivesTheNearestHit()
    {
        // Two spheres of radius 0.5 stand on the ray's line at z=20 and z=10; the nearer one must
        // win.
        foreach (var z in new[] { 20f, 10f })
        {
            var target = new GameObject("Target" + z);
            target.AddComponent<SphereCollider>();
            target.transform.position = new Vector3(100f, 0f, z);
        }
        var log = Run("local h = raycast(vec(100, 0, 0), vec(0, 0, 2), 50) print(h.obj.Name, h.distance, tostring(h.point), h.layer, tostring(h.normal))");
        // The direction (0,0,2) is scaled to unit length, so the ray enters the z=10 sphere at 10
        // - 0.5 = 9.5. The hit point is (100,0,9.5), and the normal (0,0,-1) faces back toward the
        // origin.
        Assert.Contains("[/test.lua] Target10\t9.5\t(100, 0, 9.5)\t0\t(0, 0, -1)", log);
    }

    [Fact]
    public void PlayerHealthRevivesAndTeleports()
    {
        // The player starts dead, so the later Revive call is the only thing that can make alive
        // true again.
        Player.RigManager.health.alive = false;
        var log = Run(@"player.MaxHealth = 150 player.Health = 40 print(player.Health, player.MaxHealth)
            player:Teleport(vec(5, 0, 0)) print(player.MainCamera.GameObject.Name, player.SpectatorCamera.GameObject.Name, player.LeftFoot.Name)
            local spectator = player.SpectatorCamera.GameObject spectator.Name = 'Gone' print(player.SpectatorCamera) spectator.Name = 'Spectator Camera'
            player.Health = 0 player:Revive() print(player.Health)");
        Assert.Contains("[/test.lua] 40\t150", log);
        Assert.Contains("[/test.lua] Camera\tSpectator Camera\tFootLf", log);
        // Once the spectator camera's object is renamed, SpectatorCamera gives nil, so the lookup
        // goes by name. The name is then restored, because later tests use the same world.
        Assert.Contains("[/test.lua] nil", log);
        // After Revive, health comes back to the 150 that MaxHealth was set to, not to the 0 it
        // was just given.
        Assert.Contains("[/test.lua] 150", log);
        Assert.True(Player.RigManager.health.alive);
        Assert.Equal(5f, Player.Head.position.x);
    }

    [Fact]
    public void ObjectsReadAndChangeTheWorld()
    {
        var log = Run(@"local s = debug:DrawSphere(vec(0, 0, 0), vec(1, 1, 1), vec(1, 0, 0))
            s.Name = 'Ball' s.Layer = 4 s.Position = vec(1, 2, 3) s.Rotation = vec(0, 90, 0) s.LocalScale = vec(2, 2, 2) s.MatColor = vec(0, 0, 1)
            print(s.Name, s.LayerName, tostring(s.Position), math.floor(s.Forward.x + 0.5), math.floor(s.Right.z + 0.5), tostring(s.LocalScale), tostring(s.MatColor), s.Rigidbody)
            local hand = player.RightHand
            print(hand.Parent.Name, hand.Root.Name, #player.Chest.Children, player.PhysicsRig:FindChild('Chest').Name, player.PhysicsRig:FindChild('Nope'))
            s:Destroy() print(s.Name)");
        // Layer 4 is named "Water". With a yaw of 90, Forward is (1,0,0) and Right is (0,0,-1);
        // the floor of v + 0.5 rounds off float error, giving 1 and -1. A debug sphere has no
        // Rigidbody, so that prints nil.
        Assert.Contains("[/test.lua] Ball\tWater\t(1, 2, 3)\t1\t-1\t(2, 2, 2)\t(0, 0, 1)\tnil", log);
        // The right hand's parent is PhysicsRig and its root is RigManager. FindChild gives nil
        // for a name it cannot find, and the destroyed sphere's Name reads as nil.
        Assert.Contains("[/test.lua] PhysicsRig\tRigManager\t2\tChest\tnil\n[/test.lua] nil", log);
    }

    [Fact]
    public void RigidbodiesMoveAndGo()
    {
        var log = Run(@"crate:Spawn('Box', vec(0, 0, 0), vec(0, 0, 0), function(o)
            local rb = o.Rigidbody rb.isKinematic = true rb.Velocity = vec(1, 2, 3) rb.AngVel = vec(0, 1, 0)
            print(rb.isKinematic, tostring(rb.Velocity), tostring(rb.AngVel)) rb:Destroy() print(o.Rigidbody) end)");
        // Destroying the Rigidbody removes it from the object, so o.Rigidbody then reads nil.
        Assert.Contains("[/test.lua] true\t(1, 2, 3)\t(0, 1, 0)\n[/test.lua] nil", log);
    }

    [Fact]
    public void CamerasChange()
    {
        Run("local c = player.MainCamera c.CullingMask = 5 c.BackgroundColor = vec(0.5, 0, 1) c.ClearFlags = 2 print(c.CullingMask, c.BackgroundColor.z, c.ClearFlags)");
        var camera = Player.ControllerRig.gameObject.GetComponentInChildren<Camera>();
        Assert.Equal(5, camera.cullingMask);
        // BackgroundColor maps x, y and z onto r, g and b, so 0.5 lands in r. ClearFlags 2 is
        // SolidColor.
        Assert.Equal(0.5f, camera.backgroundColor.r);
        Assert.Equal(CameraClearFlags.SolidColor, camera.clearFlags);
    }

    [Fact]
    public void InputReadsKeysAndControllers()
    {
        var log = Run(@"onUpdate(function()
            if input:KeyDown('g') then print('key', input:KeyHeld('G'), input:CurrentKey()) end
            if input:RightMenuDown() then print('menu', input:RightMenuHeld()) end
            if input:LeftADown() then print('a', input:LeftAHeld()) end
            if input:RightStickDown() then print('stick', input:RightStickAxis().x, input:RightStickAxis().y) end
            if input:LeftTriggerDown() then print('trigger', input:LeftTriggerValue()) end end)",
            "key G", "button right b", "button left a", "axis right 0.5 -1", "button right stick", "button left trigger", "frames");
        // All the inputs are set before a single frame. KeyDown('g') matches G in any case, the
        // right b button counts as the menu button, and the left trigger reads a value of 1.
        Assert.Contains("[/test.lua] key\ttrue\tG\n[/test.lua] menu\ttrue\n[/test.lua] a\ttrue\n[/test.lua] stick\t0.5\t-1\n[/test.lua] trigger\t1\n", log);
    }

    [Fact]
    public void DebugDrawsLinesAndSpheres()
    {
        var log = Run(@"local l = debug:DrawLine(vec(0, 0, 0), vec(1, 1, 1), vec(0, 1, 0))
            local s = debug:DrawSphere(vec(0, 0, 7), vec(2, 2, 2), vec(1, 0, 0), 0.5)
            print(l.Name, s.Name, tostring(s.Position), tostring(s.LocalScale), tostring(s.MatColor))");
        // The sphere keeps the "Sphere" name that CreatePrimitive gives, and the line is an object
        // named DebugLine that carries a LineRenderer.
        Assert.Contains("[/test.lua] DebugLine\tSphere\t(0, 0, 7)\t(2, 2, 2)\t(1, 0, 0)", log);
        Assert.NotNull(GameObject.Find("DebugLine").GetComponent<LineRenderer>());
    }

    [Fact]
    public void CrateSpawnsAndCallsBack()
    {
        var log = Run("crate:Spawn('SLZ.Crate.Box', vec(1, 2, 3), vec(0, 90, 0), function(o) print(o.Name, tostring(o.Position), tostring(o.Rotation)) end)");
        // The spawned object is named by the crate's barcode, and it keeps the position and
        // rotation that were passed in.
        Assert.Contains("[/test.lua] SLZ.Crate.Box\t(1, 2, 3)\t(0, 90, 0)", log);
    }

    [Fact]
    public void MenuButtonRunsItsFunction()
    {
        var log = Run("page:CreateFunction('Hello', vec(1, 0, 0), function() print('pressed') end)", "menu", "press Hello");
        // The "menu" command prints the page tree indented, with the script's page holding its
        // button.
        Assert.Contains("    [/test.lua]\n      Hello\n", log);
        Assert.Contains("[/test.lua] pressed", log);
    }

    [Fact]
    public void UtilitiesGiveTimePathsAndTypes()
    {
        long before = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // time() is in Unix milliseconds, so it can be no less than a value read before the run.
        // filepath resolves names under UserData/Lumod, and import gives a .NET type whose static
        // methods Lua can call.
        var log = Run($"print(time() >= {before}, filepath('data.txt'), import('System.Math').Max(3, 7))");
        Assert.Contains($"[/test.lua] true\t{Path.Combine(UserDataDir, "Lumod", "data.txt")}\t7", log);
    }
}
