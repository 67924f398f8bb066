/*
 * Runs a boss fight on a dedicated level from one persistent, hidden object: it replaces the
 * normal level generation with a fixed arena, then ticks the boss, missiles, lava, lighting, a
 * reward star and the exit after a win. GenerateBowserLevel builds the arena and ends in Activate.
 * After that, Update waits until generation, game state, loading and player readiness all allow
 * play before running anything. The master client or single player simulates the boss, deals
 * damage, detects the win and the pickup, and leaves the level. It broadcasts boss state on a
 * timer and sends discrete actions as object arrays whose first entry is a byte subtype; clients
 * replay those through HandleBossAction, and the host applies the same payload locally. A change
 * of active scene handle resets all fight state.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Alranix.REPO.Bowser;

internal sealed class BowserRuntime : MonoBehaviour
{
    /// <summary>
    /// Awake also assigns this, so it points at the most recently awakened component; EnsureHost
    /// creates one only when none exists.
    /// </summary>
    public static BowserRuntime Instance { get; private set; }

    /// <summary>
    /// True from Activate until Deactivate or a scene change clears it.
    /// </summary>
    public bool Active => _active;

    /// <summary>
    /// Built in GenerateBowserLevel and cleared on teardown; most tick methods return early while
    /// it is null.
    /// </summary>
    private BowserArenaInfo _arena;
    private BowserBoss _boss;
    private AudioSource _musicSource;
    private Material _missileMat;
    private Material _bombMat;
    private Material _burstMat;
    private bool _active;
    /// <summary>
    /// Set on the host only, when the star is picked up; it enables the exit countdown in
    /// AdvanceAfterWin.
    /// </summary>
    private bool _won;
    /// <summary>
    /// Counts down after a win, then is parked at 999 once the level change is requested;
    /// AdvanceAfterWin ignores values above 900, so the request happens once.
    /// </summary>
    private float _exitTimer;
    private float _broadcastTimer;
    /// <summary>
    /// Limits tail searches to one every 0.5 s while the boss has no tail; the sanitize timer below
    /// limits sanitizing to once a second once it has one.
    /// </summary>
    private float _tailRetryTimer;
    private float _tailSanitizeTimer;
    /// <summary>
    /// Cooldown so lava damage lands at most once every 0.6 s.
    /// </summary>
    private float _lavaHurtTimer;
    /// <summary>
    /// Grace period before the host starts the boss intro; it is set on the first ready frame.
    /// </summary>
    private float _dropTimer;
    private bool _dropStarted;
    private bool _readyShown;
    private GameObject _star;
    private Transform _starModel;
    private Light _starLight;
    private Vector3 _starFrom;
    private float _starTime;
    /// <summary>
    /// Set before the star payload is sent, so CheckWin cannot spawn a second star on later frames.
    /// </summary>
    private bool _starSpawned;
    private bool _starTaken;
    private readonly List<Missile> _missiles = new List<Missile>();
    private readonly List<Vector3> _spawnLocations = new List<Vector3>();
    /// <summary>
    /// Starts at -1, so the first Update normally sees a change and runs the reset;
    /// GenerateBowserLevel records the arena scene's handle so that scene is not treated as a
    /// transition.
    /// </summary>
    private int _sceneHandle = -1;

    /// <summary>
    /// Returns the existing instance, or creates a hidden object that persists across scene loads
    /// and carries this component. Because the object survives loads, scene changes have to be
    /// detected by handle in HandleSceneTransition.
    /// </summary>
    public static BowserRuntime EnsureHost()
    {
        if (Instance != null)
        {
            return Instance;
        }

        GameObject host = new GameObject("PrivaLor Runtime");
        host.transform.parent = null;
        host.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(host);
        Instance = host.AddComponent<BowserRuntime>();
        return Instance;
    }

    /// <summary>
    /// Ends on its first step without yielding anything.
    /// </summary>
    public static IEnumerator EmptyCoroutine()
    {
        yield break;
    }

    private void Awake()
    {
        Instance = this;
        // The music source is made here, so StartMusic and StopMusic always find it on this
        // object.
        EnsureMusicSource();
    }

    private void EnsureMusicSource()
    {
        if (_musicSource != null)
        {
            return;
        }

        GameObject go = new GameObject("PrivaLor Music");
        // Parented to the runtime object, so it survives scene loads with it.
        go.transform.SetParent(transform, false);
        _musicSource = go.AddComponent<AudioSource>();
        _musicSource.playOnAwake = false;
        _musicSource.loop = true;
        _musicSource.spatialBlend = 0f; // 2D
        // Above the default 128: stay audible beside Bowser's many voices.
        _musicSource.priority = 0;
    }

    /// <summary>
    /// Called every active frame as well as from Activate, so it is written to be repeatable: it
    /// swaps the clip only when it differs and calls Play only when not already playing. With no
    /// music clip loaded it does nothing.
    /// </summary>
    private void StartMusic()
    {
        EnsureMusicSource();
        AudioClip clip = BowserAudio.MusicClip;
        if (clip == null)
        {
            return;
        }

        if (_musicSource.clip != clip)
        {
            _musicSource.clip = clip;
        }

        BowserAudio.ConfigureMusicSource(_musicSource);
        if (!_musicSource.isPlaying)
        {
            _musicSource.Play();
        }
    }

    private void StopMusic()
    {
        if (_musicSource != null && _musicSource.isPlaying)
        {
            _musicSource.Stop();
        }
    }

    private void Update()
    {
        // Runs even while inactive, so a scene change always clears leftover fight state.
        HandleSceneTransition();
        if (!_active)
        {
            return;
        }

        // Leaving the boss level while active tears everything down; a missing RunManager passes
        // null to IsBowserLevel.
        if (!AlranixBowserPlugin.IsBowserLevel(RunManager.instance ? RunManager.instance.levelCurrent : null))
        {
            Deactivate();
            return;
        }

        // Runs before the readiness checks, so the local player's energy stays full during loading
        // as well.
        RefillStamina();
        // Nothing below runs until the level is generated, the game is in its Main state, loading
        // has finished and every player is ready.
        if (LevelGenerator.Instance == null
            || !LevelGenerator.Instance.Generated
            || GameDirector.instance == null
            || GameDirector.instance.currentState != GameDirector.gameState.Main
            || !IsLoadingFinished()
            || !BowserAccess.GetAllPlayersReady(LevelGenerator.Instance))
        {
            return;
        }

        float dt = Time.deltaTime;
        bool host = SemiFunc.IsMasterClientOrSingleplayer();

        // The tail is resolved before the boss ticks, so a tail found this frame is already
        // assigned for the tick.
        ResolveTail();
        if (_boss != null)
        {
            // The host simulates against the living, enabled players and broadcasts the result.
            // Clients only run ClientTick and receive state through ReceiveBossState.
            if (host)
            {
                _boss.HostTick(dt, PlayablePlayers());
                BroadcastBossState(dt);
            }
            else
            {
                _boss.ClientTick(dt);
            }
        }

        // Missiles and the star tick on every machine; the host flag decides who deals damage and
        // who detects the pickup.
        TickMissiles(dt, host);
        TickStar(dt, host);
        TickFlicker();
        TickLava(dt);
        StartMusic();

        // On the first ready frame every machine shows the warning and arms the grace timer, which
        // defaults to 10 s when Settings is null. Only the host counts it down and starts the
        // intro.
        if (!_readyShown)
        {
            _readyShown = true;
            _dropTimer = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.GraceSeconds.Value : 10f;
            SemiFunc.UIFocusText("SOMETHING BIG IS COMING...", new Color(1f, 0.5f, 0.15f), Color.white, 4f);
        }

        if (host && !_dropStarted && _boss != null)
        {
            _dropTimer -= dt;
            if (_dropTimer <= 0f)
            {
                _dropStarted = true;
                _boss.BeginIntro();
            }
        }

        // The win check and the level exit run only on the host.
        if (host)
        {
            CheckWin();
            AdvanceAfterWin(dt);
        }
    }

    /// <summary>
    /// While active, this restores normal time scale at the end of every frame, overriding any
    /// slowdown set earlier in the frame.
    /// </summary>
    private void LateUpdate()
    {
        if (_active && Time.timeScale != 1f)
        {
            Time.timeScale = 1f;
        }
    }

    /// <summary>
    /// With no loading UI this counts as finished. While its object is active it is not finished;
    /// after that, the level-animation-completed flag decides.
    /// </summary>
    private bool IsLoadingFinished()
    {
        LoadingUI loading = LoadingUI.instance;
        if (loading == null)
        {
            return true;
        }

        if (loading.gameObject.activeInHierarchy)
        {
            return false;
        }

        return BowserAccess.GetLevelAnimationCompleted(loading);
    }

    // Modeled on the game's own LevelGenerator.GenerateLevel/GenerateWorm, with
    // the procedural module pass swapped for the fixed arena.
    public IEnumerator GenerateBowserLevel(LevelGenerator generator)
    {
        // Stands in for the normal generation coroutine. It waits for all players, then resets
        // generator and director flags so no procedural content is expected. It builds the fixed
        // arena and sets up the environment and music. On the host it bakes the nav mesh, spawns
        // players and signals GenerateDone, while clients wait for Generated. Every machine ends
        // in Activate.
        AlranixBowserPlugin.EnsurePhotonHooked();
        yield return new WaitForSeconds(0.2f);

        // Single player has no ready handshake, so the flag is set directly and the loop below
        // passes at once.
        if (!SemiFunc.IsMultiplayer())
        {
            BowserAccess.SetAllPlayersReady(generator, true);
        }

        while (!BowserAccess.GetAllPlayersReady(generator))
        {
            // The state is written on every pass, so the generator keeps reporting that it waits
            // for players.
            generator.State = LevelGenerator.LevelState.WaitingForPlayers;
            yield return new WaitForSeconds(0.1f);
        }

        yield return new WaitForSeconds(0.2f);
        generator.Level = RunManager.instance.levelCurrent;
        BowserAccess.SetLevelPrevious(RunManager.instance, generator.Level);
        // Generated stays false until GenerateDone. Enemies are marked ready, the module count is
        // zero and the truck path is empty because the arena has no modules, enemies or path.
        generator.Generated = false;
        BowserAccess.SetEnemyReady(generator, true);
        BowserAccess.SetModulesSpawned(generator, 0);
        BowserAccess.SetPlayerSpawnedCount(generator, 0);
        generator.LevelPathPoints = new List<LevelPoint>();
        generator.LevelPathTruck = null;

        if (ValuableDirector.instance)
        {
            // Valuables are marked as already set up and spawned, because the arena places none.
            BowserAccess.SetValuableSetupComplete(ValuableDirector.instance, true);
            BowserAccess.SetValuableValuablesSpawned(ValuableDirector.instance, true);
        }

        if (RoundDirector.instance)
        {
            BowserAccess.ResetRoundExtraction(RoundDirector.instance);
        }

        generator.State = LevelGenerator.LevelState.PathCreated;
        // The arena is built once the path state is set. Its spawn positions are copied for lava
        // respawns, and the current scene handle is recorded so HandleSceneTransition sees no
        // change for this scene.
        _arena = BowserArena.Build(generator);
        _spawnLocations.Clear();
        _spawnLocations.AddRange(_arena.SpawnPositions);
        _sceneHandle = SceneManager.GetActiveScene().handle;

        yield return new WaitForSeconds(0.2f);

        if (EnvironmentDirector.Instance)
        {
            EnvironmentDirector.Instance.Setup();
        }

        if (PostProcessing.Instance)
        {
            PostProcessing.Instance.Setup();
        }

        if (LevelMusic.instance)
        {
            LevelMusic.instance.Setup();
        }

        if (ConstantMusic.instance)
        {
            ConstantMusic.instance.Setup();
        }

        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            NavMeshSurface surface = generator.GetComponent<NavMeshSurface>();
            if (surface != null)
            {
                // Collects the physics colliders of every object on all layers into the default
                // area, so the arena's built geometry is part of the bake.
                surface.collectObjects = CollectObjects.All;
                surface.useGeometry = UnityEngine.AI.NavMeshCollectGeometry.PhysicsColliders;
                surface.layerMask = ~0;
                surface.defaultArea = 0;
            }

            generator.NavMeshSetup();

            yield return null;

            // Player spawning waits for the player list to fill; otherwise PlayerSpawn would have
            // nobody to place.
            while (GameDirector.instance == null || GameDirector.instance.PlayerList.Count == 0)
            {
                generator.State = LevelGenerator.LevelState.WaitingForPosition;
                yield return new WaitForSeconds(0.1f);
            }

            generator.PlayerSpawn();

            yield return null;

            // Waits until every listed player has reported a spawn.
            while (BowserAccess.GetPlayerSpawnedCount(generator) < GameDirector.instance.PlayerList.Count)
            {
                generator.State = LevelGenerator.LevelState.WaitingForPositionLoad;
                yield return new WaitForSeconds(0.1f);
            }

            if (SemiFunc.IsMultiplayer())
            {
                // Sent buffered to all, so players who join later also receive the completion.
                generator.PhotonView.RPC("GenerateDone", RpcTarget.AllBuffered);
            }
            else
            {
                BowserAccess.GenerateDone(generator);
            }
        }
        else
        {
            // Clients wait for the host's GenerateDone to set Generated.
            while (!generator.Generated)
            {
                yield return new WaitForSeconds(0.1f);
            }
        }

        yield return new WaitForSeconds(0.4f);
        Activate();
    }

    private void Activate()
    {
        // These per-fight flags are reset here because Activate can follow an earlier fight in the
        // same session.
        _active = true;
        _won = false;
        _exitTimer = 0f;
        _lavaHurtTimer = 0f;
        _dropStarted = false;
        _readyShown = false;
        _starSpawned = false;
        _starTaken = false;
        ClearStar();

        // The boss exists only when the arena was built and the model loads; otherwise the mode is
        // active without a boss, and every boss-dependent step is skipped.
        if (_arena != null && BowserModel.EnsureLoaded())
        {
            _boss = BowserBoss.Create(this, _arena);

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // Only the host spawns the tail, 2 units above the arena center; clients look for
                // one later through ResolveTail.
                GameObject tailObject = BowserTail.Spawn(_arena.Center + Vector3.up * 2f);
                if (tailObject != null)
                {
                    PhysGrabObject grab = tailObject.GetComponent<PhysGrabObject>();
                    if (grab != null)
                    {
                        _boss.AssignTail(grab);
                    }
                }
            }
        }

        StartMusic();
    }

    /// <summary>
    /// Does nothing when already inactive. Unlike HandleSceneTransition, it keeps the spawn
    /// locations and the recorded scene handle.
    /// </summary>
    private void Deactivate()
    {
        if (!_active)
        {
            return;
        }

        _active = false;
        _won = false;
        _exitTimer = 0f;
        ClearMissiles();
        ClearStar();
        _starSpawned = false;
        _starTaken = false;
        if (_boss != null)
        {
            _boss.Dispose();
        }

        _boss = null;
        _arena = null;
        BowserAudio.StopLoop();
        StopMusic();
    }

    /// <summary>
    /// Runs every frame. Any change of active scene handle resets all fight state whether or not
    /// the mode was active. The handle is stored first, so the reset runs once per change.
    /// </summary>
    private void HandleSceneTransition()
    {
        int handle = SceneManager.GetActiveScene().handle;
        if (handle == _sceneHandle)
        {
            return;
        }

        _sceneHandle = handle;
        _active = false;
        _won = false;
        _exitTimer = 0f;
        _spawnLocations.Clear();
        ClearMissiles();
        ClearStar();
        _starSpawned = false;
        _starTaken = false;
        if (_boss != null)
        {
            _boss.Dispose();
        }

        _boss = null;
        _arena = null;
        BowserAudio.StopLoop();
        StopMusic();
    }

    /// <summary>
    /// Once the boss has a tail, it is sanitized once a second; until then, FindLocal is tried
    /// every 0.5 s. This is how clients obtain the tail that the host spawned.
    /// </summary>
    private void ResolveTail()
    {
        if (_boss == null)
        {
            return;
        }

        if (_boss.HasTail)
        {
            _tailSanitizeTimer -= Time.deltaTime;
            if (_tailSanitizeTimer <= 0f)
            {
                _tailSanitizeTimer = 1f;
                BowserTail.Sanitize(_boss.Tail);
            }

            return;
        }

        _tailRetryTimer -= Time.deltaTime;
        if (_tailRetryTimer > 0f)
        {
            return;
        }

        _tailRetryTimer = 0.5f;
        PhysGrabObject found = BowserTail.FindLocal();
        if (found != null)
        {
            _boss.AssignTail(found);
        }
    }

    /// <summary>
    /// Runs in multiplayer only, at most every 0.08 s (about 12 times a second). The timer starts
    /// at 0, so the first call sends at once.
    /// </summary>
    private void BroadcastBossState(float dt)
    {
        if (!SemiFunc.IsMultiplayer() || _boss == null)
        {
            return;
        }

        _broadcastTimer -= dt;
        if (_broadcastTimer > 0f)
        {
            return;
        }

        _broadcastTimer = 0.08f;
        AlranixBowserPlugin.RaiseBossState(_boss.GetState());
    }

    internal void ReceiveBossState(object[] data)
    {
        // The host and single player are the source of boss state, so incoming state is ignored
        // there.
        if (SemiFunc.IsMasterClientOrSingleplayer() || _boss == null)
        {
            return;
        }

        _boss.ApplyState(data);
    }

    internal void ReceiveBossAction(byte subtype, object[] data)
    {
        // Only clients replay actions, because the host already applied each payload locally
        // before raising it. Null payloads are dropped.
        if (SemiFunc.IsMasterClientOrSingleplayer() || data == null)
        {
            return;
        }

        HandleBossAction(subtype, data);
    }

    /// <summary>
    /// Index 0 holds the subtype byte, so values start at index 1. Each case checks the length
    /// before reading, and unknown subtypes are ignored. Numbers go through ToFloat, so they must
    /// arrive as float or int. Example for case 1: seven entries, with position in 1..3 and
    /// velocity in 4..6.
    /// </summary>
    internal void HandleBossAction(byte subtype, object[] data)
    {
        switch (subtype)
        {
            // A fireball with a starting velocity; TickMissiles then pulls it down under gravity.
            case 1:
                if (data.Length >= 7)
                {
                    SpawnMissile(ReadVector(data, 1), ReadVector(data, 4), false);
                    BowserAudio.PlayFirst(0.95f, "bowser-fireball", "bowser_fireball");
                }

                break;

            case 2:
                // An impact at a point: knocks the local player back within 7 units with force 13
                // and shakes cameras.
                if (data.Length >= 4)
                {
                    Vector3 at = ReadVector(data, 1);
                    Explosion(at, 1.5f, new Color(1f, 0.5f, 0.12f));
                    KnockLocalPlayer(at, 7f, 13f);
                    ShakeAll(at);
                    BowserAudio.PlayFirst(1f, "bowser-impact", "bower-impact", "bowser_pound");
                }

                break;

            case 3:
                // A knockback whose radius and force come from the payload, in entries 4 and 5.
                if (data.Length >= 6)
                {
                    Vector3 at = ReadVector(data, 1);
                    float radius = ToFloat(data[4]);
                    float force = ToFloat(data[5]);
                    KnockLocalPlayer(at, radius, force);
                    Explosion(at, 0.7f, new Color(1f, 0.6f, 0.2f));
                }

                break;

            case 4:
                // Entry 1 is the throw count and entries 2..4 the point. The message shows the
                // count against ThrowsToWin (3 when Settings is null), for example "2 / 3".
                if (data.Length >= 5)
                {
                    int count = Mathf.RoundToInt(ToFloat(data[1]));
                    Vector3 at = ReadVector(data, 2);
                    Explosion(at, 2.4f, new Color(1f, 0.42f, 0.06f));
                    Explosion(at + Vector3.up * 1.5f, 1.5f, new Color(1f, 0.7f, 0.2f));
                    BowserAudio.Play("bowser_throw", 1f);
                    BowserAudio.PlayFirst(0.9f, "bowser_hurt");
                    ShakeAll(at);

                    int needed = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.ThrowsToWin.Value : 3;
                    SemiFunc.UIFocusText("BOWSER GOES DOWN! " + count + " / " + needed, new Color(1f, 0.75f, 0.3f), Color.white, 4f);
                }

                break;

            case 5:
                if (data.Length >= 2)
                {
                    // The phase picks the clip name, for example "bowser_phase2", with a roar as
                    // the alternative; phase 3 and above shows the sky warning.
                    int phase = Mathf.RoundToInt(ToFloat(data[1]));
                    BowserAudio.PlayFirst(1f, "bowser_phase" + phase, "bowser_roar");
                    if (phase >= 3)
                    {
                        SemiFunc.UIFocusText("BOWSER IS FURIOUS!\nWATCH THE SKY!", new Color(1f, 0.28f, 0.15f), Color.white, 4f);
                    }
                    else
                    {
                        SemiFunc.UIFocusText("BOWSER RETURNS ANGRIER!", new Color(1f, 0.35f, 0.2f), Color.white, 4f);
                    }
                }

                break;

            case 6:
                if (data.Length >= 4)
                {
                    Vector3 at = ReadVector(data, 1);
                    BowserAudio.Play("bowser_death", 1f);
                    StartCoroutine(DeathExplosions(at));
                }

                break;

            case 7:
                if (data.Length >= 3)
                {
                    float x = ToFloat(data[1]);
                    float z = ToFloat(data[2]);
                    float sky = _arena != null ? _arena.PlatformY + 24f : 24f;
                    SpawnMissile(new Vector3(x, sky, z), Vector3.down * 15.5f, true);
                }

                break;

            case 8:
                if (data.Length >= 4)
                {
                    SpawnStar(ReadVector(data, 1));
                }

                break;

            case 9:
                if (data.Length >= 5)
                {
                    // The reward travels as a float and is rounded back to an int.
                    PickupStar(ReadVector(data, 1), Mathf.RoundToInt(ToFloat(data[4])));
                }

                break;
        }
    }

    private IEnumerator DeathExplosions(Vector3 center)
    {
        // Six bursts at random offsets, up to 3 units sideways and 2.5 up, each followed by 0.45
        // s, so the sequence lasts 2.7 s.
        for (int i = 0; i < 6; i++)
        {
            Vector3 offset = new Vector3(Random.Range(-3f, 3f), Random.Range(0f, 2.5f), Random.Range(-3f, 3f));
            Explosion(center + offset, Random.Range(1.2f, 2.2f), new Color(1f, Random.Range(0.35f, 0.7f), 0.1f));
            ShakeAll(center);
            yield return new WaitForSeconds(0.45f);
        }
    }

    private void SpawnMissile(Vector3 position, Vector3 velocity, bool bomb)
    {
        EnsureMissileMaterials();

        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        body.name = bomb ? "Bowser Lava Bomb" : "Bowser Fireball";
        // The collider is removed because movement and hits are computed by hand in TickMissiles,
        // not by physics.
        Object.Destroy(body.GetComponent<Collider>());
        body.transform.position = position;
        body.transform.localScale = Vector3.one * (bomb ? 0.85f : 0.55f);
        body.GetComponent<MeshRenderer>().sharedMaterial = bomb ? _bombMat : _missileMat;

        GameObject glow = new GameObject("Glow");
        glow.transform.SetParent(body.transform, false);
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = bomb ? new Color(1f, 0.32f, 0.06f) : new Color(1f, 0.55f, 0.12f);
        light.intensity = 2.4f;
        light.range = bomb ? 10f : 7f;

        TrailRenderer trail = body.AddComponent<TrailRenderer>();
        trail.time = 0.35f;
        trail.startWidth = bomb ? 0.55f : 0.35f;
        trail.endWidth = 0f;
        trail.material = bomb ? _bombMat : _missileMat;

        _missiles.Add(new Missile
        {
            Position = position,
            Velocity = velocity,
            Bomb = bomb,
            Body = body,
            Glow = light
        });
    }

    /// <summary>
    /// Walks the list backwards, so RemoveAt does not skip the next entry. Fireballs gain 14
    /// units/s² of downward speed, while bombs keep their velocity. Example: a bomb 24 above the
    /// platform at 15.5 units/s reaches the 0.25 impact height after about 1.53 s.
    /// </summary>
    private void TickMissiles(float dt, bool host)
    {
        if (_arena == null)
        {
            return;
        }

        for (int i = _missiles.Count - 1; i >= 0; i--)
        {
            Missile missile = _missiles[i];
            missile.Life += dt;

            if (!missile.Bomb)
            {
                missile.Velocity += Vector3.down * 14f * dt;
            }

            missile.Position += missile.Velocity * dt;
            if (missile.Body != null)
            {
                missile.Body.transform.position = missile.Position;
            }

            // Over the platform disc the ground is the platform height; outside it, the ground is
            // the lava height.
            float groundY = FlatDistance(_arena.Center, missile.Position) <= _arena.PlatformRadius ? _arena.PlatformY : _arena.LavaY;
            if (missile.Position.y <= groundY + 0.25f || missile.Life > 7f)
            {
                ImpactMissile(missile, host);
                _missiles.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// The burst, sound and local knockback happen on every machine, with a knock radius 0.6 larger
    /// than the damage radius. Only the host applies damage: 15 for bombs and 18 for fireballs,
    /// scaled and rounded, with a minimum of 1. Example: scale 0.5 gives 9 for a fireball and 8 for
    /// a bomb (7.5 rounds to even).
    /// </summary>
    private void ImpactMissile(Missile missile, bool host)
    {
        float radius = missile.Bomb ? 3f : 2.6f;
        Explosion(missile.Position, missile.Bomb ? 1.2f : 0.9f, new Color(1f, 0.5f, 0.1f));
        KnockLocalPlayer(missile.Position, radius + 0.6f, 7f);
        BowserAudio.PlayFirst(missile.Bomb ? 1f : 0.85f, "bowser-fireballboom");

        if (host && _boss != null)
        {
            List<PlayerAvatar> players = PlayablePlayers();
            int damage = missile.Bomb ? 15 : 18;
            float scale = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.DamageScale.Value : 1f;
            damage = Mathf.Max(1, Mathf.RoundToInt(damage * scale));
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar player = players[i];
                if (player == null || player.playerHealth == null)
                {
                    continue;
                }

                if (Vector3.Distance(player.transform.position, missile.Position) <= radius)
                {
                    // Multiplayer damage goes through HurtOther with the player's position; single
                    // player uses Hurt.
                    if (SemiFunc.IsMultiplayer())
                    {
                        player.playerHealth.HurtOther(damage, player.transform.position, false);
                    }
                    else
                    {
                        player.playerHealth.Hurt(damage, false);
                    }
                }
            }
        }

        if (missile.Body != null)
        {
            Object.Destroy(missile.Body);
        }
    }

    private void ClearMissiles()
    {
        for (int i = 0; i < _missiles.Count; i++)
        {
            if (_missiles[i].Body != null)
            {
                Object.Destroy(_missiles[i].Body);
            }
        }

        _missiles.Clear();
    }

    /// <summary>
    /// Both materials are created together, so checking only the missile material is enough. The
    /// emission colors are multiplied above 1 to make them glow.
    /// </summary>
    private void EnsureMissileMaterials()
    {
        if (_missileMat != null)
        {
            return;
        }

        Shader shader = Shader.Find("Standard");
        _missileMat = new Material(shader)
        {
            color = new Color(1f, 0.6f, 0.12f)
        };
        _missileMat.EnableKeyword("_EMISSION");
        _missileMat.SetColor("_EmissionColor", new Color(1f, 0.5f, 0.08f) * 3.4f);

        _bombMat = new Material(shader)
        {
            color = new Color(1f, 0.32f, 0.06f)
        };
        _bombMat.EnableKeyword("_EMISSION");
        _bombMat.SetColor("_EmissionColor", new Color(1f, 0.28f, 0.04f) * 3.8f);
    }

    /// <summary>
    /// Builds a self-contained effect: a one-shot burst of 34 × scale particles and a point light,
    /// and FadeAndKill destroys the object after 1.4 s. The cast to short truncates, so scale 0.7
    /// gives 23 particles.
    /// </summary>
    internal void Explosion(Vector3 position, float scale, Color color)
    {
        GameObject go = new GameObject("PrivaLor Burst");
        go.transform.position = position;

        ParticleSystem burst = go.AddComponent<ParticleSystem>();
        var main = burst.main;
        main.loop = false;
        main.duration = 0.5f;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(4f * scale, 8.5f * scale);
        main.startSize = new ParticleSystem.MinMaxCurve(0.25f * scale, 0.7f * scale);
        // Particles vary between the given color and a darker variant with reduced green and blue.
        main.startColor = new ParticleSystem.MinMaxGradient(color, new Color(color.r, color.g * 0.6f, color.b * 0.4f));
        // World simulation keeps particles where they were emitted.
        main.simulationSpace = ParticleSystemSimulationSpace.World;

        var emission = burst.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(34 * scale)) });

        var shape = burst.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.4f * scale;

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        // One material serves every burst, so bursts leave no material behind.
        if (_burstMat == null)
        {
            Shader shader = Shader.Find("Particles/Standard Unlit");
            _burstMat = new Material(shader != null ? shader : Shader.Find("Standard"));
        }

        renderer.sharedMaterial = _burstMat;

        GameObject flashObject = new GameObject("Flash");
        flashObject.transform.SetParent(go.transform, false);
        Light flash = flashObject.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = color;
        flash.intensity = 4.2f * scale;
        flash.range = 14f * scale;

        burst.Play();
        StartCoroutine(FadeAndKill(go, flash, 1.4f));
    }

    /// <summary>
    /// Fades the light linearly to zero over the given time, then destroys the whole object, light
    /// included; without a light it only waits.
    /// </summary>
    private IEnumerator FadeAndKill(GameObject target, Light flash, float seconds)
    {
        float elapsed = 0f;
        float start = flash != null ? flash.intensity : 0f;
        while (elapsed < seconds)
        {
            elapsed += Time.deltaTime;
            if (flash != null)
            {
                flash.intensity = Mathf.Lerp(start, 0f, elapsed / seconds);
            }

            yield return null;
        }

        Object.Destroy(target);
    }

    private void ShakeAll(Vector3 position)
    {
        if (GameDirector.instance == null)
        {
            return;
        }

        // Both shakes use the same distance settings; the impact shake is shorter.
        GameDirector.instance.CameraShake.ShakeDistance(4f, 4f, 18f, position, 0.35f);
        GameDirector.instance.CameraImpact.ShakeDistance(4f, 4f, 18f, position, 0.12f);
    }

    /// <summary>
    /// Affects only this machine's player and only within the radius. It pushes horizontally away
    /// from the center and adds 45% of the force upward; force 7 gives 7 sideways plus 3.15 up.
    /// Within 0.1 units of the center a random direction is used, which may also point up or down.
    /// </summary>
    private void KnockLocalPlayer(Vector3 center, float radius, float force)
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.rb == null)
        {
            return;
        }

        Vector3 position = controller.transform.position;
        if (Vector3.Distance(position, center) > radius)
        {
            return;
        }

        Vector3 direction = position - center;
        direction.y = 0f;
        direction = direction.sqrMagnitude > 0.01f ? direction.normalized : Random.insideUnitSphere.normalized;
        controller.rb.velocity += direction * force + Vector3.up * (force * 0.45f);
    }

    private void TickFlicker()
    {
        if (_arena == null)
        {
            return;
        }

        for (int i = 0; i < _arena.FlickerLights.Count; i++)
        {
            Light light = _arena.FlickerLights[i];
            if (light == null)
            {
                continue;
            }

            // The per-light offset of i × 3.7 keeps lights from flickering in step; intensity
            // stays between 2.1 and 3.3.
            float flicker = Mathf.PerlinNoise(Time.time * 2.2f, i * 3.7f);
            light.intensity = Mathf.Lerp(2.1f, 3.3f, flicker);
        }
    }

    /// <summary>
    /// Counts the local player as in lava when more than 1.4 below the platform. It plays a burst
    /// and deals 15 damage if the 0.6 s cooldown allows. The player is then moved at once to a
    /// random spawn point raised by 0.5, or to 1 above the center when there are none, with
    /// velocity cleared.
    /// </summary>
    private void TickLava(float dt)
    {
        if (_arena == null)
        {
            return;
        }

        // The cooldown keeps running even while the player is out of the lava.
        _lavaHurtTimer -= dt;

        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.transform.position.y >= _arena.PlatformY - 1.4f)
        {
            return;
        }

        Vector3 lavaPoint = controller.transform.position;
        Explosion(lavaPoint, 0.8f, new Color(1f, 0.45f, 0.08f));

        if (_lavaHurtTimer <= 0f)
        {
            _lavaHurtTimer = 0.6f;
            PlayerAvatar avatar = controller.playerAvatarScript;
            if (avatar != null && avatar.playerHealth != null)
            {
                avatar.playerHealth.Hurt(15, false);
            }
        }

        Vector3 respawnPoint = _spawnLocations.Count > 0
            ? _spawnLocations[Random.Range(0, _spawnLocations.Count)]
            : _arena.Center + Vector3.up * 0.5f;
        respawnPoint += Vector3.up * 0.5f;

        controller.transform.position = respawnPoint;
        if (controller.rb != null)
        {
            controller.rb.position = respawnPoint;
            controller.rb.velocity = Vector3.zero;
        }
    }

    private void RefillStamina()
    {
        PlayerController controller = PlayerController.instance;
        if (controller != null)
        {
            controller.EnergyCurrent = controller.EnergyStart;
        }
    }

    /// <summary>
    /// Builds a new list on each call, leaving out null, disabled and dead players.
    /// </summary>
    private List<PlayerAvatar> PlayablePlayers()
    {
        List<PlayerAvatar> result = new List<PlayerAvatar>();
        if (GameDirector.instance != null && GameDirector.instance.PlayerList != null)
        {
            for (int i = 0; i < GameDirector.instance.PlayerList.Count; i++)
            {
                PlayerAvatar player = GameDirector.instance.PlayerList[i];
                if (player != null && !BowserAccess.GetIsDisabled(player) && !BowserAccess.GetDeadSet(player))
                {
                    result.Add(player);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Runs on the host once the boss's death is complete and no star exists. The star point is
    /// sent with subtype 8, applied locally and raised to clients, in the layout case 8 reads.
    /// </summary>
    private void CheckWin()
    {
        if (_won || _starSpawned || _boss == null || !_boss.DeathComplete)
        {
            return;
        }

        _starSpawned = true;
        Vector3 splash = _boss.SplashPoint + Vector3.up * 0.3f;
        object[] payload = { (byte)8, splash.x, splash.y, splash.z };
        HandleBossAction(8, payload);
        AlranixBowserPlugin.RaiseBossAction(payload);
    }

    /// <summary>
    /// Ignored while a star exists. The model is scaled to a height of 1.4; a model 2.8 tall gets
    /// scale 0.5. A zero height is clamped to 0.001, and the model is then re-centered on the star.
    /// Without a model, a glowing sphere is used.
    /// </summary>
    private void SpawnStar(Vector3 position)
    {
        if (_star != null)
        {
            return;
        }

        _starSpawned = true;
        _starTaken = false;
        _starFrom = position;
        _starTime = 0f;

        _star = new GameObject("PrivaLor Star");
        _star.transform.position = position;

        GameObject model = BowserModel.CreateStarInstance(_star.transform);
        if (model != null)
        {
            Bounds bounds = BowserModel.ComputeBounds(model);
            float height = Mathf.Max(bounds.size.y, 0.001f);
            float scale = 1.4f / height;
            model.transform.localScale = model.transform.localScale * scale;
            bounds = BowserModel.ComputeBounds(model);
            model.transform.position += _star.transform.position - bounds.center;
            _starModel = model.transform;
        }
        else
        {
            GameObject fallback = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Object.Destroy(fallback.GetComponent<Collider>());
            fallback.transform.SetParent(_star.transform, false);
            fallback.transform.localScale = Vector3.one * 1.2f;
            Material material = new Material(Shader.Find("Standard"))
            {
                color = new Color(1f, 0.83f, 0.15f)
            };
            material.EnableKeyword("_EMISSION");
            material.SetColor("_EmissionColor", new Color(1f, 0.8f, 0.1f) * 2.6f);
            fallback.GetComponent<MeshRenderer>().sharedMaterial = material;
            _starModel = fallback.transform;
        }

        GameObject lightObject = new GameObject("Star Light");
        lightObject.transform.SetParent(_star.transform, false);
        _starLight = lightObject.AddComponent<Light>();
        _starLight.type = LightType.Point;
        _starLight.color = new Color(1f, 0.88f, 0.4f);
        _starLight.intensity = 3.2f;
        _starLight.range = 16f;

        GameObject particlesObject = new GameObject("Star Sparkles");
        particlesObject.transform.SetParent(_star.transform, false);
        ParticleSystem sparkles = particlesObject.AddComponent<ParticleSystem>();
        var main = sparkles.main;
        main.loop = true;
        main.startLifetime = 0.9f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.95f, 0.5f, 1f), new Color(1f, 0.8f, 0.2f, 1f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = sparkles.emission;
        emission.rateOverTime = 40f;
        var shape = sparkles.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.9f;
        ParticleSystemRenderer renderer = particlesObject.GetComponent<ParticleSystemRenderer>();
        Shader shader = Shader.Find("Particles/Standard Unlit");
        renderer.sharedMaterial = new Material(shader != null ? shader : Shader.Find("Standard"));

        BowserAudio.PlayFirst(1f, "bowser_star", "bowser_roar");
        SemiFunc.UIFocusText("A POWER STAR!\nGrab it to claim your reward!", new Color(1f, 0.88f, 0.35f), Color.white, 5f);
    }

    /// <summary>
    /// Three stages: for 2.4 s the star rises 15 units on a smoothstep; until 4.3 s it moves to 1.2
    /// above the center along an arc that adds up to 2.2 at the midpoint; after that it bobs by
    /// ±0.28. Smoothstep t²(3−2t) maps 0.5 to 0.5.
    /// </summary>
    private void TickStar(float dt, bool host)
    {
        if (_star == null || _starTaken || _arena == null)
        {
            return;
        }

        _starTime += dt;
        Vector3 rainHeight = _starFrom + Vector3.up * 15f;
        Vector3 rest = _arena.Center + Vector3.up * 1.2f;
        Vector3 position;
        if (_starTime < 2.4f)
        {
            float t = _starTime / 2.4f;
            float eased = t * t * (3f - 2f * t);
            position = Vector3.Lerp(_starFrom, rainHeight, eased);
        }
        else if (_starTime < 4.3f)
        {
            float t = (_starTime - 2.4f) / 1.9f;
            float eased = t * t * (3f - 2f * t);
            position = Vector3.Lerp(rainHeight, rest, eased);
            position.y += Mathf.Sin(t * Mathf.PI) * 2.2f;
        }
        else
        {
            position = rest + Vector3.up * Mathf.Sin((_starTime - 2.4f - 1.9f) * 2.1f) * 0.28f;
        }

        _star.transform.position = position;
        if (_starModel != null)
        {
            _starModel.Rotate(0f, 150f * dt, 0f, Space.World);
        }

        if (_starLight != null)
        {
            _starLight.intensity = 2.8f + Mathf.Sin(Time.time * 5f) * 0.7f;
        }

        // Pickup is checked only on the host and only after the star has come to rest.
        if (!host || _starTime < 4.3f)
        {
            return;
        }

        List<PlayerAvatar> players = PlayablePlayers();
        for (int i = 0; i < players.Count; i++)
        {
            PlayerAvatar player = players[i];
            if (player == null)
            {
                continue;
            }

            Vector3 playerPosition = player.transform.position;
            // A player within 1.9 horizontally and 2.6 vertically takes the star. The reward is an
            // int from 55 to 70, sent as a float, and the loop stops after the first taker.
            if (FlatDistance(playerPosition, position) <= 1.9f && Mathf.Abs(playerPosition.y - position.y) <= 2.6f)
            {
                int reward = Random.Range(55, 71);
                object[] payload = { (byte)9, position.x, position.y, position.z, (float)reward };
                HandleBossAction(9, payload);
                AlranixBowserPlugin.RaiseBossAction(payload);
                break;
            }
        }
    }

    private void PickupStar(Vector3 position, int reward)
    {
        // The flag makes a repeated pickup payload do nothing.
        if (_starTaken)
        {
            return;
        }

        _starTaken = true;
        Explosion(position, 1.7f, new Color(1f, 0.9f, 0.4f));
        Explosion(position + Vector3.up * 0.8f, 1f, new Color(1f, 0.95f, 0.6f));
        BowserAudio.PlayFirst(1f, "bowser_star_pickup", "bowser_star");

        ClearStar();
        SemiFunc.UIFocusText("STAR GET!\nBOWSER IS DEFEATED - Team earns $" + reward + "K", new Color(1f, 0.88f, 0.35f), Color.white, 6f);

        // The win, the exit delay (at least 2 s) and the award happen only on the host.
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            _won = true;
            _exitTimer = Mathf.Max(2f, AlranixBowserPlugin.Settings.ExitDelaySeconds.Value);
            AwardVictory(reward);
        }
    }

    private void ClearStar()
    {
        if (_star != null)
        {
            Object.Destroy(_star);
        }

        _star = null;
        _starModel = null;
        _starLight = null;
    }

    /// <summary>
    /// Adds the reward to both the run's currency and its total haul, then refreshes the currency
    /// display.
    /// </summary>
    private void AwardVictory(int reward)
    {
        SemiFunc.StatSetRunCurrency(SemiFunc.StatGetRunCurrency() + reward);
        SemiFunc.StatSetRunTotalHaul(SemiFunc.StatGetRunTotalHaul() + reward);
        if (CurrencyUI.instance != null)
        {
            CurrencyUI.instance.FetchCurrency();
        }
    }

    /// <summary>
    /// Counts down once after a win. Parking the timer at 999 stops repeat requests, and the level
    /// only changes if the run is still on the boss level.
    /// </summary>
    private void AdvanceAfterWin(float dt)
    {
        if (!_won || _exitTimer > 900f)
        {
            return;
        }

        _exitTimer -= dt;
        if (_exitTimer > 0f)
        {
            return;
        }

        _exitTimer = 999f;
        Time.timeScale = 1f;
        if (RunManager.instance != null && AlranixBowserPlugin.IsBowserLevel(RunManager.instance.levelCurrent))
        {
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.LevelWin);
        }
    }

    private static float FlatDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    /// <summary>
    /// Accepts floats and ints; any other type reads as 0.
    /// </summary>
    private static float ToFloat(object value)
    {
        if (value is float f) return f;
        if (value is int i) return i;
        return 0f;
    }

    private static Vector3 ReadVector(object[] data, int start)
    {
        return new Vector3(ToFloat(data[start]), ToFloat(data[start + 1]), ToFloat(data[start + 2]));
    }

    /// <summary>
    /// Kept as a class, so TickMissiles can update list entries in place without writing them back.
    /// </summary>
    private sealed class Missile
    {
        public Vector3 Position;
        public Vector3 Velocity;
        public bool Bomb;
        /// <summary>
        /// Seconds since spawn; after 7 the missile impacts wherever it is.
        /// </summary>
        public float Life;
        public GameObject Body;
        public Light Glow;
    }
}
