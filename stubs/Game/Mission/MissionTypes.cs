// Stand-in for the game, written for this project: the mission's game classes the plug-in finds by name.
using System.Collections.Generic;
using UnityEngine;

public class Module : MonoBehaviour { }

public class LightManager : MonoBehaviour
{
    public static LightManager instance;
    public List<PropLight> propLights = new();
    public List<PropLightEmission> propEmissions = new();
    public Transform lightCullTarget;
    public float cullDistance = 14f;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // Lamps farther than cullDistance from the target are switched off by deactivating them, as the game does.
    void Update()
    {
        if (!lightCullTarget) return;
        foreach (var lamp in propLights)
            if (lamp && lamp.lightComponent)
                lamp.lightComponent.gameObject.SetActive(Vector3.Distance(lamp.transform.position, lightCullTarget.position) <= cullDistance);
    }
}

public class PropLight : MonoBehaviour
{
    public Light lightComponent;
    public float originalIntensity;
    public bool turnedOff;
    public bool levelLight = true;
}

public class PropLightEmission : MonoBehaviour
{
    public MeshRenderer meshRenderer;
    public Material material;
    public Color originalEmission;
    public bool turnedOff;
    public bool levelLight = true;
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName = "Player";
    public bool isLocal;
    public Photon.Pun.PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public Transform playerTransform;
    public Transform lowPassRaycastPoint;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public bool isMenuAvatar;
    public bool expressionAvatar;
    public Transform headLookAtTransform;
    public Transform attachPointJawTop;
}

// Opens the jaw (a negative pitch) in proportion to the loudness the player's voice chat reports.
public class PlayerAvatarTalkAnimation : MonoBehaviour
{
    public GameObject objectToRotate;
    public float rotationMaxAngle = 30f;
    public PlayerVoiceChat playerVoiceChat;
    float current;

    void Update()
    {
        if (!objectToRotate) return;
        float target = playerVoiceChat ? Mathf.Clamp01(playerVoiceChat.clipLoudness * 4f) * rotationMaxAngle : 0f;
        current = Mathf.Lerp(current, target, Mathf.Clamp01(Time.deltaTime * 20f));
        objectToRotate.transform.localRotation = Quaternion.Euler(-current, 0f, 0f);
    }
}

public class EnemyParent : MonoBehaviour { }
public class Enemy : MonoBehaviour { }
public class PhysGrabObject : MonoBehaviour { }
public class PhysGrabHinge : MonoBehaviour { }
public class TruckDoor : MonoBehaviour { }
public class ValuableObject : MonoBehaviour { }
public class Interaction : MonoBehaviour { }
public class ExtractionPoint : MonoBehaviour { public int haulGoal = 5000; public int haulCurrent; }

public class RoomVolume : MonoBehaviour
{
    public ReverbPreset ReverbPreset;
    public bool priorityVolume;
    public int priority;
}

public class ReverbPreset
{
    public float dryLevel, room = -1000f, roomHF = -300f, decayTime = 1.5f, decayHFRatio = 0.8f, reflections = -600f,
        reflectDelay = 0.02f, reverb = -200f, reverbDelay = 0.03f, diffusion = 100f, density = 100f,
        hfReference = 5000f, roomLF, lfReference = 250f;
}
