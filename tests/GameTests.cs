using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// Each test runs the game as the start joins it: the example's scene, Gameplay from its own Start,
// frames of a fixed step. The engine stand-in is static, so the tests stay in one class, which xunit
// never runs in parallel.
public class GameTests : IDisposable
{
    /// <summary>
    /// 1/64 is exact in binary, so adding steps builds times such as 0.5 with no rounding.
    /// </summary>
    const float Step = 1f / 64f;
    /// <summary>
    /// Written as screenshot.png. The backdrop test reads its size as 0.04 x 0.02 units.
    /// </summary>
    const string Png4x2 = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGNocFCAIwZkDgBeGgcBzSxwNQAAAABJRU5ErkJggg==";

    /// <summary>
    /// xunit makes a new instance for each test, so each gets its own scene, and BuildScene resets
    /// the static host first.
    /// </summary>
    readonly Gameplay game = Program.BuildScene();

    static string ScreenshotPath => Path.Combine(Application.dataPath, "../screenshot.png");
    static float ViewWidth => 2f * Camera.main.orthographicSize * Camera.main.aspect;
    /// <summary>
    /// The fill sprite is 1 unit wide, so this is the bar's world width.
    /// </summary>
    float BarWidth => game.fillRenderer.transform.localScale.x * game.fillRenderer.sprite.bounds.size.x;
    static Projectile[] Shots => UnityEngine.Object.FindObjectsOfType<Projectile>();

    /// <summary>
    /// Without this, the next test would find the screenshot at once.
    /// </summary>
    public void Dispose() => File.Delete(ScreenshotPath);

    static void WriteScreenshot() => File.WriteAllBytes(ScreenshotPath, Convert.FromBase64String(Png4x2));

    bool Phase(string name) => game.animators[0].GetBool(Animator.StringToHash(name));

