// Stand-in for the game's players and grabbables: the local player's controller, each player's
// avatar (network-instantiated, so every client has everyone's), health, the grab beam and
// grabbable objects. Hurt lowers health and a player at 0 is dead; HurtOther hurts the avatar's
// owner; a grab is refused, and held grabs drop, while an object's grab-disable timer runs. Added
// for the host's part: PlayerController.Move (the input) and PhysGrabber.Grab/Release.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public sealed class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public const float WalkSpeed = 3f;
    public const float SprintSpeed = 6f;

    public Rigidbody rb;
    public float EnergyStart = 40f;
    public float EnergyCurrent = 40f;
    public PlayerAvatar playerAvatarScript;
    private bool _sprinting;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    /// <summary>Walks, or sprints while energy lasts, along the flat direction.</summary>
    public void Move(Vector3 direction, bool sprint)
    {
        direction.y = 0f;
        _sprinting = sprint && EnergyCurrent > 0f && direction.sqrMagnitude > 0.01f;
        Vector3 flat = direction.normalized * (_sprinting ? SprintSpeed : WalkSpeed);
        rb.velocity = new Vector3(flat.x, rb.velocity.y, flat.z);
    }

    private void FixedUpdate()
    {
        if (_sprinting)
        {
            EnergyCurrent = Mathf.Max(0f, EnergyCurrent - 5f * Time.deltaTime);
        }
    }
}

public sealed class PlayerLocalCamera : MonoBehaviour
{
    public Transform GetOverrideTransform() => transform;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public PhotonView photonView;
    private bool isDisabled;
    private bool deadSet;

    internal static GameObject CreateTemplate()
    {
        var template = new GameObject("Player Avatar");
        template.SetActive(false);
        DontDestroyOnLoad(template);
        template.AddComponent<PhotonView>();
        template.AddComponent<PlayerAvatar>();
        template.AddComponent<PlayerHealth>();
        template.AddComponent<PhysGrabber>();
        return template;
    }

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        playerHealth = GetComponent<PlayerHealth>();
        physGrabber = GetComponent<PhysGrabber>();
        physGrabber.playerAvatar = this;
    }

    private void Start()
    {
        GameDirector.instance.PlayerList.Add(this);
        if (photonView.IsMine)
        {
            PlayerController.instance.playerAvatarScript = this;
        }
    }

    /// <summary>The local avatar follows the local player's body.</summary>
    private void Update()
    {
        if (photonView.IsMine && PlayerController.instance != null)
        {
            transform.position = PlayerController.instance.transform.position;
        }
    }

    public void Spawn(Vector3 position, Quaternion rotation) => photonView.RPC("SpawnRPC", RpcTarget.All, position, rotation);

    private void SpawnRPC(Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (photonView.IsMine)
        {
            PlayerController.instance.transform.position = position;
            PlayerController.instance.rb.velocity = Vector3.zero;
        }

        LevelGenerator.Instance.PlayerSpawned();
    }

    internal void PlayerDeath()
    {
        deadSet = true;
        isDisabled = true;
    }
}

public sealed class PlayerHealth : MonoBehaviour
{
    public int health = 100;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByOther = false)
    {
        if (health <= 0)
        {
            return;
        }

        health = Mathf.Max(0, health - damage);
        if (health == 0)
        {
            GetComponent<PlayerAvatar>().PlayerDeath();
        }
    }

    /// <summary>Hurts this avatar on its owner's client.</summary>
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByOther = false)
    {
        GetComponent<PhotonView>().RPC("HurtOtherRPC", RpcTarget.All, damage, hurtPosition, savingGrace, enemyIndex);
    }

    private void HurtOtherRPC(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        if (GetComponent<PhotonView>().IsMine)
        {
            Hurt(damage, savingGrace, enemyIndex, true);
        }
    }
}

public sealed class PhysGrabber : MonoBehaviour
{
    public const float Range = 4f;

    public bool grabbed;
    public PlayerAvatar playerAvatar;
    public PhysGrabObject grabbedPhysGrabObject;

    /// <summary>Grabs the object if it is in reach and accepts the grab.</summary>
    public bool Grab(PhysGrabObject target)
    {
        Release();
        Vector3 eye = playerAvatar.transform.position + Vector3.up * 1.5f;
        if (target == null || Vector3.Distance(eye, target.transform.position) > Range || !target.GrabStarted(this))
        {
            return false;
        }

        grabbed = true;
        grabbedPhysGrabObject = target;
        return true;
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
        }

        grabbed = false;
        grabbedPhysGrabObject = null;
    }
}

public sealed class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    private float grabDisableTimer;

    internal bool GrabStarted(PhysGrabber grabber)
    {
        if (grabDisableTimer > 0f)
        {
            return false;
        }

        playerGrabbing.Add(grabber);
        return true;
    }

    /// <summary>While the grab-disable timer runs, every hold is dropped.</summary>
    private void Update()
    {
        if (grabDisableTimer <= 0f)
        {
            return;
        }

        grabDisableTimer -= Time.deltaTime;
        foreach (PhysGrabber grabber in playerGrabbing.ToArray())
        {
            grabber.Release();
        }
    }
}

public sealed class PhysGrabObjectImpactDetector : MonoBehaviour
{
    private bool isNotValuable;
}
