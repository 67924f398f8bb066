/*
 * Runs one boss fight as a timed state machine in which the host computes everything and clients
 * only display it. Each host frame, HostTick drains the cooldowns and the rage and rain-bomb
 * timers, then runs one per-state tick. Next it moves the tail rigidbody in HostTail, and last it
 * smooths the transform in Apply. Attacks end in a vulnerable window where the glowing tail can be
 * grabbed. A grab throws the boss into the lava. Each throw counts a hit and raises the phase
 * until ThrowsToWin is reached and the boss dies. GetState and ApplyState pack and unpack the
 * shared fields. Clients then only call ClientTick. The calls go in this order: Create, then
 * AssignTail and BeginIntro, then ticking, and Dispose at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Alranix.REPO.Bowser;

internal sealed class BowserBoss
{
    /// <summary>
    /// State ids are sent as plain ints by GetState and read back by ApplyState, so host and
    /// clients must use the same numbers. Build starts in StateWaiting. StateDone stops HostTick
    /// completely.
    /// </summary>
    private const int StateIntro = 0;
    private const int StateIdle = 1;
    private const int StateMove = 2;
    private const int StateFire = 3;
    private const int StateBalls = 4;
    private const int StatePound = 5;
    private const int StateCharge = 6;
    private const int StateSwipe = 7;
    private const int StateVulnerable = 8;
    private const int StateGrabbed = 9;
    private const int StateThrown = 10;
    private const int StateReturn = 11;
    private const int StateDying = 12;
    private const int StateDone = 13;
    private const int StateWaiting = 14;

    /// <summary>
    /// Set true either by TickDying after its five-second sink or by ApplyState when a client
    /// receives StateDone.
    /// </summary>
    public bool DeathComplete { get; private set; }

    public int Hits => _hits;
    public int Phase => _phase;

    /// <summary>
    /// Animation ids are indexes into AnimNames. For example, AnimBall = 8 selects "ThrowBall" and
    /// AnimRage = 31 selects "SurpriseAngry". Indexes that have no constant here, such as 7, 15, 19
    /// and 20, are never requested.
    /// </summary>
    private const int AnimWait = 0;
    private const int AnimMove = 1;
    private const int AnimFireSign = 2;
    private const int AnimFireStart = 3;
    private const int AnimFireLoop = 4;
    private const int AnimFireEnd = 5;
    private const int AnimBallSign = 6;
    private const int AnimBall = 8;
    private const int AnimBallEnd = 9;
    private const int AnimPoundSign = 10;
    private const int AnimPoundStart = 11;
    private const int AnimPoundAir = 12;
    private const int AnimPoundLand = 13;
    private const int AnimPoundLandEnd = 14;
    private const int AnimSwipeStart = 16;
    private const int AnimSwipe = 17;
    private const int AnimSwipeEnd = 18;
    private const int AnimJump = 21;
    private const int AnimJumpEnd = 22;
    private const int AnimSwoon = 23;
    private const int AnimCollide = 26;
    private const int AnimDownLand = 27;
    private const int AnimDie = 29;
    private const int AnimAngry = 30;
    private const int AnimRage = 31;

    /// <summary>
    /// Animator state names passed to CrossFadeInFixedTime. Their order must match the ids above.
    /// There are 33 entries, and PlayAnim skips the crossfade for any id outside 0 to 32.
    /// </summary>
    private static readonly string[] AnimNames =
    {
        "Wait", "Move", "FireBeamSign", "FireBeamStart", "FireBeam", "FireBeamEnd",
        "ThrowBallSign", "ThrowBallStart", "ThrowBall", "ThrowBallEnd",
        "HipDropSign", "HipDropStart", "HipDrop", "HipDropLand", "HipDropLandEnd",
        "AttackTailSign", "AttackTailStart", "AttackTail", "AttackTailEnd",
        "JumpSign", "JumpStart", "Jump", "JumpEnd", "Swoon", "DamageL", "DamageR",
        "DamageCollide", "DownLand", "DownLandEnd", "Die", "Angry", "SurpriseAngry", "Surprise"
    };

    private BowserRuntime _runtime;
    private BowserArenaInfo _arena;
    private Transform _root;
    private GameObject _model;
    private Animator _animator;
    private Transform _tailBone;
    private Transform _headBone;
    private Transform _mouthBone;
    private Renderer[] _renderers;
    /// <summary>
    /// Computed once in Build as the lift that puts the scaled mesh's lowest point at the root's
    /// height. The two offsets below are added on top of it every frame.
    /// </summary>
    private float _modelYOffset;
    /// <summary>
    /// Eased correction from UpdateGroundFix that keeps the feet on the platform in grounded
    /// states.
    /// </summary>
    private float _groundFix;
    /// <summary>
    /// Extra eased drop, which moves toward -1.85 only while the boss is vulnerable.
    /// </summary>
    private float _poseGroundOffset;
    /// <summary>
    /// Last speed given to SetAnim. Apply copies it to the animator every frame, and GetState sends
    /// it to clients.
    /// </summary>
    private float _animSpeed = 1f;

    private ParticleSystem _fireParticles;
    private Light _fireLight;
    private Transform _fireAnchor;

    private GameObject _tailGlow;
    private Light _tailGlowLight;

    /// <summary>
    /// Grab object and its rigidbody, set by AssignTail. HostTail moves the rigidbody to follow the
    /// tail bone, and ParkTail moves it out of the arena after a throw.
    /// </summary>
    private PhysGrabObject _tail;
    private Rigidbody _tailRb;

    /// <summary>
    /// Position and yaw set by the host ticks and sent by GetState. The transform follows the
    /// smoothed copies _renderPos and _renderYaw, not these values.
    /// </summary>
    private Vector3 _pos;
    private float _yaw;
    private int _state;
    private int _animId;
    /// <summary>
    /// Starts at 1. TickReturn raises it to min(hits + 1, 3). It scales speed, damage, the grab
    /// window, ball count and charge availability.
    /// </summary>
    private int _phase = 1;
    private int _hits;
    /// <summary>
    /// These three bools travel to clients as bits 1, 2 and 4 of the flags value in GetState.
    /// </summary>
    private bool _tailWindow;
    private bool _fireActive;
    private bool _raged;

    private Vector3 _renderPos;
    private float _renderYaw;
    /// <summary>
    /// Direction of the previous throw. GrabDirection falls back to it when no better direction is
    /// found.
    /// </summary>
    private Vector3 _lastGrabDirection;
    private float _timer;
    /// <summary>
    /// Sub-step marker for multi-stage states. Stages use the whole numbers 0, 1, 2 and 3, and code
    /// compares against the halves 0.5, 1.5 and 2.5. TickSwipe also uses 1.3 to mark that its hit
    /// has landed within stage 1.
    /// </summary>
    private float _sub;
    /// <summary>
    /// Delay after the intro during which TickIdle only turns. It holds back both swipes and
    /// attacks.
    /// </summary>
    private float _grace;
    /// <summary>
    /// Drains at dt × SpeedScale, so it runs out sooner in later phases and while raged. TickIntro
    /// overwrites this starting value with 1.2.
    /// </summary>
    private float _attackCooldown = 2.5f;
    private float _swipeCooldown;
    private float _fireTick;
    private float _windowRemaining;
    private float _rageTimer;
    /// <summary>
    /// Lava-rain bomb counter and spacing timer. HostTick processes them whatever the current
    /// state, except while the boss is dying.
    /// </summary>
    private int _rainBombsLeft;
    private float _rainBombTimer;
    /// <summary>
    /// Makes sure the nine-bomb rain starts only the first time phase 3 is reached.
    /// </summary>
    private bool _lavaRainDone;
    private int _ballsLeft;
    private float _ballTimer;
    /// <summary>
    /// Start and end points reused by the move, pound, charge, throw and return states. Each Begin
    /// method or stage change overwrites them before use.
    /// </summary>
    private Vector3 _from;
    private Vector3 _target;
    private Vector3 _chargeDir;
    /// <summary>
    /// Lava point where the last throw landed. TickReturn rises from here.
    /// </summary>
    private Vector3 _splash;
    /// <summary>
    /// Players already hit by the current charge, so each is hurt at most once per charge.
    /// BeginCharge clears it.
    /// </summary>
    private readonly HashSet<PlayerAvatar> _chargeVictims = new HashSet<PlayerAvatar>();

    /// <summary>
    /// Sets _runtime and _arena before Build, because Build reads _arena right away to parent the
    /// anchor and place the boss.
    /// </summary>
    public static BowserBoss Create(BowserRuntime runtime, BowserArenaInfo arena)
    {
        BowserBoss result = new BowserBoss { _runtime = runtime, _arena = arena };
        result.Build();
        return result;
    }

    private void Build()
    {
        GameObject anchor = new GameObject("Alranix Bowser");
        // Parenting with worldPositionStays false places the new anchor at the holder's own
        // origin.
        anchor.transform.SetParent(_arena.BossHolder, false);
        _root = anchor.transform;

        _model = BowserModel.CreateInstance(_root);
        if (_model != null)
        {
            // The mesh is lifted so its lowest bounds point rests on the anchor's ground point.
            float scale = BowserModel.ComputeScale(_model);
            _model.transform.localScale = Vector3.one * scale;
            Bounds bounds = BowserModel.ComputeBounds(_model);
            // Worked example: with the root at y 10 and the scaled mesh's bounds bottom at 8.7,
            // the offset is 1.3.
            _modelYOffset = _root.position.y - bounds.min.y;
            _model.transform.localPosition = new Vector3(0f, _modelYOffset, 0f);

            _animator = _model.GetComponentInChildren<Animator>(true);
            _tailBone = BowserModel.FindTailBone(_model);
            _headBone = BowserModel.FindBone(_model, "head", false);
            _mouthBone = BowserModel.FindBone(_model, "mouth", false);
            // Collected while the model is still active, so these are the renderers active at
            // build time. UpdateGroundFix reads their bounds each frame.
            _renderers = _model.GetComponentsInChildren<Renderer>(false);
            foreach (SkinnedMeshRenderer sr in _model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Keeps skinned bounds following the animated pose even when off screen.
                // UpdateGroundFix relies on those bounds to find the lowest point.
                sr.updateWhenOffscreen = true;
            }

            // BuildTailGlow needs _tailBone, which was found above. Both must run before the model
            // is deactivated.
            BuildFireAnchor();
            BuildTailGlow();
            // Hidden until the arena reveal; BeginIntro brings it up.
            _model.SetActive(false);
        }
        else
        {
            // Without a model, Apply still moves _root. The animator, ground fix and effects then
            // stay null and are skipped.
            AlranixBowserPlugin.Log.LogError("Alranix Bowser model unavailable, fight cannot start.");
        }

        _state = StateWaiting;
        // Waits hidden 26 units above the centre. The render copies start equal to the real values
        // so the first Apply does not glide in from the world origin.
        _pos = _arena.Center + Vector3.up * 26f;
        _yaw = 180f;
        _renderPos = _pos;
        _renderYaw = _yaw;
        _lastGrabDirection = Forward();
        _timer = 0f;

        // _animId already defaults to 0 (AnimWait), so this call only sets the speed and does not
        // crossfade or play audio.
        SetAnim(AnimWait, 1f);
        // A half-second step gives blend = 1 − e^-7 ≈ 0.999, which snaps the root into place
        // immediately.
        Apply(0.5f);
    }

    /// <summary>
    /// Only works from StateWaiting, so repeated calls are ignored once the intro has started.
    /// </summary>
    public void BeginIntro()
    {
        if (_state != StateWaiting)
        {
            return;
        }

        _state = StateIntro;
        _timer = 0f;
        _sub = 0f;
        SetAnim(AnimJump, 1f);
        // The host shows the cue here. Clients show it from ApplyState when they first see
        // StateIntro.
        IntroCue();
    }

    private void IntroCue()
    {
        SemiFunc.UIFocusText("BOWSER\nDodge his attacks, grab the glowing tail, throw him into the lava!", new Color(1f, 0.55f, 0.15f), Color.white, 6.0f);
    }

    private void BuildFireAnchor()
    {
        GameObject anchor = new GameObject("Alranix Bowser Fire Anchor");
        // Parented to the root so it is cleaned up with it. UpdateFireAnchorTransform moves it to
        // the mouth every Apply.
        Transform parent = _root != null ? _root : _model.transform;
        anchor.transform.SetParent(parent, false);
        _fireAnchor = anchor.transform;

        _fireParticles = anchor.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = _fireParticles.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.85f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(13f, 17f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.15f, 0.95f), new Color(1f, 0.3f, 0.04f, 0.9f));
        main.maxParticles = 700;
        // World simulation space leaves emitted flames behind as the head turns, instead of
        // swinging with it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = _fireParticles.emission;
        emission.rateOverTime = 150f;
        ParticleSystem.ShapeModule shape = _fireParticles.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 16f;
        shape.radius = 0.28f;
        ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = _fireParticles.sizeOverLifetime;
        sizeOverLifetime.enabled = true;
        sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.55f, 1f, 1.8f));
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = _fireParticles.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient grad = new Gradient();
        grad.SetKeys(
            new GradientColorKey[] { new GradientColorKey(new Color(1f, 0.85f, 0.3f), 0f), new GradientColorKey(new Color(1f, 0.35f, 0.05f), 0.45f), new GradientColorKey(new Color(0.25f, 0.05f, 0.02f), 1f) },
            new GradientAlphaKey[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0.75f, 0.6f), new GradientAlphaKey(0f, 1f) });
        colorOverLifetime.color = new ParticleSystem.MinMaxGradient(grad);
        ParticleSystemRenderer psr = anchor.GetComponent<ParticleSystemRenderer>();
        Shader shader = Shader.Find("Particles/Standard Unlit");
        // Falls back to the Standard shader if the particle shader is not found.
        psr.sharedMaterial = new Material(shader != null ? shader : Shader.Find("Standard"));

        GameObject lightObj = new GameObject("Fire Light");
        lightObj.transform.SetParent(anchor.transform, false);
        // The light sits 2.4 units along the anchor's forward axis, inside the stream.
        lightObj.transform.localPosition = new Vector3(0f, 0f, 2.4f);
        _fireLight = lightObj.AddComponent<Light>();
        _fireLight.type = LightType.Point;
        _fireLight.color = new Color(1f, 0.5f, 0.1f);
        // Stays dark until Apply gives it a flickering intensity while _fireActive is true.
        _fireLight.intensity = 0f;
        _fireLight.range = 18f;

        // Cleared at build so nothing shows until Apply calls Play when fire turns on.
        _fireParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    private void BuildTailGlow()
    {
        // With no tail bone there is no glow. Apply null-checks _tailGlow and _tailGlowLight.
        if (_tailBone == null)
        {
            return;
        }

        _tailGlow = new GameObject("Alranix Bowser Tail Glow");
        _tailGlow.transform.SetParent(_tailBone, false);
        ParticleSystem ps = _tailGlow.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        // Plays on awake, but the object is deactivated below. It starts emitting when Apply
        // activates it at the start of a tail window.
        main.playOnAwake = true;
        main.startLifetime = 0.7f;
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.2f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.35f, 1f), new Color(1f, 0.7f, 0.1f, 1f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 46f;
        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.55f;
        ParticleSystemRenderer psr = _tailGlow.GetComponent<ParticleSystemRenderer>();
        Shader shader = Shader.Find("Particles/Standard Unlit");
        psr.sharedMaterial = new Material(shader != null ? shader : Shader.Find("Standard"));

        GameObject lightObj = new GameObject("Tail Light");
        lightObj.transform.SetParent(_tailGlow.transform, false);
        _tailGlowLight = lightObj.AddComponent<Light>();
        _tailGlowLight.type = LightType.Point;
        _tailGlowLight.color = new Color(1f, 0.82f, 0.25f);
        _tailGlowLight.intensity = 2.4f;
        _tailGlowLight.range = 7f;

        _tailGlow.SetActive(false);
    }

    public void AssignTail(PhysGrabObject tail)
    {
        _tail = tail;
        // A null tail is accepted and clears the rigidbody too, so HostTail does nothing.
        _tailRb = tail != null ? tail.GetComponent<Rigidbody>() : null;
        BowserTail.Sanitize(tail);
    }

    public bool HasTail => _tail != null;
    public PhysGrabObject Tail => _tail;
    public Vector3 SplashPoint => _splash;

    /// <summary>
    /// Phase 1, 2 and 3 give 1.0, 1.14 and 1.28. Rage multiplies by 1.2, so a raged phase-3 boss
    /// moves at 1.536×.
    /// </summary>
    private float SpeedScale => (1f + 0.14f * (_phase - 1)) * (_raged ? 1.2f : 1f);

    private int ScaleDamage(int damage)
    {
        // Worked example: base 25 in phase 3 with DamageScale 1 gives mul 1.24 and 31 damage.
        // Max(1, …) means even a zero scale still deals 1.
        float mul = (1f + 0.12f * (_phase - 1)) * (AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.DamageScale.Value : 1f);
        return Mathf.Max(1, Mathf.RoundToInt(damage * mul));
    }

    private float WindowSeconds(float typeScale)
    {
        // Worked example: a 6 s base in phase 2 with typeScale 1.05 gives 6 × 0.85 × 1.05 ≈ 5.36
        // s.
        float baseSeconds = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.GrabWindowSeconds.Value : 6f;
        float phaseScale = _phase == 1 ? 1f : _phase == 2 ? 0.85f : 0.7f;
        return baseSeconds * phaseScale * typeScale;
    }

    // ---------------------------------------------------------------- host update

    public void HostTick(float dt, List<PlayerAvatar> players)
    {
        // Returning here also skips HostTail and Apply, so the transform stays where the dying
        // sink left it.
        if (_state == StateDone)
        {
            return;
        }

        // Attack cooldown drains faster with SpeedScale, while the swipe cooldown drains in plain
        // seconds.
        _attackCooldown -= dt * SpeedScale;
        _swipeCooldown -= dt;

        if (_rageTimer > 0f)
        {
            // Rage is only started by TickReturn, with 12 s. It ends here by clearing _raged.
            _rageTimer -= dt;
            if (_rageTimer <= 0f)
            {
                _raged = false;
            }
        }

        // Bombs follow their own timer alongside any state. The first comes after 0.5 s and then
        // one every 0.16 s, so nine bombs span about 1.78 s.
        if (_rainBombsLeft > 0 && _state != StateDying && _state != StateDone)
        {
            _rainBombTimer -= dt;
            if (_rainBombTimer <= 0f)
            {
                _rainBombTimer = 0.16f;
                _rainBombsLeft--;
                LaunchRainBomb(players);
            }
        }

        // States with no case here, such as StateWaiting, still go on to HostTail and Apply below.
        switch (_state)
        {
            case StateIntro:
                TickIntro(dt);
                break;
            case StateIdle:
                TickIdle(dt, players);
                break;
            case StateMove:
                TickMove(dt, players);
                break;
            case StateFire:
                TickFire(dt, players);
                break;
            case StateBalls:
                TickBalls(dt, players);
                break;
            case StatePound:
                TickPound(dt, players);
                break;
            case StateCharge:
                TickCharge(dt, players);
                break;
            case StateSwipe:
                TickSwipe(dt, players);
                break;
            case StateVulnerable:
                TickVulnerable(dt);
                break;
            case StateThrown:
                TickThrown(dt);
                break;
            case StateReturn:
                TickReturn(dt);
                break;
            case StateDying:
                TickDying(dt);
                break;
        }

        HostTail();
        Apply(dt);
    }

    private void TickIntro(float dt)
    {
        _timer += dt;
        // Falls from the sky onto the platform, then roars.
        float fall = Mathf.Clamp01(_timer / 1.35f);
        // Squaring the fraction makes the fall speed up. At 0.675 s, fall is 0.5, so the boss has
        // covered 25% and is 15 units up. The first tick snaps _pos from Build's +26 down to +20,
        // and Apply smooths that jump.
        _pos = Vector3.Lerp(_arena.Center + Vector3.up * 20f, _arena.Center, fall * fall);

        // _sub makes the landing shockwave and JumpEnd fire once, on the first tick at or after
        // 1.35 s.
        if (_timer >= 1.35f && _sub < 0.5f)
        {
            _sub = 1f;
            Action(3, _pos.x, _pos.y, _pos.z, 6.0f, 9.0f);
            SetAnim(AnimJumpEnd, 1f);
        }

        // Same one-shot pattern as the landing: _sub 2 stops the Angry animation from being
        // requested again.
        if (_timer >= 1.9f && _sub < 1.5f)
        {
            _sub = 2f;
            SetAnim(AnimAngry, 1f);
        }

        if (_timer >= 4.0f)
        {
            _sub = 0f;
            _timer = 0f;
            // The 1.2 s attack cooldown keeps draining during the 1.5 s grace, so an attack can
            // follow as soon as the grace ends.
            _grace = 1.5f;
            _attackCooldown = 1.2f;
            _state = StateIdle;
            SetAnim(AnimWait, 1f);
        }
    }

    private void TickIdle(float dt, List<PlayerAvatar> players)
    {
        // The boss turns toward the nearest player at 120°/s even during grace.
        PlayerAvatar target = Nearest(players);
        if (target != null)
        {
            FaceToward(target.transform.position, dt, 120f);
        }

        if (_grace > 0f)
        {
            _grace -= dt;
            return;
        }

        // Checked before the attack cooldown, so a player within 4.6 flat units triggers a swipe
        // whenever the swipe cooldown is over, even mid attack cooldown.
        if (target != null && _swipeCooldown <= 0f && FlatDistance(_pos, target.transform.position) < 4.6f)
        {
            BeginSwipe();
            return;
        }

        if (_attackCooldown > 0f || target == null)
        {
            return;
        }

        ChooseAttack(players, target);
    }

    private void ChooseAttack(List<PlayerAvatar> players, PlayerAvatar target)
    {
        // Worked example: dist 14 in phase 1 first has a 55% chance to walk. Otherwise fire is 0,
        // balls 3, pound 2.6 and charge 0, for a total of 5.6. A pick of 0.7 gives 3.92, which
        // selects pound. Balls always weigh 3, so the total is never zero.
        float dist = FlatDistance(_pos, target.transform.position);
        // Closers and charges open positions, walking is the filler.
        if (dist > 13f && Random.value < 0.55f)
        {
            BeginMove(target);
            return;
        }

        float pick = Random.value;
        float wFire = dist <= 13.5f ? 3f : 0f;
        float wBalls = 3f;
        float wPound = dist <= 15f ? 2.6f : 0f;
        float wCharge = _phase >= 2 ? 2.8f : 0f;
        float total = wFire + wBalls + wPound + wCharge;
        float value = pick * total;
        if (value < wFire)
        {
            BeginFire();
        }
        else if (value < wFire + wBalls)
        {
            BeginBalls();
        }
        else if (value < wFire + wBalls + wPound)
        {
            BeginPound(players);
        }
        else
        {
            BeginCharge(target);
        }
    }

    private void BeginMove(PlayerAvatar target)
    {
        _state = StateMove;
        _timer = 0f;
        Vector3 toTarget = target.transform.position - _pos;
        toTarget.y = 0f;
        // Stops 8 units short of the target along the line from the boss. ClampToArena then keeps
        // the point 2.2 inside the edge at platform height.
        Vector3 dest = target.transform.position - toTarget.normalized * 8f;
        _target = ClampToArena(dest, 2.2f);
        SetAnim(AnimMove, SpeedScale);
    }

    private void TickMove(float dt, List<PlayerAvatar> players)
    {
        _timer += dt;
        Vector3 toDest = _target - _pos;
        toDest.y = 0f;
        // Covers 3.4 units per second × SpeedScale. Only the flat distance counts because toDest.y
        // is zeroed, so _pos.y is left unchanged.
        float step = 3.4f * SpeedScale * dt;
        // Ends on arrival or after 4.5 s so a moving target cannot drag the walk out. The 0.35
        // cooldown makes the next attack come quickly.
        if (toDest.magnitude <= step || _timer > 4.5f)
        {
            _state = StateIdle;
            _attackCooldown = 0.35f;
            SetAnim(AnimWait, 1f);
            return;
        }

        _pos += toDest.normalized * step;
        FaceToward(_pos + toDest, dt, 200f);
    }

    private void BeginFire()
    {
        _state = StateFire;
        _timer = 0f;
        _sub = 0f;
        _fireTick = 0f;
        SetAnim(AnimFireSign, 1f);
    }

    /// <summary>
    /// Stages are 1.05 s wind-up, 0.5 s open mouth, 3.4 s stream and 0.8 s end, followed by a grab
    /// window at full length.
    /// </summary>
    private void TickFire(float dt, List<PlayerAvatar> players)
    {
        _timer += dt;
        PlayerAvatar target = Nearest(players);

        if (_sub < 0.5f)
        {
            if (_timer >= 1.05f)
            {
                _sub = 1f;
                _timer = 0f;
                SetAnim(AnimFireStart, 1f);
            }
            return;
        }

        if (_sub < 1.5f)
        {
            if (_timer >= 0.50f)
            {
                _sub = 2f;
                _timer = 0f;
                // FireBeamStart holds the mouth open; the stream ignites on the loop.
                _fireActive = true;
                SetAnim(AnimFireLoop, 1f);
            }
            return;
        }

        if (_sub < 2.5f)
        {
            // Tracking stream sweeps slowly toward the target.
            if (target != null)
            {
                // The stream turns at 40, 46 or 52°/s by phase, slowly enough that players can
                // outrun it.
                FaceToward(target.transform.position, dt, 34f + 6f * _phase);
            }

            _fireTick -= dt;
            if (_fireTick <= 0f)
            {
                // The first damage tick lands as the stream starts, then one every 0.45 s, for
                // about eight ticks over 3.4 s.
                _fireTick = 0.45f;
                DamageCone(players, 15.5f, 42f, ScaleDamage(8));
            }

            if (_timer >= 3.4f)
            {
                _sub = 3f;
                _timer = 0f;
                _fireActive = false;
                SetAnim(AnimFireEnd, 1f);
            }
            return;
        }

        if (_timer >= 0.8f)
        {
            BeginVulnerable(1.0f);
        }
    }

    private void BeginBalls()
    {
        _state = StateBalls;
        _timer = 0f;
        _sub = 0f;
        // Phase 1, 2 and 3 throw 3, 5 and 7 fireballs.
        _ballsLeft = 1 + _phase * 2;
        _ballTimer = 0f;
        SetAnim(AnimBallSign, 1f);
    }

    private void TickBalls(float dt, List<PlayerAvatar> players)
    {
        _timer += dt;
        PlayerAvatar target = Nearest(players);
        if (target != null)
        {
            FaceToward(target.transform.position, dt, 90f);
        }

        if (_sub < 0.5f)
        {
            if (_timer >= 0.85f)
            {
                _sub = 1f;
                _timer = 0f;
                SetAnim(AnimBall, 1.1f);
            }
            return;
        }

        // Throws one ball right after the wind-up, then one every 0.52 s. Ball attacks end without
        // a grab window.
        if (_ballsLeft > 0)
        {
            _ballTimer -= dt;
            if (_ballTimer <= 0f)
            {
                _ballTimer = 0.52f;
                _ballsLeft--;
                ThrowFireball(players);
            }
            return;
        }

        if (_sub < 1.5f)
        {
            _sub = 2f;
            _timer = 0f;
            SetAnim(AnimBallEnd, 1f);
        }
        else if (_timer >= 0.7f)
        {
            _state = StateIdle;
            // Dividing by SpeedScale shortens the rest in later phases and while raged.
            _attackCooldown = Random.Range(1.4f, 2.4f) / SpeedScale;
            SetAnim(AnimWait, 1f);
        }
    }

    private void ThrowFireball(List<PlayerAvatar> players)
    {
        PlayerAvatar target = RandomAlive(players);
        Vector3 origin = MouthPosition();
        // Aim is jittered up to ±1.3 on x and z. With no player, the aim is 9 units ahead, clamped
        // inside the platform.
        Vector3 aim = target != null
            ? target.transform.position + new Vector3(Random.Range(-1.3f, 1.3f), 0f, Random.Range(-1.3f, 1.3f))
            : ClampToArena(_pos + Forward() * 9f, 2f);
        float time = 1.35f;
        Vector3 delta = aim - origin;
        float gravity = 14f;
        Vector3 velocity = delta / time;
        // Solves the launch velocity for a 1.35 s flight under gravity 14. Vertical speed is dy/t
        // + ½gt. For example, a drop of 3 gives −2.22 + 9.45 ≈ 7.23.
        velocity.y = (aim.y - origin.y) / time + 0.5f * gravity * time;
        Action(1, origin.x, origin.y, origin.z, velocity.x, velocity.y, velocity.z);
    }

    private void BeginPound(List<PlayerAvatar> players)
    {
        // Lands on a random list entry rather than the nearest player, and on the arena centre if
        // the list is empty.
        PlayerAvatar target = RandomAlive(players);
        _state = StatePound;
        _timer = 0f;
        _sub = 0f;
        _from = _pos;
        Vector3 aim = target != null ? target.transform.position : _arena.Center;
        _target = ClampToArena(aim, 2.0f);
        SetAnim(AnimPoundStart, 1f);
    }

    /// <summary>
    /// Stages are 0.42 s crouch, a 1.05 s jump arc, a 0.55 s landing and a 0.6 s recovery, followed
    /// by a grab window at 0.75×.
    /// </summary>
    private void TickPound(float dt, List<PlayerAvatar> players)
    {
        _timer += dt;
        if (_sub < 0.5f)
        {
            if (_timer >= 0.42f)
            {
                _sub = 1f;
                _timer = 0f;
                SetAnim(AnimPoundAir, 1f);
            }
            return;
        }

        if (_sub < 1.5f)
        {
            float t = Mathf.Clamp01(_timer / 1.05f);
            Vector3 pos = Vector3.Lerp(_from, _target, t);
            // A sine bump adds up to 6 units of height at the midpoint (t = 0.5) on top of the
            // straight line.
            pos.y = Mathf.Lerp(_from.y, _target.y, t) + Mathf.Sin(t * Mathf.PI) * 6f;
            _pos = pos;
            // Aims past the target along the jump direction, so the heading stays steady when the
            // boss is almost on the landing point.
            FaceToward(_target + (_target - _from), dt, 250f);
            if (t >= 1f)
            {
                _sub = 2f;
                _timer = 0f;
                _pos = _target;
                SetAnim(AnimPoundLand, 1f);
                Action(2, _pos.x, _pos.y, _pos.z);
                // Landing damage uses full 3D distance within 5.2, so a player high above the
                // impact is missed.
                DamageNear(players, _pos, 5.2f, ScaleDamage(25));
            }
            return;
        }

        if (_sub < 2.5f)
        {
            if (_timer >= 0.55f)
            {
                _sub = 3f;
                _timer = 0f;
                SetAnim(AnimPoundLandEnd, 1f);
            }
            return;
        }

        if (_timer >= 0.6f)
        {
            BeginVulnerable(0.75f);
        }
    }

    private void BeginCharge(PlayerAvatar target)
    {
        _state = StateCharge;
        _timer = 0f;
        _sub = 0f;
        _chargeVictims.Clear();
        // The target's position is fixed here. Later movement by that player only affects the
        // charge through the turn made during the wind-up.
        _target = target.transform.position;
        // The yell leads the charge that follows.
        SetAnim(AnimRage, 1f);
    }

    private void TickCharge(float dt, List<PlayerAvatar> players)
    {
        _timer += dt;
        if (_sub < 0.5f)
        {
            FaceToward(_target, dt, 160f);
            if (_timer >= 0.95f)
            {
                _sub = 1f;
                _timer = 0f;
                Vector3 dir = _target - _pos;
                dir.y = 0f;
                // The charge line is fixed from the boss's position after the 0.95 s wind-up. If
                // the target point is almost underneath the boss, it charges straight ahead.
                _chargeDir = dir.sqrMagnitude > 0.01f ? dir.normalized : Forward();
                SetAnim(AnimMove, 2.3f);
            }
            return;
        }

        float speed = 15f * SpeedScale;
        _pos += _chargeDir * speed * dt;
        // Yaw is set directly to the charge line rather than eased.
        _yaw = Mathf.Atan2(_chargeDir.x, _chargeDir.z) * Mathf.Rad2Deg;
        for (int i = 0; i < players.Count; i++)
        {
            PlayerAvatar player = players[i];
            if (player == null || _chargeVictims.Contains(player))
            {
                continue;
            }

            // Uses a flat 2.9 unit radius. The victim set limits each player to one hit per
            // charge.
            if (FlatDistance(_pos, player.transform.position) < 2.9f)
            {
                _chargeVictims.Add(player);
                HurtPlayer(player, ScaleDamage(28));
                Action(3, _pos.x, _pos.y, _pos.z, 4.2f, 13f);
            }
        }

        // Stops 1.7 short of the platform edge or after 3.5 s, pulls back inside with a 1.6
        // margin, and opens a grab window at 1.05×.
        if (FlatDistance(_arena.Center, _pos) >= _arena.PlatformRadius - 1.7f || _timer > 3.5f)
        {
            _pos = ClampToArena(_pos, 1.6f);
            _sub = 2f;
            _timer = 0f;
            SetAnim(AnimCollide, 1f);
            Action(3, _pos.x, _pos.y, _pos.z, 4.5f, 10f);
            BeginVulnerable(1.05f);
        }
    }

    private void BeginSwipe()
    {
        _state = StateSwipe;
        _timer = 0f;
        _sub = 0f;
        // The cooldown starts counting when the swipe begins, so the full swipe (about 1.7 s) uses
        // part of its 5.5 s.
        _swipeCooldown = 5.5f;
        SetAnim(AnimSwipeStart, 1.15f);
    }

    private void TickSwipe(float dt, List<PlayerAvatar> players)
    {
        _timer += dt;
        if (_sub < 0.5f)
        {
            if (_timer >= 0.35f)
            {
                _sub = 1f;
                _timer = 0f;
                SetAnim(AnimSwipe, 1.15f);
            }
            return;
        }

        if (_sub < 1.5f)
        {
            // The hit comes 0.34 s into the swipe stage. Setting _sub to 1.3 stops it repeating
            // and keeps the code in this stage until 0.85 s.
            if (_timer >= 0.34f && _sub < 1.25f)
            {
                _sub = 1.3f;
                // Full 3D radius 4.8 around the boss, at 16 base damage.
                DamageNear(players, _pos, 4.8f, ScaleDamage(16));
                Action(3, _pos.x, _pos.y, _pos.z, 5.5f, 12f);
            }

            if (_timer >= 0.85f)
            {
                _sub = 2f;
                _timer = 0f;
                SetAnim(AnimSwipeEnd, 1f);
            }
            return;
        }

        if (_timer >= 0.5f)
        {
            _state = StateIdle;
            _attackCooldown = Random.Range(0.8f, 1.6f) / SpeedScale;
            SetAnim(AnimWait, 1f);
        }
    }

    private void BeginVulnerable(float typeScale)
    {
        _state = StateVulnerable;
        _timer = 0f;
        _windowRemaining = WindowSeconds(typeScale);
        _tailWindow = true;
        _fireActive = false;
        // The boss is dropped to platform height at once. The render height is limited to 0.4
        // above the platform so smoothing does not leave the model hanging in the air after a
        // pound or charge.
        _pos.y = _arena.PlatformY;
        _renderPos.y = Mathf.Min(_renderPos.y, _arena.PlatformY + 0.4f);
        SetAnim(AnimDownLand, 1f);
    }

    private void TickVulnerable(float dt)
    {
        _windowRemaining -= dt;
        _pos.y = Mathf.MoveTowards(_pos.y, _arena.PlatformY, 12f * dt);

        // Polled every tick. As soon as any grab is seen, the throw starts and the remaining
        // window time is dropped.
        if (BowserTail.IsGrabbed(_tail))
        {
            BeginLaunch();
            return;
        }

        if (_windowRemaining <= 0f)
        {
            EndWindow();
        }
    }

    private void BeginLaunch()
    {
        Vector3 tailPos = _tail != null ? _tail.transform.position : _pos;
        // Flattened before use so the throw always heads out horizontally toward the lava.
        Vector3 push = GrabDirection(tailPos, PrimaryGrabber());
        push.y = 0f;
        if (push.sqrMagnitude < 0.01f)
        {
            push = Forward();
        }

        push = push.normalized;
        _lastGrabDirection = push;
        _from = _pos;
        // Worked example: with a platform radius of 12, the landing point is 19.5 units from the
        // centre on the grab side, at lava height.
        Vector3 dest = _arena.Center + push * (_arena.PlatformRadius + 7.5f);
        dest.y = _arena.LavaY;
        _target = dest;
        _state = StateThrown;
        _tailWindow = false;
        _timer = 0f;
        SetAnim(AnimCollide, 1f);
        BowserAudio.PlayFirst(1f, "bowser_hurt");
        if (_tail != null)
        {
            BowserTail.LockGrab(_tail);
        }
    }

    private void EndWindow()
    {
        _tailWindow = false;
        // _state is set before SetAnim so that PlayAnim sees StateIdle and plays the Angry roar.
        _state = StateIdle;
        _attackCooldown = 1.1f / SpeedScale;
        SetAnim(AnimAngry, 1f);
    }

    private void TickThrown(float dt)
    {
        _timer += dt;
        float duration = 1.55f;
        float t = Mathf.Clamp01(_timer / duration);
        Vector3 pos = Vector3.Lerp(_from, _target, t);
        // A 1.55 s arc peaking 10 units up at the midpoint, spinning 460°/s.
        pos.y = Mathf.Lerp(_from.y, _target.y, t) + Mathf.Sin(t * Mathf.PI) * 10f;
        _pos = pos;
        _yaw += 460f * dt;

        if (t < 1f)
        {
            return;
        }

        _hits++;
        _splash = new Vector3(_pos.x, _arena.LavaY, _pos.z);
        // _hits is sent as the first float after the subtype, followed by the splash point.
        Action(4, _hits, _splash.x, _splash.y, _splash.z);
        ParkTail();

        // Default 3. A setting of 1 or less ends the fight on the first throw.
        int needed = AlranixBowserPlugin.Settings != null ? AlranixBowserPlugin.Settings.ThrowsToWin.Value : 3;
        if (_hits >= needed)
        {
            _state = StateDying;
            _timer = 0f;
            _pos = _splash + Vector3.up * 1.4f;
            SetAnim(AnimDie, 1f);
            Action(6, _splash.x, _splash.y, _splash.z);
        }
        else
        {
            _state = StateReturn;
            _timer = 0f;
            _sub = 0f;
            // The boss waits 5 units below the splash until TickReturn launches it back.
            _pos = _splash + Vector3.down * 5f;
        }
    }

    private void ParkTail()
    {
        if (_tailRb == null)
        {
            return;
        }

        // Zeroes motion and moves the tail 30 units below the centre. HostTail leaves it there
        // during return and dying and snaps it back to the bone once the boss is grounded again.
        _tailRb.velocity = Vector3.zero;
        _tailRb.angularVelocity = Vector3.zero;
        _tailRb.position = _arena.Center + Vector3.down * 30f;
    }

    private PhysGrabber PrimaryGrabber()
    {
        if (_tail == null || _tail.playerGrabbing == null)
        {
            return null;
        }

        // Scans from the end of the list and returns the first grabber whose grabbed flag is set.
        for (int i = _tail.playerGrabbing.Count - 1; i >= 0; i--)
        {
            PhysGrabber grabber = _tail.playerGrabbing[i];
            if (grabber != null && grabber.grabbed)
            {
                return grabber;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries directions in order. First it uses player to tail when they are more than 0.2 flat
    /// apart. Next comes the grabber's camera forward, then the root minus the tail bone, then the
    /// previous throw direction, and last the boss's forward.
    /// </summary>
    private Vector3 GrabDirection(Vector3 proxy, PhysGrabber grabber)
    {
        if (grabber != null && grabber.playerAvatar != null)
        {
            Vector3 fromPlayer = proxy - grabber.playerAvatar.transform.position;
            fromPlayer.y = 0f;
            if (fromPlayer.sqrMagnitude > 0.04f)
            {
                return fromPlayer.normalized;
            }

            Transform cam = grabber.playerAvatar.localCamera != null ? grabber.playerAvatar.localCamera.GetOverrideTransform() : grabber.transform;
            if (cam != null)
            {
                Vector3 camFlat = cam.forward;
                camFlat.y = 0f;
                if (camFlat.sqrMagnitude > 0.04f)
                {
                    return camFlat.normalized;
                }
            }
        }

        if (_tailBone != null)
        {
            // Pointing from the tail bone to the body throws the boss away from the tail side.
            Vector3 writhe = _root.position - _tailBone.position;
            writhe.y = 0f;
            if (writhe.sqrMagnitude > 0.04f)
            {
                return writhe.normalized;
            }
        }

        return _lastGrabDirection.sqrMagnitude > 0.04f ? _lastGrabDirection.normalized : Forward();
    }

    private void TickReturn(float dt)
    {
        _timer += dt;
        if (_sub < 0.5f)
        {
            // Waits 2.6 s under the lava, then jumps from 1 unit below the lava surface to the
            // arena centre.
            if (_timer >= 2.6f)
            {
                _sub = 1f;
                _timer = 0f;
                _from = new Vector3(_splash.x, _arena.LavaY - 1f, _splash.z);
                _target = _arena.Center;
                SetAnim(AnimJump, 1f);
            }
            return;
        }

        if (_sub < 1.5f)
        {
            float t = Mathf.Clamp01(_timer / 1.35f);
            Vector3 pos = Vector3.Lerp(_from, _target, t);
            // A 1.35 s arc peaking 9 units above the straight line.
            pos.y = Mathf.Lerp(_from.y, _target.y, t) + Mathf.Sin(t * Mathf.PI) * 9f;
            _pos = pos;
            if (t >= 1f)
            {
                _sub = 2f;
                _timer = 0f;
                // Worked example: after one hit the phase becomes 2, after two it becomes 3, and
                // it stays at 3 after that.
                _phase = Mathf.Min(_hits + 1, 3);
                _raged = true;
                _rageTimer = 12f;
                Action(5, _phase);
                SetAnim(AnimAngry, 1f);
                // The rain runs only the first time phase 3 is reached. It brings nine bombs,
                // starting 0.5 s later.
                if (_phase >= 3 && !_lavaRainDone)
                {
                    _lavaRainDone = true;
                    _rainBombsLeft = 9;
                    _rainBombTimer = 0.5f;
                }
            }
            return;
        }

        // After 1.4 s of Angry the boss goes idle with a 0.9 s cooldown. Angry plays no roar here,
        // because PlayAnim skips it in StateReturn.
        if (_timer >= 1.4f)
        {
            _state = StateIdle;
            _attackCooldown = 0.9f;
            SetAnim(AnimWait, 1f);
        }
    }

    private void TickDying(float dt)
    {
        _timer += dt;
        // Over the 5 s the boss sinks 3.75 units while turning 14°/s.
        _pos += Vector3.down * 0.75f * dt;
        _yaw += dt * 14f;
        if (_timer >= 5f)
        {
            _state = StateDone;
            DeathComplete = true;
        }
    }

    private void LaunchRainBomb(List<PlayerAvatar> players)
    {
        // About 55% of bombs aim near a random player with ±2.5 jitter. The rest land uniformly
        // within 85% of the platform radius.
        PlayerAvatar target = Random.value < 0.55f ? RandomAlive(players) : null;
        Vector3 point;
        if (target != null)
        {
            point = target.transform.position + new Vector3(Random.Range(-2.5f, 2.5f), 0f, Random.Range(-2.5f, 2.5f));
        }
        else
        {
            Vector2 offset = Random.insideUnitCircle * (_arena.PlatformRadius * 0.85f);
            point = _arena.Center + new Vector3(offset.x, 0f, offset.y);
        }

        // Each axis is clamped on its own, which keeps points inside the square around the
        // platform rather than the circle.
        float clampedX = Mathf.Clamp(point.x, _arena.Center.x - _arena.PlatformRadius, _arena.Center.x + _arena.PlatformRadius);
        float clampedZ = Mathf.Clamp(point.z, _arena.Center.z - _arena.PlatformRadius, _arena.Center.z + _arena.PlatformRadius);
        // Only x and z are sent. The receiving handler gets no height.
        Action(7, clampedX, clampedZ);
    }

    // ---------------------------------------------------------------- tail physics

    private void HostTail()
    {
        if (_tail == null || _tailRb == null || _tailBone == null)
        {
            return;
        }

        // While returning or dying, the rigidbody is left where ParkTail put it and only the grab
        // is locked.
        if (_state == StateDying || _state == StateDone || _state == StateReturn)
        {
            BowserTail.LockGrab(_tail);
            return;
        }

        // The tail follows a point 0.35 above the tail bone.
        Vector3 proxy = _tailBone.position + Vector3.up * 0.35f;
        if (_tailWindow)
        {
            Vector3 delta = proxy - _tailRb.position;
            // Damped spring: 0.82 of the old velocity is kept, and the factors 9 × 60 × 0.02 =
            // 10.8 add 10.8 × deltaTime × offset. At 60 fps that pull is 0.18 × offset per frame.
            _tailRb.velocity = _tailRb.velocity * 0.82f + delta * 9f * Time.deltaTime * 60f * 0.02f;
            if (delta.magnitude > 3f)
            {
                // A tail left more than 3 units behind is moved back to the bone at once.
                _tailRb.position = proxy;
            }
        }
        else
        {
            // Outside a window the tail is pinned to the bone's pose every frame and its grab is
            // locked.
            _tailRb.velocity = Vector3.zero;
            _tailRb.angularVelocity = Vector3.zero;
            _tailRb.position = proxy;
            _tailRb.rotation = _tailBone.rotation;
            BowserTail.LockGrab(_tail);
        }
    }

    // ---------------------------------------------------------------- shared

    public void ClientTick(float dt)
    {
        // Clients run only the smoothing and effects, working from the values last set by
        // ApplyState.
        Apply(dt);
    }

    private void Apply(float dt)
    {
        if (_root == null)
        {
            return;
        }

        // Only switches activeSelf when it disagrees with the rule that the model is shown in
        // every state except StateWaiting.
        if (_model != null && _model.activeSelf == (_state == StateWaiting))
        {
            _model.SetActive(_state != StateWaiting);
        }

        // Frame-rate independent smoothing. At 60 fps, blend = 1 − e^(−14/60) ≈ 0.21 of the gap
        // per frame.
        float blend = 1f - Mathf.Exp(-14f * dt);
        _renderPos = Vector3.Lerp(_renderPos, _pos, blend);
        _renderYaw = Mathf.LerpAngle(_renderYaw, _yaw, blend);
        _root.position = _renderPos;
        _root.rotation = Quaternion.Euler(0f, _renderYaw, 0f);
        UpdateGroundFix(dt);
        UpdateFireAnchorTransform();

        if (_animator != null)
        {
            _animator.speed = _animSpeed;
        }

        if (_fireParticles != null)
        {
            // Switches emission only when it changes. StopEmitting lets existing flames finish
            // their lifetime.
            if (_fireActive && !_fireParticles.isEmitting)
            {
                _fireParticles.Play(true);
            }
            else if (!_fireActive && _fireParticles.isEmitting)
            {
                _fireParticles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        if (_fireLight != null)
        {
            // Flicker gives an intensity between 2.6 and 4.2 while fire is on.
            _fireLight.intensity = _fireActive ? 2.6f + Mathf.PerlinNoise(Time.time * 9f, 0.3f) * 1.6f : 0f;
        }

        if (_tailGlow != null && _tailGlow.activeSelf != _tailWindow)
        {
            _tailGlow.SetActive(_tailWindow);
        }

        if (_tailGlowLight != null && _tailWindow)
        {
            // Pulses between 0.9 and 3.1 while the window is open.
            _tailGlowLight.intensity = 2.0f + Mathf.Sin(Time.time * 7f) * 1.1f;
        }
    }

    private void UpdateGroundFix(float dt)
    {
        if (_model == null)
        {
            return;
        }

        // Airborne and scripted states (intro, pound, thrown, return, dying, waiting) aim for 0 so
        // the fix eases back to none.
        bool onGround = _state == StateIdle || _state == StateMove || _state == StateFire || _state == StateBalls || _state == StateSwipe || _state == StateVulnerable || _state == StateCharge;
        float desired = 0f;
        if (onGround && _renderers != null && _renderers.Length > 0)
        {
            float lowest = float.MaxValue;
            bool any = false;
            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];
                if (r == null || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }

                float min = r.bounds.min.y;
                if (min < lowest)
                {
                    lowest = min;
                    any = true;
                }
            }

            if (any)
            {
                // The current fix is added because it already shifts the bounds being measured,
                // which makes the result an absolute target. Worked example: platform 0, lowest
                // point 0.5 and fix 0 give −0.88. The result is clamped to −8 to 4.
                desired = Mathf.Clamp(_groundFix + ((_arena.PlatformY - 0.38f) - lowest), -8f, 4f);
            }
        }

        // Prone poses sit lower, easing up again once the pose plays out.
        float poseRate = _state == StateVulnerable ? 18f : 8f;
        float poseBlend = 1f - Mathf.Exp(-poseRate * dt);
        _groundFix = Mathf.Lerp(_groundFix, desired, poseBlend);

        // The vulnerable state adds its own −1.85 drop, eased at rate 12, on top of the
        // bounds-based fix.
        float desiredPoseOffset = _state == StateVulnerable ? -1.85f : 0f;
        float poseOffsetBlend = 1f - Mathf.Exp(-12f * dt);
        _poseGroundOffset = Mathf.Lerp(_poseGroundOffset, desiredPoseOffset, poseOffsetBlend);

        _model.transform.localPosition = new Vector3(0f, _modelYOffset + _groundFix + _poseGroundOffset, 0f);
    }

    private void UpdateFireAnchorTransform()
    {
        if (_fireAnchor == null)
        {
            return;
        }

        _fireAnchor.position = MouthPosition();
        // Faces the smoothed yaw, tilted 2° down, so the stream follows the visible head.
        _fireAnchor.rotation = Quaternion.Euler(2f, _renderYaw, 0f);
    }

    private void SetAnim(int animId, float speed)
    {
        // Speed is always updated. The animation and its sound play only when the id changes, so
        // the repeated calls from ApplyState do not restart them.
        _animSpeed = speed;
        if (_animId == animId)
        {
            return;
        }

        _animId = animId;
        PlayAnim(animId);
    }

    private void PlayAnim(int animId)
    {
        if (_animator != null && animId >= 0 && animId < AnimNames.Length)
        {
            // 0.18 s crossfade. This runs on clients too, through ApplyState, so animation and
            // sound play everywhere.
            _animator.CrossFadeInFixedTime(AnimNames[animId], 0.18f);
        }

        switch (animId)
        {
            case AnimFireStart:
                BowserAudio.PlayAction("bowser_fire", 1f);
                break;
            case AnimFireEnd:
                BowserAudio.FadeAction(0.5f);
                break;
            case AnimRage:
                BowserAudio.PlayActionFirst(1f, "bowser_charge", "bowser_roar");
                break;
            case AnimAngry:
                // Cutscene intro roars; the rage barks belong to the fight phases only.
                if (_state != StateIntro && _state != StateReturn)
                {
                    BowserAudio.PlayActionFirst(1f, "bowser_roar");
                }
                break;
            case AnimPoundStart:
                BowserAudio.PlayActionFirst(1f, "bowser-jump", "bowser_pound", "bowser_roar");
                break;
            case AnimBallSign:
                BowserAudio.PlayActionFirst(0.85f, "bowser_fireball");
                break;
            case AnimJumpEnd:
                BowserAudio.PlayActionFirst(1f, "bowser_intro", "bowser_roar");
                break;
            case AnimSwoon:
            case AnimDownLand:
                BowserAudio.FadeAction(0.35f);
                BowserAudio.StopLoop();
                BowserAudio.PlayFirst(0.9f, "bowser_hurt");
                break;
            case AnimWait:
                BowserAudio.FadeAction(0.4f);
                BowserAudio.StopLoop();
                break;
            case AnimMove:
                if (_state == StateCharge)
                {
                    BowserAudio.PlayLoop("bowser-step", 1.45f, 1f);
                }
                else
                {
                    BowserAudio.FadeAction(0.4f);
                }
                break;
            case AnimCollide:
                BowserAudio.FadeAction(0.3f);
                BowserAudio.StopLoop();
                break;
            case AnimDie:
                BowserAudio.FadeAction(0.25f);
                BowserAudio.StopLoop();
                break;
        }
    }

    /// <summary>
    /// Ten entries, in this layout: x, y, z, yaw, state, animation id, animation speed, phase,
    /// hits, flags. ApplyState reads the same indexes.
    /// </summary>
    public object[] GetState()
    {
        int flags = (_tailWindow ? 1 : 0) | (_fireActive ? 2 : 0) | (_raged ? 4 : 0);
        return new object[] { _pos.x, _pos.y, _pos.z, _yaw, _state, _animId, _animSpeed, _phase, _hits, flags };
    }

    public void ApplyState(object[] data)
    {
        // Snapshots with fewer than ten entries are ignored.
        if (data == null || data.Length < 10)
        {
            return;
        }

        int previousState = _state;
        _pos = new Vector3(ToFloat(data[0]), ToFloat(data[1]), ToFloat(data[2]));
        _yaw = ToFloat(data[3]);
        // _state is assigned before SetAnim below, so PlayAnim's state-dependent sounds match what
        // the host chose.
        _state = ToInt(data[4]);
        if (previousState != StateIntro && _state == StateIntro)
        {
            IntroCue();
        }
        int animId = ToInt(data[5]);
        float speed = ToFloat(data[6]);
        _phase = ToInt(data[7]);
        _hits = ToInt(data[8]);
        int flags = ToInt(data[9]);
        _tailWindow = (flags & 1) != 0;
        _fireActive = (flags & 2) != 0;
        _raged = (flags & 4) != 0;
        SetAnim(animId, speed);
        if (_state == StateDone)
        {
            DeathComplete = true;
        }
    }

    private Vector3 MouthPosition()
    {
        // Uses the smoothed yaw, so the point matches the model on screen.
        Vector3 forward = Quaternion.Euler(0f, _renderYaw, 0f) * Vector3.forward;
        if (_mouthBone != null)
        {
            return _mouthBone.position + forward * 0.25f;
        }

        if (_headBone != null)
        {
            return _headBone.position + Vector3.up * 0.1f + forward * 1.1f;
        }

        // The last fallback is a fixed spot 3.1 up and 1.6 ahead of the root.
        return _renderPos + Vector3.up * 3.1f + Forward() * 1.6f;
    }

    private Vector3 Forward() => Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward;

    /// <summary>
    /// Points within 0.1 flat units are ignored. MoveTowardsAngle takes the shorter way around. For
    /// example, 120°/s at 60 fps turns 2° per tick.
    /// </summary>
    private void FaceToward(Vector3 point, float dt, float degreesPerSecond)
    {
        Vector3 toward = point - _pos;
        toward.y = 0f;
        if (toward.sqrMagnitude < 0.01f)
        {
            return;
        }

        float desired = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
        _yaw = Mathf.MoveTowardsAngle(_yaw, desired, degreesPerSecond * dt);
    }

    /// <summary>
    /// Always returns a point at PlatformY, within PlatformRadius − margin of the centre on the
    /// flat plane, whatever the input height.
    /// </summary>
    private Vector3 ClampToArena(Vector3 point, float margin)
    {
        Vector3 offset = point - _arena.Center;
        offset.y = 0f;
        float limit = _arena.PlatformRadius - margin;
        if (offset.magnitude > limit)
        {
            offset = offset.normalized * limit;
        }

        return new Vector3(_arena.Center.x + offset.x, _arena.PlatformY, _arena.Center.z + offset.z);
    }

    /// <summary>
    /// Measures flat distance and skips null entries. An empty list gives null, and callers check
    /// for that.
    /// </summary>
    private PlayerAvatar Nearest(List<PlayerAvatar> players)
    {
        PlayerAvatar best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i] == null)
            {
                continue;
            }

            float d = FlatDistance(_pos, players[i].transform.position);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = players[i];
            }
        }

        return best;
    }

    private static PlayerAvatar RandomAlive(List<PlayerAvatar> players)
    {
        if (players == null || players.Count == 0)
        {
            return null;
        }

        // The integer Random.Range excludes its upper bound, so the index runs from 0 to Count −
        // 1.
        return players[Random.Range(0, players.Count)];
    }

    private static float FlatDistance(Vector3 a, Vector3 b)
    {
        a.y = 0f;
        b.y = 0f;
        return Vector3.Distance(a, b);
    }

    private void DamageNear(List<PlayerAvatar> players, Vector3 point, float radius, int damage)
    {
        for (int i = 0; i < players.Count; i++)
        {
            PlayerAvatar player = players[i];
            if (player == null || player.playerHealth == null)
            {
                continue;
            }

            // Full 3D distance, so height differences count toward the radius.
            if (Vector3.Distance(player.transform.position, point) <= radius)
            {
                HurtPlayer(player, damage);
            }
        }
    }

    /// <summary>
    /// A player is hit only after four checks: the torso is within 5.5 units vertically of the
    /// mouth, within range, inside the flat half-angle, and not blocked on the Default layer.
    /// Worked example: facing +z with a player 10 ahead and 8 to the side gives about 38.7° and
    /// about 12.8 units, which is a hit for 42° and 15.5.
    /// </summary>
    private void DamageCone(List<PlayerAvatar> players, float range, float halfAngle, int damage)
    {
        Vector3 origin = MouthPosition();
        Vector3 forward = Quaternion.Euler(0f, _renderYaw, 0f) * Vector3.forward;
        // Only colliders on the Default layer block the stream.
        int layerMask = 1 << LayerMask.NameToLayer("Default");

        for (int i = 0; i < players.Count; i++)
        {
            PlayerAvatar player = players[i];
            if (player == null || player.playerHealth == null)
            {
                continue;
            }

            Vector3 torso = player.transform.position + Vector3.up * 0.8f;
            if (Mathf.Abs(torso.y - origin.y) > 5.5f)
            {
                continue;
            }

            Vector3 to = torso - origin;
            if (to.magnitude > range)
            {
                continue;
            }

            Vector3 flat = to;
            flat.y = 0f;
            if (flat.sqrMagnitude < 0.01f || Vector3.Angle(forward, flat.normalized) > halfAngle)
            {
                continue;
            }

            if (Physics.Raycast(origin, to.normalized, to.magnitude, layerMask, QueryTriggerInteraction.Ignore))
            {
                continue;
            }

            HurtPlayer(player, damage);
        }
    }

    private void HurtPlayer(PlayerAvatar player, int damage)
    {
        if (player == null || player.playerHealth == null)
        {
            return;
        }

        // Multiplayer sessions call HurtOther with the player's position, while single player
        // calls Hurt directly.
        if (SemiFunc.IsMultiplayer())
        {
            player.playerHealth.HurtOther(damage, player.transform.position, false, -1, false);
        }
        else
        {
            player.playerHealth.Hurt(damage, false, -1, false);
        }
    }

    private void Action(byte subtype, params float[] args)
    {
        // Layout is a byte subtype in slot 0 and then the boxed float arguments. Int values such
        // as _hits arrive as floats.
        object[] data = new object[args.Length + 1];
        data[0] = subtype;
        for (int i = 0; i < args.Length; i++)
        {
            data[i + 1] = args[i];
        }

        if (_runtime != null)
        {
            // Delivered to the local runtime first, then raised through the plugin with the same
            // array.
            _runtime.HandleBossAction(subtype, data);
        }

        AlranixBowserPlugin.RaiseBossAction(data);
    }

    /// <summary>
    /// Accepts boxed float or int and returns 0 for anything else. ToInt rounds floats to the
    /// nearest int.
    /// </summary>
    private static float ToFloat(object value) => value is float f ? f : value is int i ? i : 0f;
    private static int ToInt(object value) => value is int i ? i : value is float f ? Mathf.RoundToInt(f) : 0;

    public void Dispose()
    {
        if (_root != null)
        {
            // Destroying the root also removes the model, the fire anchor and the tail glow under
            // the tail bone. The tail grab object is not destroyed, only its reference is dropped.
            Object.Destroy(_root.gameObject);
        }

        _root = null;
        _tail = null;
        _tailRb = null;
    }
}
