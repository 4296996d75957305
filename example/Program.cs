// The start: it does the engine's part for Gameplay. It builds the scene in code (sprites are blank
// placeholders, clips silent with a length), runs about 60 frames a second until the game quits,
// plays as a person would and prints what the screen would show.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    /// <summary>
    /// Animator flags the loop polls each frame. Where keeps this order, so a printed line lists
    /// every flag that is set, and battlePhase can appear beside combatPhase2.
    /// </summary>
    static readonly string[] Phases = { "gameStarted", "callPhase", "glitchPhase", "clockWatchPhase", "firstDialogue", "defenderPhase", "battlePhase", "combatPhase2", "winPhase" };

    /// <summary>The scene as the engine would load it, from empty: Gameplay attached, its fields filled.</summary>
    public static Gameplay BuildScene()
    {
        // Reset empties the object and coroutine lists and zeroes Time.time, so each call, one per
        // test, starts a fresh scene. The static screen, cursor and mouse values below are set
        // again because a run changes them.
        Host.Reset();
        // At 1920 x 1080 the aspect is 1.78, so with orthographicSize 5 the view spans 17.78 x 10
        // world units around the camera.
        Screen.width = 1920;
        Screen.height = 1080;
        Cursor.visible = true;
        Input.mousePosition = Vector3.zero;

        Camera cam = new GameObject("Main Camera").AddComponent<Camera>();
        cam.orthographic = true;
        cam.orthographicSize = 5f;
        cam.transform.position = new Vector3(0f, 0f, -10f);

        // A prefab asset stays out of the frame loop; its copies are active.
        GameObject projectile = Placeholder("Projectile", 0f, 0f).gameObject;
        projectile.AddComponent<Projectile>();
        projectile.SetActive(false);

        Gameplay game = new GameObject("Gameplay").AddComponent<Gameplay>();
        game.projectilePrefab = projectile;
        game.backgroundSpriteRenderer = new GameObject("Background").AddComponent<SpriteRenderer>();
        game.backgroundSpriteRenderer.material = new Material { name = "Sprites-Default" };
        game.defaultMaterial = new Material { name = "Default" };
        game.glitchMaterial = new Material { name = "Glitch" };
        // The stub material knows only floats that were set, so this gives the glitch material,
        // and any copy of it, an _Intensity to read.
        game.glitchMaterial.SetFloat("_Intensity", 0f);
        game.animators = new[] { new GameObject("Animator").AddComponent<Animator>() };
        game.fillRenderer = Placeholder("Fill", 0f, 0f);
        game.mouseZone = Placeholder("MouseZone", 0f, 0f);
        game.cursor = Placeholder("Cursor", 0f, 0f).transform;
        // The boss stands at x = -7, inside the view's left edge at -8.89, and shots leave from
        // it.
        game.boss = Placeholder("Boss", -7f, 0f).transform;
        game.bossGlitchObject = Placeholder("BossGlitch", -7f, 0f).gameObject;
        game.bossGlitchObject.SetActive(false);
        game.clockWatchObject = Placeholder("ClockWatch", 0f, 0f).transform;
        game.combatPhase2Object = Placeholder("CombatPhase2", 0f, 5f).transform;
        game.callButton = new GameObject("CallButton").AddComponent<Button>();
        game.exitButton = new GameObject("ExitButton").AddComponent<Button>();

        GameObject audio = new GameObject("Audio");
        // Four sources on one object, each with its own play state. The battle music loops, so it
        // counts as playing past its 60 s length.
        game.battleMusicSource = audio.AddComponent<AudioSource>();
        game.battleMusicSource.clip = Clip("battleMusic", 60f);
        game.battleMusicSource.loop = true;
        game.sfxSource = audio.AddComponent<AudioSource>();
        game.dialogueSource = audio.AddComponent<AudioSource>();
        game.audioSource = audio.AddComponent<AudioSource>();
        // A source playing a clip that does not loop stops counting as playing once this length
        // has passed, and the dialogue phase lasts as long as bossDialogue.
        game.shootSound = Clip("shoot", 0.2f);
        game.bossDialogue = Clip("bossDialogue", 3f);
        game.callSound = Clip("call", 2f);
        game.clockPhrase1 = Clip("clockPhrase1", 1.5f);
        game.clockPhrase2 = Clip("clockPhrase2", 1.5f);
        game.hitSound = Clip("hit", 0.3f);
        game.glitchClip = Clip("glitch", 1f);
        game.combatPhase2StartSound = Clip("combatPhase2Start", 1f);
        game.defenderAppearSound = Clip("defenderAppear", 1f);
        game.defenderStrikeSound = Clip("defenderStrike", 0.5f);
        game.bossScreamSound = Clip("bossScream", 1f);
        game.bossDeathSound = Clip("bossDeath", 1f);
        return game;
    }

    /// <summary>
    /// A 100 x 100 rectangle at 100 pixels per unit gives 1 x 1 unit bounds, so each placeholder's
    /// world width equals its localScale.x, which the bar and zone sums rely on.
    /// </summary>
    static SpriteRenderer Placeholder(string name, float x, float y)
    {
        SpriteRenderer renderer = new GameObject(name).AddComponent<SpriteRenderer>();
        renderer.sprite = Sprite.Create(new Texture2D(100, 100), new Rect(0, 0, 100, 100), new Vector2(0.5f, 0.5f), 100f);
        renderer.transform.position = new Vector3(x, y, 0f);
        return renderer;
    }

    static AudioClip Clip(string name, float seconds)
    {
        // lengthSamples / frequency gives the length back: 0.2 s is 8820 samples at 44100 Hz, read
        // back as 0.2 s. The int cast can only shorten it.
        return AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    }

    public static void Main()
    {
        Gameplay game = BuildScene();
        Animator animator = game.animators[0];
        // dataPath is Game_Data under the working directory, so this resolves to screenshot.png in
        // the working directory itself. The backdrop stays empty until that file exists.
        string screenshot = Path.GetFullPath(Path.Combine(Application.dataPath, "../screenshot.png"));
        if (!File.Exists(screenshot)) Console.WriteLine($"waiting for {screenshot}");

        const float step = 1f / 60f;
        Stopwatch clock = Stopwatch.StartNew();
        string phases = "";
        bool backdropShown = false;
        float callShownAt = -1f, exitShownAt = -1f, nextReport = 0f, lastWidth = 0f;

        for (int frame = 1; !Application.hasQuit; frame++)
        {
            // The mouse moves before the frame, so the game's Update reads this frame's position.
            MoveMouse(game);
            Host.Frame(step);

            string now = string.Join(", ", Phases.Where(p => animator.GetBool(Animator.StringToHash(p))));
            if (now != phases) Console.WriteLine($"{Time.time,5:F1}s phase: {now}");
            phases = now;

            if (!backdropShown && game.backgroundSpriteRenderer.sprite != null)
            {
                Vector3 size = game.backgroundSpriteRenderer.sprite.bounds.size;
                // Multiplying by 100 turns units back into pixels: the 4 x 2 test image gives 0.04
                // x 0.02 bounds.
                Console.WriteLine($"{Time.time,5:F1}s backdrop: screenshot.png, {size.x * 100:F0}x{size.y * 100:F0} px, scaled {game.backgroundSpriteRenderer.transform.localScale.x:F2}");
                backdropShown = true;
            }

            Click(game.callButton, "call", 1.5f, ref callShownAt);
            Click(game.exitButton, "exit", 2f, ref exitShownAt);

            // The fill placeholder is 1 unit wide, so this is its scale in world units. Any drop
            // between frames is a hit rolling the bar back.
            float width = game.fillRenderer.transform.localScale.x * game.fillRenderer.sprite.bounds.size.x;
            if (width < lastWidth) Console.WriteLine($"{Time.time,5:F1}s hit: the bar drops to {width:F2}");
            lastWidth = width;
            if (animator.GetBool(Animator.StringToHash("battlePhase")) && Time.time >= nextReport)
            {
                Console.WriteLine($"{Time.time,5:F1}s bar {width:F2} of {2f * Camera.main.orthographicSize * Camera.main.aspect:F2} wide, cursor {game.cursor.position}, shots in flight {UnityEngine.Object.FindObjectsOfType<Projectile>().Length}");
                nextReport = Time.time + 1f;
            }

            // Paces to real time: frame 60 is due at 1000 ms, so with 990 ms gone it sleeps 10.
            // When it is behind it does not sleep, and the next frames run back to back until
            // caught up.
            int wait = (int)(frame * step * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }

        Console.WriteLine($"{Time.time,5:F1}s the game quit");
    }

    /// <summary>Circles the mouse around the zone, now inside it, now out past its edge, and holds it still at times.</summary>
    static void MoveMouse(Gameplay game)
    {
        // In the first half of each 4 s cycle the mouse stays where it was.
        if (Time.time % 4f < 2f) return;
        float pixelsPerUnit = Screen.height / (2f * Camera.main.orthographicSize);
        Vector3 zone = game.mouseZone.transform.position;
        // Half the zone's width times a factor from 0.5 to 1.5, so the path runs from half-way
        // inside the zone out to half a radius beyond its edge.
        float radius = game.mouseZone.transform.localScale.x * game.mouseZone.sprite.bounds.size.x / 2f * (0.5f + MathF.Abs(MathF.Sin(Time.time * 0.7f)));
        float x = zone.x + radius * MathF.Cos(Time.time * 2f);
        float y = zone.y + radius * MathF.Sin(Time.time * 2f);
        // World to screen about the centre at 108 px per unit: x = 1 unit lands at 960 + 108 =
        // 1068 px.
        Input.mousePosition = new Vector3(Screen.width / 2f + x * pixelsPerUnit, Screen.height / 2f + y * pixelsPerUnit, 0f);
    }

    /// <summary>Clicks the button a moment after it shows.</summary>
    static void Click(Button button, string name, float delay, ref float shownAt)
    {
        // While hidden, the showing is forgotten, so the delay starts over the next time the
        // button shows.
        if (!button.gameObject.activeSelf)
        {
            shownAt = -1f;
        }
        else if (shownAt < 0f)
        {
            shownAt = Time.time;
            Console.WriteLine($"{Time.time,5:F1}s the {name} button shows");
        }
        else if (Time.time >= shownAt + delay)
        {
            Console.WriteLine($"{Time.time,5:F1}s clicks the {name} button");
            button.onClick.Invoke();
            // MaxValue keeps it from clicking again while the button stays shown.
            shownAt = float.MaxValue;
        }
    }
}
