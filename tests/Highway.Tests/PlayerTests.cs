using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// The player in a match, from OPEN LOBBY and DEPLOY SQUAD on: movement, camera, skin, weapon
/// view model, HUD and sounds.
public class PlayerTests : SceneTest
{
    private PlayerController pc;
    private PlayerCombat combat;
    private Camera cam;

    // Statics that start at their default value are not reset by EngineTest's type initialisers.
    public override void Dispose()
    {
        NetworkMenu.MutatorIncreasedSpeed = false;
        NetworkMenu.MutatorDisableSurvival = false;
        base.Dispose();
    }

    private void Deploy()
    {
        Key(KeyCode.Space);
        Click("OPEN LOBBY");
        Engine.Step(3);
        Click("DEPLOY SQUAD");
        Engine.Wait(3f);
        pc = Object.FindFirstObjectByType<PlayerController>();
        combat = pc.GetComponent<PlayerCombat>();
        cam = pc.GetComponentInChildren<Camera>();
    }

    private static void Hold(params KeyCode[] keys) { foreach (var k in keys) Input.Press(k); }
    private static void Release(params KeyCode[] keys) { foreach (var k in keys) Input.Release(k); }

    private static Vector3 Flat(Vector3 v) { return new Vector3(v.x, 0f, v.z); }

    /// Settled ground speed while the keys are held, then the keys are let go and the player stops.
    private float Speed(params KeyCode[] keys)
    {
        Hold(keys);
        Engine.Wait(1.5f);
        Vector3 a = Flat(pc.transform.position);
        Engine.Wait(0.5f);
        float speed = Vector3.Distance(a, Flat(pc.transform.position)) / 0.5f;
        Release(keys);
        Engine.Wait(1f);
        return speed;
    }

    private float Moved(float seconds)
    {
        Vector3 a = Flat(pc.transform.position);
        Engine.Wait(seconds);
        return Vector3.Distance(a, Flat(pc.transform.position));
    }

    /// The one-shots of the next frames, in order.
    private static List<AudioSystem.OneShot> Shots(int frames)
    {
        var all = new List<AudioSystem.OneShot>();
        for (int i = 0; i < frames; i++) { Engine.Step(1); all.AddRange(AudioSystem.OneShots); }
        return all;
    }

    private static void Look(float dx, float dy) { Input.SetMouseDelta(new Vector2(dx, dy)); Engine.Step(1); }

    // ---------------- PlayerController ----------------

    [Fact]
    public void MouseLookUsesTheProfileSensitivityAndAimingSlowsIt()
    {
        EconomyManager.Profile.mouseSens = 3f;
        Deploy();
        Look(100f, 0f);
        Assert.Equal(30f, pc.transform.eulerAngles.y, 2);

        Hold(KeyCode.Mouse1);
        Engine.Step(2);
        Assert.True(combat.isADS);
        Look(100f, 0f);
        Assert.Equal(30f + 13.5f, pc.transform.eulerAngles.y, 2);
        Release(KeyCode.Mouse1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void WalkingSpeedFollowsItsRules()
    {
        Deploy();
        Assert.Equal(3f, Speed(KeyCode.W), 1);
        Assert.Equal(3f * 0.75f, Speed(KeyCode.S), 1);
        Assert.Equal(3f * 0.85f, Speed(KeyCode.D), 1);
        Assert.Equal(3f * 0.85f, Speed(KeyCode.W, KeyCode.A), 1);
        Assert.Equal(3f * 0.6f, Speed(KeyCode.W, KeyCode.Mouse1), 1);

        combat.currentHP.Value = 40f;
        Assert.Equal(3f * 0.8f, Speed(KeyCode.W), 1);
        combat.currentHP.Value = 20f;
        Assert.Equal(3f * 0.55f, Speed(KeyCode.W), 1);
        combat.currentHP.Value = 100f;

        combat.currentHunger.Value = 0f;
        Assert.Equal(3f * 0.6f, Speed(KeyCode.W), 1);
        combat.currentHunger.Value = 100f;

        NetworkMenu.MutatorIncreasedSpeed = true;
        Assert.Equal(4.5f, Speed(KeyCode.W), 1);
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void SprintDrainsStaminaUntilExhaustedAndItComesBack()
    {
        Deploy();
        Hold(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1.5f);
        Assert.True(pc.isSprinting);
        Assert.Equal(4.5f, Moved(0.5f) / 0.5f, 1);
        Assert.Equal(100f - 18f * 2f, pc.currentStamina, 0);
        Engine.Wait(4f);
        Assert.True(pc.isStaminaExhausted);
        Assert.False(pc.isSprinting);
        Engine.Wait(1f);
        Assert.Equal(3f, Moved(0.5f) / 0.5f, 1);

        Release(KeyCode.W, KeyCode.LeftShift);
        Engine.Wait(1f);
        Assert.True(pc.isStaminaExhausted);
        Engine.Wait(1.5f);
        Assert.False(pc.isStaminaExhausted);
        Assert.True(pc.currentStamina >= 25f);
    }
}
