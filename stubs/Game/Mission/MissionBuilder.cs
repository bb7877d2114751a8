// Stand-in for the game, written for this project: builds the generated mission (rooms, players, enemies, props, effects, sounds).
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Rendering;

internal static class MissionBuilder
{
    static Texture2D blank;
    static AudioClip sounds;

    internal static void Build()
    {
        blank = new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "Level Albedo" };
        sounds = MissionWav.LoadClip(GameSettings.Sounds);
        if (!SessionManager.instance) new GameObject("Session Manager").AddComponent<SessionManager>().micDeviceCurrent = "";
        var lights = new GameObject("Light Manager").AddComponent<LightManager>();
        var follow = BuildLighting();

        var hallway = Room("Module - Hallway", new Vector3(0f, 0f, 0f), new Color(0.55f, 0.5f, 0.45f), lights, false);
        var kitchen = Room("Module - Kitchen", new Vector3(14f, 0f, 0f), new Color(0.4f, 0.5f, 0.55f), lights, true);
        Box("Stairs", null, new Vector3(7f, 0.6f, 6f), new Vector3(2f, 0.4f, 4f), Mat("Stairs", new Color(0.35f, 0.3f, 0.25f)))
            .transform.rotation = Quaternion.Euler(20f, 35f, 0f);
        Loop("Ambience", hallway.transform, new Vector3(2f, 2f, 2f), 0.35f, 1f);
        Loop("Radio", kitchen.transform, new Vector3(-2f, 1f, 3f), 0.5f, 1.2f);

        var door = Prop<PhysGrabHinge>("Door (Clone)", hallway.transform, new Vector3(4.9f, 1.1f, 0f), new Vector3(0.1f, 2.2f, 1.2f), new Color(0.5f, 0.3f, 0.2f));
        door.gameObject.AddComponent<MissionSwing>().axis = Vector3.up;
        var truckDoor = Prop<TruckDoor>("Truck Door", null, new Vector3(-7f, 1.5f, 0f), new Vector3(0.2f, 3f, 3f), new Color(0.3f, 0.3f, 0.35f), false);
        truckDoor.gameObject.AddComponent<MissionMover>().offset = new Vector3(0f, 2.5f, 0f);

        var local = Player("Player (Clone)", "Tester", true, 1001, new Vector3(0f, 0f, -1f));
        lights.lightCullTarget = follow.target = local.transform.parent;
        Player("Player (Clone)", "Remote Tester", false, 2001, new Vector3(12f, 0f, 2f));
        Enemy(new Vector3(3f, 0f, 3f));

        var vase = Prop<ValuableObject>("Valuable Vase (Clone)", null, new Vector3(-2f, 0.4f, 3f), new Vector3(0.4f, 0.8f, 0.4f), new Color(0.2f, 0.4f, 0.8f));
        vase.gameObject.AddComponent<PhysGrabObject>();
        vase.gameObject.AddComponent<MissionSwing>().axis = Vector3.forward;
        var cart = Prop<PhysGrabObject>("Cart (Clone)", null, new Vector3(-3f, 0.5f, -3f), new Vector3(1.2f, 0.8f, 0.8f), new Color(0.6f, 0.6f, 0.6f));
        cart.gameObject.AddComponent<MissionMover>().offset = new Vector3(2f, 0f, 0f);
        Prop<Rigidbody>("Crate", null, new Vector3(16f, 0.5f, -3f), Vector3.one, new Color(0.6f, 0.45f, 0.2f)).gameObject.AddComponent<MissionSwing>().axis = Vector3.up;
        Prop<Rigidbody>("Menu Stuff", null, new Vector3(0f, 10f, 0f), Vector3.one, Color.white);