    /// <summary>
    /// Counts steps, so Run(0.1f) runs 7 frames: 6/64 is below 0.1 and 7/64 is not.
    /// </summary>
    static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += Step) Host.Frame(Step);
    }

    /// <summary>Runs frames until done, calling each after every frame; returns the time it took.</summary>
    static float Until(Func<bool> done, Action each = null)
    {
        // The condition is tested before each frame, so one that is already true returns 0 after
        // no frames. Sixty seconds of frames without it fails the test.
        float t = 0f;
        while (!done())
        {
            Assert.True(t < 60f, "timed out");
            Host.Frame(Step);
            t += Step;
            each?.Invoke();
        }
        return t;
    }

    static void Near(float x, float y, Vector3 position)
    {
        Assert.Equal(x, position.x, 0.001);
        Assert.Equal(y, position.y, 0.001);
    }

    [Fact]
    public void BackdropWaitsForTheScreenshotThenCoversTheView()
    {
        // Three seconds with no screenshot: the game has started but shows no backdrop.
        Run(3f);
        Assert.True(Phase("gameStarted"));
        Assert.Null(game.backgroundSpriteRenderer.sprite);

        WriteScreenshot();
        Host.Frame(Step);
        SpriteRenderer backdrop = game.backgroundSpriteRenderer;
        Near(0.04f, 0.02f, backdrop.sprite.bounds.size);
        Assert.Equal(Vector3.zero, backdrop.transform.position);
        // The view is 17.78 x 10 over a 0.04 x 0.02 sprite: the larger ratio is 10 / 0.02.
        Assert.Equal(500f, backdrop.transform.localScale.x, 0.01);
        Assert.Same(game.defaultMaterial, backdrop.material);
    }

    [Fact]
    public void CallRingsUntilTheButtonIsClicked()
    {
        WriteScreenshot();
        Run(game.callPhaseDelay - 0.1f);
        Assert.False(game.callButton.gameObject.activeSelf);
        Until(() => Phase("callPhase"));
        Assert.True(game.callButton.gameObject.activeSelf);
        Assert.Same(game.callSound, game.audioSource.clip);
        Assert.True(game.audioSource.loop && game.audioSource.isPlaying);

        Run(1f);
        game.callButton.onClick.Invoke();
        Run(0.1f);
        Assert.False(game.audioSource.isPlaying);
        Assert.False(game.callButton.gameObject.activeSelf);
    }

    [Fact]
    public void CallEndsByItselfAfterItsDuration()
    {
        WriteScreenshot();
        Until(() => Phase("callPhase"));
        Run(game.callPhaseDuration - 0.1f);
        Assert.True(game.audioSource.isPlaying);
        Run(0.2f);
        Assert.False(game.callButton.gameObject.activeSelf);
        Assert.True(Phase("glitchPhase"));
    }

    [Fact]
    public void GlitchShowsACopyOfTheGlitchMaterialThenRevealsTheBoss()
    {
        WriteScreenshot();
        Until(() => Phase("glitchPhase"));
        SpriteRenderer backdrop = game.backgroundSpriteRenderer;
        bool glitched = false;
        Until(() => Phase("clockWatchPhase"), () =>
        {
            if (backdrop.material == game.defaultMaterial) return;
            glitched = true;
            // A copy, not the glitch asset itself, is on the backdrop while it glitches.
            Assert.NotSame(game.glitchMaterial, backdrop.material);
            Assert.InRange(backdrop.material.GetFloat("_Intensity"), 0.6f, 1f);
            Assert.Same(game.glitchClip, game.audioSource.clip);
            Assert.True(game.audioSource.loop && game.audioSource.isPlaying);
        });
        Assert.True(glitched);
        Assert.Same(game.defaultMaterial, backdrop.material);
        Assert.True(game.bossGlitchObject.activeSelf);
    }

    [Fact]
    public void ShortGlitchPhaseTrimsThePatternAndLeavesTheBossHidden()
    {
        game.glitchPhaseDuration = 1f;
        WriteScreenshot();
        Until(() => Phase("glitchPhase"));
        // One 0.4 glitch, held 0.05 first, and a 0.6 wait; the full sequence takes over 6 s.
        float glitched = 0f;
        // Adds a step for each frame the backdrop is off the default material.
        float took = Until(() => !Phase("glitchPhase"), () => glitched += game.backgroundSpriteRenderer.material == game.defaultMaterial ? 0f : Step);
        Assert.Equal(0.45f, glitched, 0.03);
        Assert.InRange(took, 1f, 1.2f);
        Assert.False(game.bossGlitchObject.activeSelf);
    }

    [Fact]
    public void ClockWatchStandsAtTheBottomRightWhileTheBackdropShakes()
    {
        WriteScreenshot();
        Until(() => Phase("clockWatchPhase"));
        Transform backdrop = game.backgroundSpriteRenderer.transform;
        bool shaken = false;
        Until(() => Phase("firstDialogue"), () => shaken |= !backdrop.localPosition.Equals(Vector3.zero));
        Assert.True(shaken);
        Assert.Equal(Vector3.zero, backdrop.localPosition);
        // The right edge of the view is at 8.89 and the bottom edge at -5.
        Near(ViewWidth / 2f, -5f, game.clockWatchObject.position);
    }

    [Fact]
    public void DialoguePlaysForItsClipsLength()
    {
        WriteScreenshot();
        Until(() => Phase("firstDialogue"));
        Assert.Same(game.bossDialogue, game.dialogueSource.clip);
        Assert.True(game.dialogueSource.isPlaying);
        Assert.Equal(game.bossDialogue.length, Until(() => !Phase("firstDialogue")), 0.05);
    }

    [Fact]
    public void DefenderStrikeMovesTheClockWatchToTheCenter()
    {
        WriteScreenshot();
        Until(() => Phase("defenderPhase"));
        Near(ViewWidth / 2f, -5f, game.clockWatchObject.position);
        Run(0.5f);
        Near(0f, 0f, game.clockWatchObject.position);
    }

    [Fact]
    public void BattleHoldsTheCursorInTheZoneFillsTheBarAndShootsAtTheCursor()
    {
        // A faster clock watch reaches both ends of its bounce sooner.
        game.clockWatchBattleSpeed = 12f;
        WriteScreenshot();
        Until(() => Phase("battlePhase"));
        Assert.False(Cursor.visible);
        Assert.True(game.battleMusicSource.isPlaying);
        Assert.Single(Shots);

        // Screen pixel (0, 0) is world (-8.89, -5), far outside the zone, so the cursor is held on
        // the zone's edge, one radius from its centre.
        Input.mousePosition = Vector3.zero;
        float took = Until(() => Shots.Length == 2);
        Assert.Equal(game.shootInterval, took, 0.02);
        Host.Frame(Step);

        Vector3 zone = game.mouseZone.transform.position;
        float radius = game.mouseZone.transform.localScale.x * game.mouseZone.sprite.bounds.size.x / 2f;
        // The zone's right edge meets the view's right edge.
        Assert.Equal(ViewWidth / 2f - radius, zone.x, 0.001);
        Assert.Equal(radius, (game.cursor.position - zone).magnitude, 0.001);

        Vector3 flown = (Shots.Last().transform.position - game.boss.position).normalized;
        Vector3 aim = (game.cursor.position - game.boss.position).normalized;
        Near(aim.x, aim.y, flown);

        // The bar grows by fillSpeed view widths a second, and took + Step counts the extra frame
        // just run.
        Assert.Equal((took + Step) * game.fillSpeed * ViewWidth, BarWidth, 0.01);
        // The bar's right end stays on the view's right edge as it grows.
        Assert.Equal(ViewWidth / 2f, game.fillRenderer.transform.position.x + BarWidth / 2f, 0.001);

        Transform clock = game.clockWatchObject;
        Until(() => clock.position.y <= -5f);
        Until(() => clock.position.y >= 5f);
        Assert.Equal(0f, clock.position.x);
    }

    [Fact]
    public void HitRollsTheBarBackAndGlitchesTheBackdrop()
    {
        WriteScreenshot();
        Until(() => Phase("battlePhase"));
        float before = BarWidth, after = BarWidth;
        Until(() => after < before, () =>
        {
            before = after;
            after = BarWidth;
        });
        // A hit frame still fills by one step, then subtracts damageRollback, both as fractions of
        // the view width.
        Assert.Equal(before + (game.fillSpeed * Step - game.damageRollback) * ViewWidth, after, 0.001);
        Assert.NotSame(game.defaultMaterial, game.backgroundSpriteRenderer.material);
    }

    [Fact]
    public void HitsKeepTheBarFromGoingBelowEmptyAndChangeNothingAfterTheWin()
    {
        // At 1 unit a second, a shot lives 3 s and covers 3 units from x = -7, far short of the
        // cursor near the right edge, so the bar fills without hits.
        game.projectileSpeed = 1f;
        WriteScreenshot();
        Until(() => Phase("battlePhase"));
        Host.Frame(Step);
        // Right after battle starts the bar is nearly empty, so a hit leaves it at 0, not below.
        game.OnPlayerHit();
        Assert.Equal(0f, BarWidth);

        Until(() => Phase("winPhase"));
        Run(1f);
        game.OnPlayerHit();
        Assert.Equal(ViewWidth, BarWidth, 0.001);
        Assert.Same(game.defaultMaterial, game.backgroundSpriteRenderer.material);
    }

    [Fact]
    public void SecondAttackerAppearsAtHalfTheBarAndBouncesInItsSpawnColumn()
    {
        game.projectileSpeed = 1f;
        game.combatPhase2Speed = 12f;
        WriteScreenshot();
        Until(() => Phase("combatPhase2"));
        Assert.True(Phase("battlePhase"));
        // The attacker appears when the bar reaches half the view width.
        Assert.Equal(ViewWidth / 2f, BarWidth, 0.05);
        Transform attacker = game.combatPhase2Object;
        // -0.3 of the half width: -2.67 units on a 17.78-wide view.
        float column = -0.3f * ViewWidth / 2f;
        Near(column, 5f, attacker.position);

        // Waits for a shot within 1 unit of that column, the attacker's first shot.
        float took = Until(() => Shots.Any(s => Math.Abs(s.transform.position.x - column) < 1f));
        Assert.Equal(game.combatPhase2ShootInterval, took, 0.05);

        // The attacker must keep its column all the way down and back up.
        Until(() => attacker.position.y <= -5f, () => Assert.Equal(column, attacker.position.x, 0.001));
        Until(() => attacker.position.y >= 5f, () => Assert.Equal(column, attacker.position.x, 0.001));
    }

    [Fact]
    public void WinSetsOnePhaseAtATimeBlinksTheBossAwayAndTheExitButtonQuits()
    {
        game.projectileSpeed = 1f;
        // combatPhase2 is left out because it can be set beside battlePhase, as the test above
        // shows. Each other flag here must be the only one set.
        string[] phases = { "gameStarted", "callPhase", "glitchPhase", "clockWatchPhase", "firstDialogue", "defenderPhase", "battlePhase", "winPhase" };
        WriteScreenshot();
        Until(() => Phase("winPhase"), () => Assert.Equal(1, phases.Count(Phase)));
        Assert.False(Phase("combatPhase2"));
        Assert.False(game.battleMusicSource.isPlaying);
        Assert.True(Cursor.visible);

        SpriteRenderer boss = game.bossGlitchObject.GetComponent<SpriteRenderer>();
        bool blinked = false;
        // Records any frame in which the boss's renderer is off before the exit button shows.
        Until(() => game.exitButton.gameObject.activeSelf, () => blinked |= !boss.enabled);
        Assert.True(blinked);
        Assert.False(game.bossGlitchObject.activeSelf);
        Run(3f);
        // Three more seconds reach a shot's 3 s lifetime, so no shot is left.
        Assert.Empty(Shots);
        Assert.False(Application.hasQuit);
        game.exitButton.onClick.Invoke();
        Assert.True(Application.hasQuit);
    }
}
