/*
 * Covers the failure paths the features rest on. Lua runtime errors in frame hooks, spawn
 * callbacks and menu buttons are each logged under the script's path, and later frames still run.
 * A reload that throws turns into an error notification. Raycasts, menu buttons and key reads give
 * nil, no button or false when they miss or get bad input.
 */
using System.Linq;
using BoneLib.BoneMenu;
using Xunit;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests : ModTest
{
    [Fact]
    public void RuntimeErrorsInCallbacksAreLoggedAndTheGameGoesOn()
    {
        var log = Run(@"n = 0 onUpdate(function() n = n + 1 if n == 1 then local t = nil t.x = 1 end print('frame', n) end)
            crate:Spawn('Box', vec(0, 0, 0), vec(0, 0, 0), function(o) local t = nil t.x = 1 end)
            page:CreateFunction('Broken', vec(1, 1, 1), function() local t = nil t.x = 1 end)", "frames 2", "press Broken");
        // Exactly three errors: the first update, the spawn callback that runs during load, and
        // the button press. Frame 2 still prints, so one failing hook does not unhook it.
        Assert.Equal(3, log.Split("[ERROR] " + UserDataDir).Length - 1);
        Assert.Contains("attempt to index a nil value", log);
        Assert.Contains("[/test.lua] frame\t2", log);
    }

    [Fact]
    public void AReloadThatThrowsSendsAnErrorNotification()
    {
        // Starting with an empty script lets the first load succeed, so the error comes only from
        // the L-key reload.
        Run("");
        Write("test.lua", "raycast(nil, nil, 1)");
        Host.Run("key L");
        Assert.Contains("[NOTIFICATION Error] Lumod: Error reloading lua: ", Log);
    }

    [Fact]
    public void RaycastGivesNilWhenNothingIsHit()
    {
        var log = Run(@"debug:DrawSphere(vec(200, 0, 5), vec(1, 1, 1), vec(1, 0, 0))
            crate:Spawn('Box', vec(200, 0, 20), vec(0, 0, 0))
            print(raycast(vec(200, 0, 0), vec(0, 0, 1), 10), raycast(vec(200, 0, 0), vec(0, 0, -1), 100), raycast(vec(200, 0, 0), vec(0, 1, 0), 100))");
        // The first ray is capped at 10, so it must miss both the debug sphere 5 ahead and the box
        // 20 ahead. The other two rays point away from both.
        Assert.Contains("[/test.lua] nil\tnil\tnil", log);
    }

    [Fact]
    public void CreateFunctionWithoutAFunctionAddsNoButton()
    {
        Run("page:CreateFunction('Nothing', vec(1, 1, 1), nil) page:CreateFunction('Text', vec(1, 1, 1), 'text')");
        var page = Page.Root.Pages.Last(p => p.Name == "_Lumod").Pages.Single(p => p.Name == "/test.lua");
        // Passing nil or a string in place of a function adds no button at all.
        Assert.Empty(page.Functions);
    }

    [Fact]
    public void KeysThatAreNotPressedOrNotKeysReadFalse()
    {
        var log = Run("onUpdate(function() print(input:KeyDown('NoSuchKey'), input:KeyHeld('NoSuchKey'), input:KeyDown('H'), input:CurrentKey()) end)", "key G", "frames");
        // A key pressed for one frame reads as CurrentKey only in that frame, and nil in the next.
        // Names that are not keys read false rather than raising an error.
        Assert.Contains("[/test.lua] false\tfalse\tfalse\tG\n[/test.lua] false\tfalse\tfalse\tnil", log);
    }
}