        var extraction = Prop<ExtractionPoint>("Extraction Point", null, new Vector3(-4f, 0.1f, -4f), new Vector3(2f, 0.2f, 2f), new Color(0.2f, 0.8f, 0.3f), false);
        var display = new GameObject("Haul Display");
        display.transform.SetParent(extraction.transform, false);
        display.transform.localPosition = new Vector3(0f, 8f, 0f);
        var text = display.AddComponent<TMPro.TextMeshPro>();
        text.font = Font();
        text.text = "$0 / $" + extraction.haulGoal;
        var button = Prop<Interaction>("Button", null, new Vector3(-4.8f, 1.2f, -2f), new Vector3(0.1f, 0.3f, 0.3f), Color.red, false);
        button.gameObject.AddComponent<MissionMover>().offset = new Vector3(0.08f, 0f, 0f);
        Effects();

        var canvas = new GameObject("HUD Canvas").AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        Box("HUD Quad", canvas.transform, Vector3.zero, Vector3.one, Mat("HUD", Color.white));

        var director = new GameObject("Mission Director").AddComponent<MissionDirector>();
        director.vase = vase.gameObject; director.cart = cart.transform; director.extraction = extraction; director.text = text;
    }

    // The game's prefab assets, loaded at start: the mission level's module prefabs (its PrefabRefs) and the pooled player, enemy,
    // door, valuable and item prefabs (RunManager.singleplayerPool), each built as the mission builds its instances.
    internal static void Prefabs(RunManager run, Level level)
    {
        blank = new Texture2D(512, 512, TextureFormat.RGBA32, false) { name = "Level Albedo" };
        foreach (var (name, color, backLamp) in new[] { ("Module - Hallway", new Color(0.55f, 0.5f, 0.45f), false), ("Module - Kitchen", new Color(0.4f, 0.5f, 0.55f), true) })
        {
            level.ModulePrefabs.Add(new PrefabRef { PrefabName = name, ResourcePath = "Level/Mission/" + name });
            Asset("Level/Mission/" + name, Room(name, Vector3.zero, color, null, backLamp).gameObject);
        }
        run.singleplayerPool["Player"] = Asset("Player", Player("Player", "Player", true, 0, Vector3.zero).transform.parent.gameObject);
        run.singleplayerPool["Enemies/Enemy - Duck"] = Asset("Enemies/Enemy - Duck", Enemy(Vector3.zero));
        run.singleplayerPool["Items/Door"] = Asset("Items/Door", Prop<PhysGrabHinge>("Door", null, Vector3.zero, new Vector3(0.1f, 2.2f, 1.2f), new Color(0.5f, 0.3f, 0.2f)).gameObject);
        var vase = Prop<ValuableObject>("Valuable Vase", null, Vector3.zero, new Vector3(0.4f, 0.8f, 0.4f), new Color(0.2f, 0.4f, 0.8f));
        vase.gameObject.AddComponent<PhysGrabObject>();
        run.singleplayerPool["Valuables/Valuable Vase"] = Asset("Valuables/Valuable Vase", vase.gameObject);
        run.singleplayerPool["Items/Cart"] = Asset("Items/Cart", Prop<PhysGrabObject>("Cart", null, Vector3.zero, new Vector3(1.2f, 0.8f, 0.8f), new Color(0.6f, 0.6f, 0.6f)).gameObject);
    }

    static GameObject Asset(string path, GameObject prefab)
    {
        prefab.name = prefab.name.Replace(" (Clone)", "");
        Resources.Register(path, prefab);
        return prefab;
    }

    static TMPro.TMP_FontAsset font;

    // The game's one font: a distance-field material over a blank atlas, made once and kept for every mission.
    internal static TMPro.TMP_FontAsset Font()
    {
        if (font) return font;
        var atlas = new Texture2D(256, 256, TextureFormat.RGBA32, false) { name = "Font Atlas SDF" };
        var material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Mission Font SDF Material" };
        material.SetTexture("_MainTex", atlas);
        return font = new TMPro.TMP_FontAsset { name = "Mission Font SDF", material = material };
    }

    static MissionCameraFollow BuildLighting()
    {
        var skyShader = Shader.Find("Skybox/Procedural");
        if (skyShader) RenderSettings.skybox = new Material(skyShader) { name = "Level Sky" };
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.3f, 0.32f, 0.4f);
        RenderSettings.ambientEquatorColor = new Color(0.2f, 0.2f, 0.22f);
        RenderSettings.ambientGroundColor = new Color(0.08f, 0.07f, 0.06f);
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = 0.6f;
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogColor = new Color(0.1f, 0.1f, 0.12f);
        RenderSettings.fogDensity = 0.04f;

        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        var follow = cameraObject.AddComponent<MissionCameraFollow>();
        Lamp("Main Light", cameraObject.transform, new Vector3(0f, 0f, 0.5f), LightType.Spot, 1.2f);
        Lamp("Rim Light", cameraObject.transform, new Vector3(0.5f, 0.5f, -0.5f), LightType.Point, 0.4f);
        MissionPostProcessing.Attach(cameraObject);
        return follow;
    }

    static Module Room(string name, Vector3 position, Color color, LightManager lights, bool backLamp)
    {
        var room = new GameObject(name + " (Clone)").AddComponent<Module>();
        room.transform.position = position;
        var material = Mat(name, color);
        Box("Floor", room.transform, new Vector3(0f, -0.1f, 0f), new Vector3(10f, 0.2f, 10f), material);
        var walls = new GameObject("Walls").transform;
        walls.SetParent(room.transform, false);
        Box("Wall North", walls, new Vector3(0f, 1.5f, 5f), new Vector3(10f, 3f, 0.2f), material);
        var west = Box("Wall West", walls, new Vector3(-5f, 1.5f, 0f), new Vector3(0.2f, 3f, 10f), material);
        Box("Skirting", west.transform, new Vector3(0.6f, -0.45f, 0f), new Vector3(1f, 0.05f, 1f), Mat("Skirting", color * 0.6f));
        Box("Hidden Crate", room.transform, new Vector3(3f, 0.5f, -3f), Vector3.one, material).SetActive(false);
        Box("Disabled Panel", room.transform, new Vector3(-3f, 1f, 4.8f), new Vector3(1f, 1f, 0.1f), material).GetComponent<MeshRenderer>().enabled = false;
        var mount = new GameObject("Lamp Mount").transform;
        mount.SetParent(room.transform, false);
        mount.localPosition = new Vector3(0f, 2.8f, 0f);
        RegisterLamp(lights, Lamp("Lamp", mount, Vector3.zero, LightType.Point, 1.5f));
        if (backLamp) RegisterLamp(lights, Lamp("Back Lamp", room.transform, new Vector3(4f, 2.5f, 4f), LightType.Point, 1.1f));
        var bulbMaterial = Mat("Bulb", Color.white);
        bulbMaterial.SetColor("_EmissionColor", new Color(1f, 0.9f, 0.7f));
        var bulb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        bulb.name = "Bulb";
        bulb.transform.SetParent(mount, false);
        bulb.transform.localScale = Vector3.one * 0.2f;
        var bulbRenderer = bulb.GetComponent<MeshRenderer>();
        bulbRenderer.sharedMaterial = bulbMaterial;
        var emission = bulb.AddComponent<PropLightEmission>();
        emission.meshRenderer = bulbRenderer; emission.material = bulbMaterial; emission.originalEmission = bulbMaterial.GetColor("_EmissionColor");
        if (lights) lights.propEmissions.Add(emission);
        var volume = new GameObject("Room Volume");
        volume.transform.SetParent(room.transform, false);
        volume.transform.localPosition = new Vector3(0f, 1.5f, 0f);
        var trigger = volume.AddComponent<BoxCollider>();
        trigger.isTrigger = true; trigger.size = new Vector3(10f, 3f, 10f);
        volume.AddComponent<RoomVolume>().ReverbPreset = new ReverbPreset { decayTime = backLamp ? 0.9f : 1.8f };
        return room;
    }

    static Light Lamp(string name, Transform parent, Vector3 local, LightType type, float intensity)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var light = go.AddComponent<Light>();
        light.type = type; light.intensity = intensity; light.range = 12f; light.color = new Color(1f, 0.92f, 0.8f);
        return light;
    }

    static void RegisterLamp(LightManager lights, Light light)
    {
        var prop = light.gameObject.AddComponent<PropLight>();
        prop.lightComponent = light; prop.originalIntensity = light.intensity;
        if (lights) lights.propLights.Add(prop);
    }

    static Material Mat(string name, Color color)
    {
        var material = new Material(Shader.Find("Standard")) { name = name };
        material.SetColor("_Color", color);
        material.SetTexture("_MainTex", blank);
        material.SetFloat("_Glossiness", 0.3f);
        return material;
    }

    static GameObject Box(string name, Transform parent, Vector3 local, Vector3 scale, Material material)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        go.transform.localScale = scale;
        go.GetComponent<MeshRenderer>().sharedMaterial = material;
        return go;
    }

    // A root (or room child) holding the game component and, for physical props, a kinematic body; its mesh is a child so the root keeps unit scale.
    static T Prop<T>(string name, Transform parent, Vector3 position, Vector3 size, Color color, bool body = true) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = position;
        var component = go.AddComponent<T>();
        if (body) (component as Rigidbody ?? go.AddComponent<Rigidbody>()).isKinematic = true;
        Box("Mesh", go.transform, Vector3.zero, size, Mat(name.Replace(" (Clone)", ""), color));
        return component;
    }

    static AudioSource Loop(string name, Transform parent, Vector3 local, float volume, float pitch)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = local;
        var source = go.AddComponent<AudioSource>();
        source.clip = sounds; source.loop = true; source.volume = volume; source.pitch = pitch;
        source.spatialBlend = 1f; source.minDistance = 2f; source.maxDistance = 30f;
        if (sounds) source.Play();
        return source;
    }

    internal static GameObject Enemy(Vector3 position)
    {
        var parent = new GameObject("Enemy - Duck (Clone)").AddComponent<EnemyParent>();
        parent.transform.position = position;
        var enable = new GameObject("Enable").transform;
        enable.SetParent(parent.transform, false);
        var controller = new GameObject("Controller");
        controller.transform.SetParent(enable, false);
        controller.AddComponent<Enemy>();
        controller.AddComponent<Rigidbody>().isKinematic = true;
        var body = Box("Body", controller.transform, new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 0.6f, 0.8f), Mat("Duck", new Color(0.9f, 0.8f, 0.2f)));
        Box("Head", body.transform, new Vector3(0f, 0.9f, 0.4f), new Vector3(0.5f, 0.5f, 0.4f), Mat("Duck Head", new Color(0.9f, 0.8f, 0.2f)));
        var animator = controller.AddComponent<Animator>();
        MissionAnimation.Setup(animator);
        var patrol = controller.AddComponent<MissionPatrol>();
        patrol.animator = animator; patrol.center = position; patrol.radius = 2f;
        var voice = controller.AddComponent<AudioSource>();
        voice.spatialBlend = 1f; voice.minDistance = 1f; voice.maxDistance = 25f;
        patrol.quack = voice; patrol.clip = sounds;
        return parent.gameObject;
    }

    static PlayerAvatar Player(string name, string playerName, bool isLocal, int viewId, Vector3 position)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        var controller = new GameObject("Player Avatar Controller");
        controller.transform.SetParent(root.transform, false);
        var avatar = controller.AddComponent<PlayerAvatar>();
        var view = controller.AddComponent<PhotonView>();
        view.ViewID = viewId; view.IsMine = isLocal;
        avatar.playerName = playerName; avatar.isLocal = isLocal; avatar.photonView = view; avatar.playerTransform = controller.transform;
        controller.AddComponent<Rigidbody>().isKinematic = true;
        controller.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.8f, 0.6f);

        var visualsObject = new GameObject("Player Visuals");
        visualsObject.transform.SetParent(root.transform, false);
        var visuals = visualsObject.AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals = visuals;
        var bodyMaterial = new Material(Shader.Find("Stand-in/Character")) { name = playerName + " Body" };
        bodyMaterial.SetColor("_AlbedoColor", isLocal ? new Color(0.8f, 0.3f, 0.3f) : new Color(0.3f, 0.5f, 0.8f));
        bodyMaterial.SetTexture("_AlbedoTex", blank);
        var skin = MissionSkin.Build(visualsObject.transform, bodyMaterial);
        visuals.headLookAtTransform = skin.head; visuals.attachPointJawTop = skin.jaw;
        var eyes = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        eyes.name = "Eyes";
        eyes.transform.SetParent(skin.head, false);
        eyes.transform.localPosition = new Vector3(0f, 0.1f, 0.15f);
        eyes.transform.localScale = new Vector3(0.25f, 0.08f, 0.05f);
        var eyeMaterial = Mat(playerName + " Eyes", Color.white);
        eyes.GetComponent<MeshRenderer>().sharedMaterial = eyeMaterial;
        var animator = visualsObject.AddComponent<Animator>();
        MissionAnimation.Setup(animator);

        var voiceObject = new GameObject("Voice");
        voiceObject.transform.SetParent(controller.transform, false);
        voiceObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var output = voiceObject.AddComponent<AudioSource>();
        output.spatialBlend = 1f; output.minDistance = 2f; output.maxDistance = 50f;
        var chat = voiceObject.AddComponent<PlayerVoiceChat>();
        chat.playerAvatar = avatar; chat.audioSource = output;
        if (!isLocal)
        {
            var speaker = voiceObject.AddComponent<Speaker>();
            chat.speaker = speaker;
            if (MissionWav.TryRead(GameSettings.Voice, out var samples, out var channels, out var rate))
            {
                speaker.RemoteVoice = new RemoteVoiceLink(new VoiceInfo { SamplingRate = rate, Channels = channels });
                var feed = voiceObject.AddComponent<MissionVoiceFeed>();
                feed.speaker = speaker; feed.voiceChat = chat; feed.samples = samples; feed.channels = channels; feed.rate = rate;
            }
        }
        var talk = visualsObject.AddComponent<PlayerAvatarTalkAnimation>();
        talk.objectToRotate = skin.jaw.gameObject; talk.rotationMaxAngle = 25f; talk.playerVoiceChat = chat;

        var motion = root.AddComponent<MissionWalker>();
        motion.animator = animator; motion.skin = skin; motion.center = position; motion.radius = isLocal ? 3f : 1.5f;
        var look = visualsObject.AddComponent<MissionPlayerLook>();
        look.body = skin.renderer; look.eyes = eyeMaterial;
        return avatar;
    }

    static void Effects()
    {
        var sprite = new Material(Shader.Find("Sprites/Default")) { name = "Effect Sprite" };
        sprite.SetTexture("_MainTex", blank);
        var dust = new GameObject("Dust Particles");
        dust.transform.SetPositionAndRotation(new Vector3(1f, 0.2f, 1f), Quaternion.Euler(-90f, 0f, 0f));
        var particles = dust.AddComponent<ParticleSystem>();
        var main = particles.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = 64;
        main.startLifetime = 3f; main.startSpeed = 0.4f; main.startSize = 0.15f;
        var emission = particles.emission;
        emission.rateOverTime = 5f;
        var particleRenderer = dust.GetComponent<ParticleSystemRenderer>();
        particleRenderer.renderMode = ParticleSystemRenderMode.Billboard; particleRenderer.sharedMaterial = sprite;

        var laser = new GameObject("Laser Line").AddComponent<LineRenderer>();
        laser.useWorldSpace = true; laser.positionCount = 3; laser.widthMultiplier = 0.05f;
        laser.startColor = Color.red; laser.endColor = new Color(1f, 0.5f, 0f);
        laser.sharedMaterial = sprite;
        laser.gameObject.AddComponent<MissionLaser>();
    }
}
