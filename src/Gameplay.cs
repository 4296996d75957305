/*
 * Runs a scripted sequence of scene phases as one chain of coroutines, then a timed survival
 * battle that ends in a win screen. FlowRoutine awaits each phase coroutine in turn: background
 * load, call, glitch, clock watch, dialogue, defender and battle. Every phase sets one Animator
 * bool through SetPhase. During the battle, Update raises a shared progress value from 0 to 1
 * every frame and OnPlayerHit lowers it. Progress drives the fill bar, starts a second shooter at
 * 0.5 and calls Win at 1. Projectiles aim at a cursor that stays inside a circular zone, and most
 * positions come from the main camera's view, read once in Start.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.IO;

public class Gameplay : MonoBehaviour
{
    /// <summary>
    /// Set in Awake with no check, so if several instances exist, the last one to wake replaces the
    /// others.
    /// </summary>
    public static Gameplay Instance;

    [Header("Audio")]
    public AudioSource battleMusicSource;
    /// <summary>
    /// Plays one-shot effects, so several shots and stingers can overlap without cutting each other
    /// off.
    /// </summary>
    public AudioSource sfxSource;
    public AudioSource dialogueSource;
    public AudioClip shootSound;
    public AudioClip bossDialogue;
    public AudioClip callSound;
    public AudioClip clockPhrase1;
    public AudioClip clockPhrase2;
    public AudioClip hitSound;


    // ---------------------- Animation parameters -------------------------

    private static readonly int GameStarted = Animator.StringToHash("gameStarted");
    private static readonly int FirstDialogue = Animator.StringToHash("firstDialogue");
    private static readonly int BattlePhase = Animator.StringToHash("battlePhase");
    private static readonly int GlitchPhase = Animator.StringToHash("glitchPhase");
    private static readonly int CallPhase = Animator.StringToHash("callPhase");
    private static readonly int ClockWatchPhase = Animator.StringToHash("clockWatchPhase");
    private static readonly int DefenderPhase = Animator.StringToHash("defenderPhase");
    private static readonly int CombatPhase2 = Animator.StringToHash("combatPhase2");
    private static readonly int WinPhase = Animator.StringToHash("winPhase");

    [Header("Background")]
    public SpriteRenderer backgroundSpriteRenderer;


    [Header("Materials")]
    public Material defaultMaterial;
    public Material glitchMaterial;


    /// <summary>
    /// The audioSource below plays looping clips: the call ring and the glitch loop. Glitch stops
    /// whatever this source is playing before it starts its own clip.
    /// </summary>
    [Header("Audio")]
    public AudioSource audioSource;
    public AudioClip glitchClip;

    /// <summary>
    /// Every animator in this array gets the same phase bools from SetPhase and
    /// SetCombatPhase2Active; null entries are skipped.
    /// </summary>
    [Header("Animator")]
    public Animator[] animators;

    [Header("Fill")]

    public SpriteRenderer fillRenderer;
    /// <summary>
    /// Progress gained per second of battle; at 0.25 and with no hits the bar fills in 4 seconds
    /// and phase 2 begins after 2.
    /// </summary>
    public float fillSpeed = 0.25f;

    [Header("Boss")]
    public Transform boss;
    public GameObject projectilePrefab;
    [Header("Combat")]
    public float shootInterval = 0.5f;
    /// <summary>
    /// Speed given to both the boss's and the phase 2 object's projectiles through Projectile.Init.
    /// </summary>
    public float projectileSpeed = 12f;
    /// <summary>
    /// Progress lost per hit; at 0.1, a player at 0.35 drops to 0.25, and any value below 0.1
    /// clamps to 0.
    /// </summary>
    public float damageRollback = 0.1f;

    [Header("Combat Phase 2")]
    public Transform combatPhase2Object;
    public AudioClip combatPhase2StartSound;
    public float combatPhase2Speed = 2f;
    public float combatPhase2ShootInterval = 0.5f;
    [Header("Defender Phase")]
    public AudioClip defenderAppearSound;
    public AudioClip defenderStrikeSound;
    public AudioClip bossScreamSound;
    public float defenderPhaseDelayAfterAppear = 0.2f;
    public float defenderPhaseDelayAfterStrike = 0.2f;

    [Header("Mouse")]
    public Transform cursor;
    /// <summary>
    /// The visible circle that bounds the cursor; its size and position are set in SetupMouseZone.
    /// </summary>
    public SpriteRenderer mouseZone;
    [Header("Call Phase")]
    public Button callButton;
    public float callPhaseDelay = 5f;
    public float callPhaseDuration = 5f;
    [Header("ClockWatch Phase")]
    public Transform clockWatchObject;
    /// <summary>
    /// Extra hold after the second clock phrase; 0 skips it.
    /// </summary>
    public float clockWatchPhaseDelay = 0f;
    public float clockWatchPhaseDuration = 0f;
    public float clockWatchBattleSpeed = 2f;

    [Header("Glitch Phase")]
    public GameObject bossGlitchObject;
    public float glitchPhaseDelay = 0f;
    public float glitchPhaseDuration = 0f;
    [Header("Dialogue Phase")]
    public float dialoguePhaseDelay = 4f;
    public float dialoguePhaseDuration = 0f;
    [Header("Battle Phase")]
    public float battleStartDelay = 2f;
    [Header("Win Phase")]
    public AudioClip bossDeathSound;
    public Button exitButton;
    public float bossDeathBlinkDuration = 1f;
    public float bossDeathBlinkInterval = 0.1f;

    [Header("Flow")]
    public bool startAutomatically = true;

    /// <summary>
    /// Battle progress in [0,1]. Update and OnPlayerHit clamp it after every change.
    /// </summary>
    float progress = 0f;
    /// <summary>
    /// True only while the battle runs. Several things depend on it: the shot loop in FlowRoutine,
    /// the progress update in Update and the phase 2 guard.
    /// </summary>
    bool isFilling = false;
    bool isComplete = false;

    /// <summary>
    /// Main camera, cached in Start. All screen-size math assumes an orthographic camera.
    /// </summary>
    Camera cam;
    float screenWidth;
    float screenHeight;

    /// <summary>
    /// Cursor zone in world units, set by SetupMouseZone and read by GetClampedMouseWorld.
    /// </summary>
    Vector3 zoneCenter;
    float zoneRadius;
    /// <summary>
    /// Turns on per-frame cursor following; it stays false until the battle starts.
    /// </summary>
    bool zoneActive = false;
    /// <summary>
    /// Set by the call button's listener and reset at the start of RunCallPhase.
    /// </summary>
    bool callPressed = false;
    /// <summary>
    /// Either -1 (moving down) or +1 (moving up); UpdateClockWatchBattleMovement flips it at the
    /// view edges.
    /// </summary>
    float clockWatchBattleDirection = -1f;
    /// <summary>
    /// While true, Update pins the clock watch object to clockWatchTargetPosition every frame,
    /// overriding any other movement.
    /// </summary>
    bool lockClockWatchObject = false;
    Vector3 clockWatchTargetPosition;
    /// <summary>
    /// Allows the clock watch object's vertical sweep in Update. RunClockWatchPhase sets it false
    /// and FlowRoutine sets it true when the battle starts.
    /// </summary>
    bool clockWatchBattleEnabled = false;
    float combatPhase2Direction = -1f;
    /// <summary>
    /// Becomes true once per battle, in StartCombatPhase2; nothing in this class sets it back to
    /// false.
    /// </summary>
    bool combatPhase2Active = false;

    void Awake()
    {
        Instance = this;
    }

    /// <summary>
    /// Runs after every Awake, so Instance is already set before any phase begins.
    /// </summary>
    void Start()
    {
        cam = Camera.main;

        // Full view height and width in world units for an orthographic camera. For example,
        // orthographicSize 5 with a 16:9 aspect gives a height of 10 and a width of about 17.78.
        screenHeight = cam.orthographicSize * 2f;
        screenWidth = screenHeight * cam.aspect;

        // Both setup calls read screenWidth and screenHeight, so they must come after the two
        // lines above.
        SetupFill();
        SetupMouseZone();
        // The zone and cursor are laid out now but stay hidden until the battle turns them on.
        mouseZone.gameObject.SetActive(false);

        cursor.gameObject.SetActive(false);
        if (callButton != null) callButton.gameObject.SetActive(false);
        Cursor.visible = true;
        if (callButton != null)
        {
            // Only records the click. RunCallPhase polls this flag to end its wait early.
            callButton.onClick.AddListener(() => { callPressed = true; });
        }
        if (exitButton != null)
        {
            exitButton.gameObject.SetActive(false);
            exitButton.onClick.AddListener(CloseGame);
        }

        // If this is false, nothing in this class starts the flow, and the scene stays in its
        // initial state.
        if (startAutomatically)
        {
            StartCoroutine(FlowRoutine());
        }
    }

    /// <summary>
    /// Each yield return StartCoroutine waits for that phase to finish, so the phases run strictly
    /// in order with the configured delays between them.
    /// </summary>
    IEnumerator FlowRoutine()
    {
        SetPhase(GameStarted); // game start background

        // Blocks until the background image file exists on disk, so every later phase waits on it.
        yield return StartCoroutine(RunGamePhase());
        yield return new WaitForSeconds(callPhaseDelay);
        yield return StartCoroutine(RunCallPhase());
        if (callButton != null) callButton.gameObject.SetActive(false);

        yield return new WaitForSeconds(glitchPhaseDelay);
        yield return StartCoroutine(RunGlitchPhase());

        yield return new WaitForSeconds(clockWatchPhaseDelay);
        yield return StartCoroutine(RunClockWatchPhase());

        yield return new WaitForSeconds(dialoguePhaseDelay);
        yield return StartCoroutine(RunDialoguePhase());
        yield return StartCoroutine(RunDefenderPhase());

        yield return new WaitForSeconds(battleStartDelay);
        // The system cursor is hidden because the cursor transform, clamped to the zone, stands in
        // for it during the battle.
        Cursor.visible = false;

        // start battle
        isFilling = true;
        // Update gains and checks progress only while isFilling is true and isComplete is false.
        isComplete = false;

        SetPhase(BattlePhase);

        mouseZone.gameObject.SetActive(true);
        cursor.gameObject.SetActive(true);
        zoneActive = true;

        // Move clockwatch to top center for battle
        if (clockWatchObject != null && cam != null)
        {
            // Places the clock watch at the top edge and camera centre before its sweep starts.
            // The sweep's first direction of -1 then carries it downward.
            Vector3 topCenter;
            if (cam.orthographic)
            {
                // For an orthographic camera, the top edge sits orthographicSize above the camera
                // centre.
                float h = cam.orthographicSize;
                topCenter = new Vector3(cam.transform.position.x, cam.transform.position.y + h, clockWatchObject.position.z);
            }
            else
            {
                // For a perspective camera, the viewport point must be projected at the object's
                // own distance from the camera to land in its plane.
                float depth = Mathf.Abs(clockWatchObject.position.z - cam.transform.position.z);
                Vector3 top = cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, depth));
                topCenter = new Vector3(top.x, top.y, clockWatchObject.position.z);
            }
            clockWatchObject.position = topCenter;
            clockWatchTargetPosition = topCenter;
        }

        clockWatchBattleEnabled = true;
        clockWatchBattleDirection = -1f;
        if (battleMusicSource != null) battleMusicSource.Play();

        combatPhase2Active = false;
        combatPhase2Direction = -1f;

        // Fires one shot at once, then one after every shootInterval.
        Shoot();

        // Checked only after each wait, so after Win the loop exits at the next interval; Shoot's
        // own guard stops that final shot.
        while (isFilling)
        {
            yield return new WaitForSeconds(shootInterval);
            Shoot();
        }
    }

    /// <summary>
    /// Spawns one projectile at the boss, aimed at the clamped cursor position rather than the raw
    /// mouse.
    /// </summary>
    void Shoot()
    {
        if (!isFilling) return;

        if (boss == null || projectilePrefab == null)
        {
            return;
        }

        Vector3 target = GetClampedMouseWorld();

        // Normalised so the projectile's speed depends only on projectileSpeed, not on its
        // distance to the target.
        Vector3 dir = (target - boss.position).normalized;

        GameObject proj = Instantiate(
            projectilePrefab,
            boss.position,
            Quaternion.identity
        );

        // A prefab without a Projectile component still spawns but is never given a direction.
        Projectile p = proj.GetComponent<Projectile>();

        if (p != null)
        {
            p.Init(dir, projectileSpeed);
        }

        if (sfxSource != null && shootSound != null) sfxSource.PlayOneShot(shootSound);
    }

    /// <summary>
    /// Sizes the zone to one sixth of the view height and puts it against the right edge. With a
    /// height of 10 and a width of 17.78, the radius is about 1.67 and the centre is x ≈ 8.89 −
    /// 1.67 = 7.22, y = 0.
    /// </summary>
    void SetupMouseZone()
    {
        zoneRadius = screenHeight / 6f;

        // The centre is measured from the world origin, not from the camera position.
        zoneCenter = new Vector3(
            screenWidth / 2f - zoneRadius,
            0,
            0
        );

        Bounds b = mouseZone.sprite.bounds;
        // Scale that makes the sprite's width equal the zone's diameter; the same factor on y
        // keeps the sprite's proportions.
        float s = zoneRadius * 2f / b.size.x;

        mouseZone.transform.localScale = new Vector3(s, s, 1);
        mouseZone.transform.position = zoneCenter;
    }

    void UpdateCursor()
    {
        cursor.position = GetClampedMouseWorld();
    }

    /// <summary>
    /// Also used as the aim point by both shooters, so the shots follow where the cursor is drawn.
    /// </summary>
    public Vector3 GetClampedMouseWorld()
    {
        Vector3 m = Input.mousePosition;
        // ScreenToWorldPoint needs a distance from the camera; 10 units is used for every mouse
        // sample.
        m.z = 10f;
        Vector3 worldMouse = cam.ScreenToWorldPoint(m);

        Vector3 offset = worldMouse - zoneCenter;

        // Points outside the circle are pulled back to its edge along the same direction. For
        // example, an offset of (3,0) with radius 1.67 becomes (1.67,0).
        if (offset.magnitude > zoneRadius)
        {
            offset = offset.normalized * zoneRadius;
        }

        Vector3 pos = zoneCenter + offset;

        // Keeps the result within the top and bottom edges of the view.
        float screenMaxYClamp = screenHeight / 2f;
        float screenMinYClamp = -screenHeight / 2f;

        pos.y = Mathf.Clamp(pos.y, screenMinYClamp, screenMaxYClamp);

        return pos;
    }

    /// <summary>
    /// Per-frame order: cursor, then the clock watch pin, then the two sweeps, then progress. A
    /// pinned object can still be moved by the sweep in the same frame if both flags are on.
    /// </summary>
    void Update()
    {
        if (zoneActive)
        {
            UpdateCursor();
        }

        if (lockClockWatchObject && clockWatchObject != null)
        {
            clockWatchObject.position = clockWatchTargetPosition;
        }

        if (clockWatchBattleEnabled && clockWatchObject != null && isFilling && !isComplete)
        {
            UpdateClockWatchBattleMovement();
        }

        if (combatPhase2Active && combatPhase2Object != null && isFilling && !isComplete)
        {
            UpdateCombatPhase2Movement();
        }

        // Everything below runs only during an active, unfinished battle.
        if (!isFilling || isComplete) return;

        progress += fillSpeed * Time.deltaTime;
        progress = Mathf.Clamp01(progress);

        ApplyProgress(progress);

        // Phase 2 starts the first frame progress reaches half; StartCombatPhase2 ignores repeated
        // calls.
        if (!combatPhase2Active && progress >= 0.5f)
        {
            StartCombatPhase2();
        }

        // Reaching 1 ends the battle in the same frame. Win sets isComplete, so this block does
        // not run again.
        if (progress >= 1f)
        {
            Win();
        }
    }

    /// <summary>
    /// Public entry point for a hit on the player. It only checks isComplete, so a hit before the
    /// battle still starts a glitch, and progress stays clamped at 0.
    /// </summary>
    public void OnPlayerHit()
    {
        if (isComplete) return;

        // откат
        progress -= damageRollback;
        progress = Mathf.Clamp01(progress);

        ApplyProgress(progress);

        // Mirrors the check in Update. A hit can only lower progress, so this branch matters only
        // when phase 2 has not started yet.
        if (!combatPhase2Active && progress >= 0.5f)
        {
            StartCombatPhase2();
        }

        // Briefly glitches the background as feedback for the hit.
        StartCoroutine(Glitch(0.3f));
    }

    /// <summary>
    /// Setting isComplete stops Update's progress logic and both sweeps, and isFilling ends the
    /// shot loops.
    /// </summary>
    void Win()
    {
        isComplete = true;
        isFilling = false;

        // SetPhase also clears the combatPhase2 bool on every animator.
        SetPhase(WinPhase);

        if (battleMusicSource != null) battleMusicSource.Stop();
        
        Cursor.visible = true;
        StartCoroutine(PlayBossDeathAndHide());
    }

    IEnumerator RunGamePhase()
    {
        yield return StartCoroutine(LoadScreenshot());
    }

    /// <summary>
    /// Shows the call button and loops the ring sound until it is clicked or callPhaseDuration
    /// seconds pass, whichever comes first.
    /// </summary>
    IEnumerator RunCallPhase()
    {
        SetPhase(CallPhase);

     
        if (callButton != null)
        {
            callButton.gameObject.SetActive(true);
        }

        if (callSound != null && audioSource != null)
        {
            audioSource.clip = callSound;
            audioSource.loop = true;
            audioSource.Play();
        }

        // Cleared here so a click made before this phase cannot end it early.
        callPressed = false;
        float timer = 0f;
        // ожидаем нажатия кнопки или истечения времени
        while (timer < callPhaseDuration && !callPressed)
        {
            // Time is counted per frame with deltaTime, so the timeout follows scaled game time.
            timer += Time.deltaTime;
            yield return null;
        }

        // Stops the ring whether the phase ended by click or by timeout.
        if (audioSource != null)
        {
            audioSource.Stop();
        }
    }

    /// <summary>
    /// With a positive duration, plays a fixed schedule: glitch 0.4, pause 1.2, glitch 0.8, pause
    /// 1.5, then show the boss object and glitch 2. Each step is cut to the time that is left.
    /// </summary>
    IEnumerator RunGlitchPhase()
    {
        SetPhase(GlitchPhase);

        if (bossGlitchObject != null)
        {
            bossGlitchObject.SetActive(false);
        }

        // With a duration of 3, the steps take 0.4, 1.2 and 0.8, then a 0.6 pause brings elapsed
        // to 3. The last step never runs, so the boss object is not shown.
        if (glitchPhaseDuration > 0)
        {
            float elapsed = 0f;

            if (elapsed < glitchPhaseDuration)
            {
                float d = Mathf.Min(0.4f, glitchPhaseDuration - elapsed);
                // Yielding the IEnumerator runs Glitch as a nested coroutine and waits for it to
                // end. Glitch adds its own 0.05 s lead-in on top of d.
                yield return Glitch(d);
                elapsed += d;
            }

            if (elapsed < glitchPhaseDuration)
            {
                float d = Mathf.Min(1.2f, glitchPhaseDuration - elapsed);
                yield return new WaitForSeconds(d);
                elapsed += d;
            }

            if (elapsed < glitchPhaseDuration)
            {
                float d = Mathf.Min(0.8f, glitchPhaseDuration - elapsed);
                yield return Glitch(d);
                elapsed += d;
            }

            if (elapsed < glitchPhaseDuration)
            {
                float d = Mathf.Min(1.5f, glitchPhaseDuration - elapsed);
                yield return new WaitForSeconds(d);
                elapsed += d;
            }

            if (elapsed < glitchPhaseDuration)
            {
                if (bossGlitchObject != null) bossGlitchObject.SetActive(true);
                float d = Mathf.Min(2f, glitchPhaseDuration - elapsed);
                yield return Glitch(d);
                elapsed += d;
            }
        }
        else
        {
            // A duration of 0 or less uses RunSequence instead: the full schedule with no time
            // cap.
            if (bossGlitchObject != null) bossGlitchObject.SetActive(false);
            yield return StartCoroutine(RunSequence());
        }
    }

    /// <summary>
    /// Same timings as the capped schedule in RunGlitchPhase, after a 0.1 s lead-in. It always ends
    /// with the boss object shown.
    /// </summary>
    IEnumerator RunSequence()
    {
        yield return new WaitForSeconds(0.1f);

        yield return Glitch(0.4f);

        yield return new WaitForSeconds(1.2f);

        yield return Glitch(0.8f);

        yield return new WaitForSeconds(1.5f);

        if (bossGlitchObject != null) bossGlitchObject.SetActive(true);

        yield return Glitch(2f);
    }

    /// <summary>
    /// Disables the battle sweep, plays the first phrase, snaps the clock watch to the bottom-right
    /// corner with a hit and a shake, plays the second phrase, then releases the pin.
    /// </summary>
    IEnumerator RunClockWatchPhase()
    {
        SetPhase(ClockWatchPhase);

        clockWatchBattleEnabled = false;

        if (dialogueSource != null && clockPhrase1 != null)
        {
            dialogueSource.clip = clockPhrase1;
            dialogueSource.Play();
            // The wait uses the clip's length, so the next step follows the end of the phrase.
            yield return new WaitForSeconds(clockPhrase1.length);
        }

        yield return new WaitForSeconds(0.3f);

        // Both branches place the object at the bottom-right corner of the view, and
        // lockClockWatchObject pins it there every frame until the phase ends.
        if (clockWatchObject != null && cam != null)
        {
            Vector3 bottomRight;
            if (cam.orthographic)
            {
                float h = cam.orthographicSize;
                float w = h * cam.aspect;
                bottomRight = new Vector3(
                    cam.transform.position.x + w,
                    cam.transform.position.y - h,
                    clockWatchObject.position.z
                );
            }
            else
            {
                float depth = Mathf.Abs(clockWatchObject.position.z - cam.transform.position.z);
                Vector3 br = cam.ViewportToWorldPoint(new Vector3(1f, 0f, depth));
                bottomRight = new Vector3(br.x, br.y, clockWatchObject.position.z);
            }
            clockWatchTargetPosition = bottomRight;
            lockClockWatchObject = true;
            clockWatchObject.position = bottomRight;
        }

        // The shake and the hit sound need both hitSound and sfxSource; the shake also needs a
        // background renderer.
        if (hitSound != null && sfxSource != null)
        {
            if (backgroundSpriteRenderer != null)
            {
                // Started without waiting, so the shake runs alongside the pause that follows.
                StartCoroutine(ShakeBackground(0.25f, 0.1f));
            }
            sfxSource.PlayOneShot(hitSound);
        }

        yield return new WaitForSeconds(0.3f);

        if (dialogueSource != null && clockPhrase2 != null)
        {
            dialogueSource.clip = clockPhrase2;
            dialogueSource.Play();
            yield return new WaitForSeconds(clockPhrase2.length);
        }

        if (clockWatchPhaseDuration > 0)
        {
            yield return new WaitForSeconds(clockWatchPhaseDuration);
        }

        // Releasing the pin leaves the object where it is until the defender phase or the battle
        // moves it.
        lockClockWatchObject = false;
    }

    /// <summary>
    /// Waits for dialoguePhaseDuration if it is positive, otherwise for the clip's length. If both
    /// are missing, it returns at once.
    /// </summary>
    IEnumerator RunDialoguePhase()
    {
        SetPhase(FirstDialogue);

        if (dialogueSource != null && bossDialogue != null)
        {
            dialogueSource.clip = bossDialogue;
            dialogueSource.Play();
        }

        if (dialoguePhaseDuration > 0f)
        {
            yield return new WaitForSeconds(dialoguePhaseDuration);
        }
        else if (bossDialogue != null)
        {
            yield return new WaitForSeconds(bossDialogue.length);
        }
    }

    /// <summary>
    /// Plays the appear, strike and scream cues with their configured gaps. Only on the strike, and
    /// only when a strike sound and sfxSource exist, does it move the clock watch to the view
    /// centre.
    /// </summary>
    IEnumerator RunDefenderPhase()
    {
        SetPhase(DefenderPhase);

        if (defenderAppearSound != null && sfxSource != null)
        {
            sfxSource.PlayOneShot(defenderAppearSound);
        }

        if (defenderPhaseDelayAfterAppear > 0f)
        {
            yield return new WaitForSeconds(defenderPhaseDelayAfterAppear);
        }

        if (defenderStrikeSound != null && sfxSource != null)
        {
            sfxSource.PlayOneShot(defenderStrikeSound);

            if (clockWatchObject != null && cam != null)
            {
                // Fixed 0.2 s gap between the strike sound and the jump to the centre.
                yield return new WaitForSeconds(0.2f);

                if (cam.orthographic)
                {
                    Vector3 center = new Vector3(
                        cam.transform.position.x,
                        cam.transform.position.y,
                        clockWatchObject.position.z
                    );

                    clockWatchObject.position = center;
                }
                else
                {
                    float depth = Mathf.Abs(clockWatchObject.position.z - cam.transform.position.z);
                    // The viewport point (0.5,0.5) projected at the object's depth is the view
                    // centre in its plane.
                    Vector3 center = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, depth));

                    clockWatchObject.position = new Vector3(center.x, center.y, clockWatchObject.position.z);
                }
            }
        }

        if (defenderPhaseDelayAfterStrike > 0f)
        {
            yield return new WaitForSeconds(defenderPhaseDelayAfterStrike);
        }

        if (bossScreamSound != null && sfxSource != null)
        {
            sfxSource.PlayOneShot(bossScreamSound);
        }
    }

    /// <summary>
    /// Moves the clock watch up and down between the top and bottom view edges at
    /// clockWatchBattleSpeed, with x held at the camera centre. With speed 2 and a view height of
    /// 10, each full pass takes 5 s.
    /// </summary>
    void UpdateClockWatchBattleMovement()
    {
        if (clockWatchObject == null || cam == null) return;

        float depth = Mathf.Abs(clockWatchObject.position.z - cam.transform.position.z);

        Vector3 top;
        Vector3 bottom;

        if (cam.orthographic)
        {
            float h = cam.orthographicSize;

            top = new Vector3(
                cam.transform.position.x,
                cam.transform.position.y + h,
                clockWatchObject.position.z
            );

            bottom = new Vector3(
                cam.transform.position.x,
                cam.transform.position.y - h,
                clockWatchObject.position.z
            );
        }
        else
        {
            top = cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, depth));
            bottom = cam.ViewportToWorldPoint(new Vector3(0.5f, 0f, depth));

            top.z = clockWatchObject.position.z;
            bottom.z = clockWatchObject.position.z;
        }

        // At 60 fps, a speed of 2 moves about 0.033 units per frame.
        float deltaY = clockWatchBattleSpeed * Time.deltaTime * clockWatchBattleDirection;
        Vector3 pos = clockWatchObject.position + new Vector3(0f, deltaY, 0f);
        pos.x = top.x;

        // Overshoot is clamped to the edge and the direction flips, so the object never leaves the
        // view vertically.
        if (clockWatchBattleDirection < 0f && pos.y <= bottom.y)
        {
            pos.y = bottom.y;
            clockWatchBattleDirection = 1f;
        }
        else if (clockWatchBattleDirection > 0f && pos.y >= top.y)
        {
            pos.y = top.y;
            clockWatchBattleDirection = -1f;
        }

        clockWatchObject.position = pos;
    }

    /// <summary>
    /// Same vertical bounce as the clock watch, but x is left alone, so the object keeps the
    /// horizontal position set when it spawned.
    /// </summary>
    void UpdateCombatPhase2Movement()
    {
        if (combatPhase2Object == null || cam == null) return;

        float depth = Mathf.Abs(combatPhase2Object.position.z - cam.transform.position.z);

        Vector3 top;
        Vector3 bottom;

        if (cam.orthographic)
        {
            float h = cam.orthographicSize;

            top = new Vector3(
                cam.transform.position.x,
                cam.transform.position.y + h,
                combatPhase2Object.position.z
            );

            bottom = new Vector3(
                cam.transform.position.x,
                cam.transform.position.y - h,
                combatPhase2Object.position.z
            );
        }
        else
        {
            top = cam.ViewportToWorldPoint(new Vector3(0.5f, 1f, depth));
            bottom = cam.ViewportToWorldPoint(new Vector3(0.5f, 0f, depth));

            top.z = combatPhase2Object.position.z;
            bottom.z = combatPhase2Object.position.z;
        }

        // Uses its own speed and direction, so the two sweeps are independent.
        float deltaY = combatPhase2Speed * Time.deltaTime * combatPhase2Direction;
        Vector3 pos = combatPhase2Object.position + new Vector3(0f, deltaY, 0f);

        if (combatPhase2Direction < 0f && pos.y <= bottom.y)
        {
            pos.y = bottom.y;
            combatPhase2Direction = 1f;
        }
        else if (combatPhase2Direction > 0f && pos.y >= top.y)
        {
            pos.y = top.y;
            combatPhase2Direction = -1f;
        }

        combatPhase2Object.position = pos;
    }

    /// <summary>
    /// The first shot comes one interval after phase 2 starts. The loop ends at the first check
    /// after Win.
    /// </summary>
    IEnumerator CombatPhase2Routine()
    {
        while (combatPhase2Active && isFilling && !isComplete)
        {
            yield return new WaitForSeconds(combatPhase2ShootInterval);
            ShootFromCombatPhase2();
        }
    }

    /// <summary>
    /// Same aim and spawn logic as Shoot, but from the phase 2 object's position.
    /// </summary>
    void ShootFromCombatPhase2()
    {
        if (!combatPhase2Active || combatPhase2Object == null || projectilePrefab == null) return;

        Vector3 target = GetClampedMouseWorld();
        Vector3 dir = (target - combatPhase2Object.position).normalized;

        GameObject proj = Instantiate(
            projectilePrefab,
            combatPhase2Object.position,
            Quaternion.identity
        );

        Projectile p = proj.GetComponent<Projectile>();

        if (p != null)
        {
            p.Init(dir, projectileSpeed);
        }

        if (sfxSource != null && shootSound != null) sfxSource.PlayOneShot(shootSound);
    }

    /// <summary>
    /// Runs once per battle. The guard ignores the call if phase 2 is already on, the battle is
    /// over, or it has not started.
    /// </summary>
    void StartCombatPhase2()
    {
        if (combatPhase2Active || isComplete || !isFilling) return;

        combatPhase2Active = true;
        combatPhase2Direction = -1f;

        if (combatPhase2Object != null && cam != null)
        {
            float depth = Mathf.Abs(combatPhase2Object.position.z - cam.transform.position.z);
            Vector3 spawn;

            // Spawns at the top edge, left of centre. In the orthographic case, 0.3 of the
            // half-width equals 0.15 of the viewport, so it sits at viewport x 0.35, the same
            // point as the perspective branch.
            if (cam.orthographic)
            {
                float h = cam.orthographicSize;
                float w = h * cam.aspect;
                spawn = new Vector3(
                    cam.transform.position.x - w * 0.3f,
                    cam.transform.position.y + h,
                    combatPhase2Object.position.z
                );
            }
            else
            {
                Vector3 viewportSpawn = cam.ViewportToWorldPoint(new Vector3(0.35f, 1f, depth));
                spawn = new Vector3(viewportSpawn.x, viewportSpawn.y, combatPhase2Object.position.z);
            }

            combatPhase2Object.position = spawn;
        }

        if (combatPhase2StartSound != null && sfxSource != null)
        {
            sfxSource.PlayOneShot(combatPhase2StartSound);
        }

        // Sets only the combatPhase2 bool, leaving the current phase bool on, unlike SetPhase.
        SetCombatPhase2Active(true);
        // The shooting coroutine runs alongside the boss's shot loop in FlowRoutine.
        StartCoroutine(CombatPhase2Routine());
    }

    void SetCombatPhase2Active(bool active)
    {
        foreach (var anim in animators)
        {
            if (anim != null)
            {
                anim.SetBool(CombatPhase2, active);
            }
        }
    }

    /// <summary>
    /// Plays the death sound, blinks the boss glitch object, then hides it and shows the exit
    /// button.
    /// </summary>
    IEnumerator PlayBossDeathAndHide()
    {
        if (bossDeathSound != null && sfxSource != null)
        {
            sfxSource.PlayOneShot(bossDeathSound);
        }

        // A SpriteRenderer is used when present; the general Renderer is the fallback for other
        // renderer types.
        Renderer glitchRenderer = bossGlitchObject != null ? bossGlitchObject.GetComponent<Renderer>() : null;
        SpriteRenderer glitchSprite = bossGlitchObject != null ? bossGlitchObject.GetComponent<SpriteRenderer>() : null;

        float elapsed = 0f;
        bool visible = true;

        // Toggles about once per interval until the total reaches the duration. With 1 and 0.1
        // that is about ten toggles, starting by hiding.
        while (elapsed < bossDeathBlinkDuration)
        {
            elapsed += bossDeathBlinkInterval;
            visible = !visible;

            if (glitchSprite != null) glitchSprite.enabled = visible;
            else if (glitchRenderer != null) glitchRenderer.enabled = visible;

            // The wait and the elapsed count use the same interval, so elapsed tracks the time
            // spent blinking.
            yield return new WaitForSeconds(bossDeathBlinkInterval);
        }

        // Deactivating at the end hides the object whatever the last blink state was.
        if (bossGlitchObject != null)
        {
            bossGlitchObject.SetActive(false);
        }

        if (exitButton != null)
        {
            exitButton.gameObject.SetActive(true);
        }
    }

    void CloseGame()
    {
        Application.Quit();
    }

    /// <summary>
    /// Waits, checking once per frame, for a PNG one folder above the data folder, then makes it
    /// the background sprite scaled to cover the view.
    /// </summary>
    IEnumerator LoadScreenshot()
    {


        string path = Path.Combine(Application.dataPath, "../screenshot.png");

        // There is no timeout; the whole flow waits here until the file appears.
        while (!File.Exists(path))
            yield return null;

        byte[] data = File.ReadAllBytes(path);

        // The 2×2 size is only a starting size; LoadImage resizes the texture to the image's own
        // dimensions.
        Texture2D tex = new Texture2D(2, 2);
        tex.LoadImage(data);

        // Centre pivot and 100 pixels per unit, so a 1920-pixel-wide image is 19.2 units wide
        // before scaling.
        Sprite sprite = Sprite.Create(
            tex,
            new Rect(0, 0, tex.width, tex.height),
            new Vector2(0.5f, 0.5f),
            100f
        );

        backgroundSpriteRenderer.sprite = sprite;

        // The centre pivot at the origin lines the image up with the origin-based layout of the
        // fill bar and cursor zone.
        backgroundSpriteRenderer.transform.position = Vector3.zero;

        ScaleToCamera();

        if (backgroundSpriteRenderer.material != null)
        {
            backgroundSpriteRenderer.material = defaultMaterial;
        }
    
    }

    /// <summary>
    /// Scales the background to cover the view. It takes the larger of the two axis ratios, so one
    /// axis can overflow and be cropped. A 12.8×10.24 sprite in a 17.78×10 view gets scale 1.389
    /// and is about 14.2 units tall.
    /// </summary>
    void ScaleToCamera()
    {
        float height = cam.orthographicSize * 2f;
        float width = height * cam.aspect;

        Bounds b = backgroundSpriteRenderer.sprite.bounds;

        float scaleX = width / b.size.x;
        float scaleY = height / b.size.y;

        float scale = Mathf.Max(scaleX, scaleY);

        backgroundSpriteRenderer.transform.localScale =
            new Vector3(scale, scale, 1f);
    }


    /// <summary>
    /// Jitters the background's local position each frame by up to amplitude on x and y, then
    /// restores the position it had when the shake began.
    /// </summary>
    IEnumerator ShakeBackground(float duration, float amplitude)
    {
        if (backgroundSpriteRenderer == null) yield break;

        Vector3 initialPos = backgroundSpriteRenderer.transform.localPosition;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;

            // Each frame picks a new random offset, so the motion is noise rather than a smooth
            // wave.
            float x = UnityEngine.Random.Range(-amplitude, amplitude);
            float y = UnityEngine.Random.Range(-amplitude, amplitude);

            backgroundSpriteRenderer.transform.localPosition = initialPos + new Vector3(x, y, 0f);

            yield return null;
        }

        // Snapping back to the saved position removes the last random offset.
        backgroundSpriteRenderer.transform.localPosition = initialPos;
    }

    /// <summary>
    /// Swaps the background to its own glitch material and loops the glitch sound. It flickers
    /// _Intensity every frame for duration seconds, then restores the default material and stops
    /// the sound.
    /// </summary>
    IEnumerator Glitch(float duration)
    {
        // A fresh copy per call, so changing _Intensity never touches the shared glitchMaterial
        // asset. The copy is destroyed at the end.
        Material mat = new Material(glitchMaterial);
        backgroundSpriteRenderer.material = mat;

        float t = 0f;

        if (glitchClip != null && audioSource != null)
        {
            // Stopping first replaces any clip already playing on this source, such as the call
            // ring.
            audioSource.Stop();
            audioSource.clip = glitchClip;
            audioSource.loop = true;
            audioSource.Play();
        }

        // The shader property is set only when the material has it, so glitch materials without
        // _Intensity still swap in without errors.
        if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", 1f);

        // Holds full intensity for 0.05 s before the random flicker begins, so the real duration
        // is duration + 0.05.
        yield return new WaitForSeconds(0.05f);
        while (t < duration)
        {
            t += Time.deltaTime;

            // Each frame picks a random intensity between 0.6 and 1.
            float intensity = UnityEngine.Random.Range(0.6f, 1f);

            if (mat.HasProperty("_Intensity")) mat.SetFloat("_Intensity", intensity);

            yield return null;
        }

        if (audioSource != null)
        {
            audioSource.Stop();
        }

        // возвращаем материал


        if (backgroundSpriteRenderer.material != null)
        {
            // Puts back defaultMaterial, not whatever material was on the renderer before this
            // glitch began.
            backgroundSpriteRenderer.material = defaultMaterial;

        }
        Destroy(mat);
     
    }

    /// <summary>
    /// Clears all nine phase bools on every animator, then sets only the given one, so after each
    /// call exactly one phase bool is on per animator.
    /// </summary>
    void SetPhase(int phase)
    {
        foreach (var anim in animators)
        {
            if (anim != null)
            {
                anim.SetBool(GameStarted, false);
                anim.SetBool(FirstDialogue, false);
                anim.SetBool(BattlePhase, false);
                anim.SetBool(GlitchPhase, false);
                anim.SetBool(CallPhase, false);
                anim.SetBool(ClockWatchPhase, false);
                anim.SetBool(DefenderPhase, false);
                anim.SetBool(CombatPhase2, false);
                anim.SetBool(WinPhase, false);

                anim.SetBool(phase, true);
            }
        }
    }

    /// <summary>
    /// Sizes the fill bar to the full view height, then starts it at zero width.
    /// </summary>
    void SetupFill()
    {
        Bounds b = fillRenderer.sprite.bounds;

        // фиксируем высоту
        float s = screenHeight / b.size.y;

        fillRenderer.transform.localScale = new Vector3(s, s, 1);

        // старт пустой
        ApplyProgress(0f);
    }

    /// <summary>
    /// Stretches the bar to p of the view width and pins its right end to the right edge, so it
    /// grows leftward. With a width of 17.78 and p = 0.5, the bar is 8.89 wide with its centre at
    /// 4.445, spanning x 0 to 8.89.
    /// </summary>
    void ApplyProgress(float p)
    {
        // исходная ширина спрайта
        Bounds b = fillRenderer.sprite.bounds;
        float spriteWidth = b.size.x;
        float spriteHeight = b.size.y;

        // вертикальный масштаб всегда полный
        float scaleY = screenHeight / spriteHeight;

        // горизонтальный масштаб только по прогрессу
        float targetWidth = screenWidth * p;
        // At p = 0 the x scale is 0, so the bar exists but has no width.
        float scaleX = targetWidth / spriteWidth;

        // применяем
        fillRenderer.transform.localScale = new Vector3(scaleX, scaleY, 1);

        // ставим строго к правому краю
        float right = screenWidth / 2f;

        // The centre sits half the bar's width left of the right edge; the layout assumes the view
        // is centred on the world origin.
        float centerX = right - targetWidth / 2f;

        fillRenderer.transform.position = new Vector3(centerX, 0, 0);
    }
}
