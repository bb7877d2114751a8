// Stand-in for the game, written for this project: the small behaviours that move the mission's content in real time.
using Unity.Collections;
using UnityEngine;

public class MissionSwing : MonoBehaviour
{
    public Vector3 axis = Vector3.up;
    public float angle = 60f, speed = 1.3f;
    Quaternion rest;
    float time;
    void Start() => rest = transform.localRotation;
    void Update() { time += Time.deltaTime; transform.localRotation = rest * Quaternion.Euler(axis * (Mathf.Sin(time * speed) * angle)); }
}

public class MissionMover : MonoBehaviour
{
    public Vector3 offset;
    public float speed = 0.8f;
    Vector3 rest;
    float time;
    void Start() => rest = transform.localPosition;
    void Update() { time += Time.deltaTime; transform.localPosition = rest + offset * (0.5f - 0.5f * Mathf.Cos(time * speed)); }
}

public class MissionCameraFollow : MonoBehaviour
{
    public Transform target;
    void LateUpdate()
    {
        if (!target) return;
        Vector3 focus = target.position + new Vector3(0f, 1.5f, 0f);
        transform.position = focus + target.rotation * new Vector3(0f, 1.5f, -4f);
        transform.rotation = Quaternion.LookRotation(focus - transform.position);
    }
}

// Walks a player around a circle, driving the animator, the limbs, the blink blend shape and the skin's bones.
public class MissionWalker : MonoBehaviour
{
    public Animator animator;
    public MissionSkin skin;
    public Vector3 center;
    public float radius = 3f, speed = 0.6f;
    float time;

    void Update()
    {
        time += Time.deltaTime;
        float a = time * speed;
        transform.position = center + new Vector3(Mathf.Cos(a) * radius, 0f, Mathf.Sin(a) * radius);
        transform.rotation = Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f);
        float swing = Mathf.Sin(time * 6f) * 30f;
        if (skin != null)
        {
            skin.Limb(8, swing); skin.Limb(13, -swing); skin.Limb(17, -swing); skin.Limb(21, swing);
            skin.renderer.SetBlendShapeWeight(0, Mathf.Repeat(time, 3f) < 0.15f ? 100f : 0f);
        }
        if (!animator) return;
        animator.SetFloat("Speed", radius * speed * (1f + 0.2f * Mathf.Sin(time)));
        animator.SetInteger("State", (int)(time / 2f) % 3);
        animator.SetBool("Grounded", Mathf.Repeat(time, 4f) < 3.5f);
    }
}

public class MissionPatrol : MonoBehaviour
{
    public Animator animator;
    public Vector3 center;
    public float radius = 2f;
    public AudioSource quack;
    public AudioClip clip;
    float time, nextQuack = 1f;

    void Update()
    {
        time += Time.deltaTime;
        transform.position = center + new Vector3(Mathf.Sin(time * 0.7f) * radius, 0f, Mathf.Sin(time * 1.4f) * radius * 0.5f);
        transform.rotation = Quaternion.Euler(0f, time * 40f, 0f);
        if (animator) { animator.SetFloat("Speed", 1f + Mathf.Sin(time)); animator.SetBool("Grounded", true); animator.SetInteger("State", time > 5f ? 1 : 0); }
        if (time < nextQuack || !quack || !clip) return;
        nextQuack = time + 4f;
        quack.PlayOneShot(clip, 0.8f);
    }
}

// Hurt flashes through a property block on the body and a pulsing eye glow on the eyes' material.
public class MissionPlayerLook : MonoBehaviour
{
    public Renderer body;
    public Material eyes;
    MaterialPropertyBlock block;
    float time;
    bool flashing;

    void Update()
    {
        time += Time.deltaTime;
        if (eyes) eyes.SetColor("_EmissionColor", new Color(0.2f, 0.8f, 1f) * (0.5f + 0.5f * Mathf.Sin(time * 2f)));
        if (!body) return;
        block ??= new MaterialPropertyBlock();
        bool flash = Mathf.Repeat(time, 3f) > 2.5f;
        if (flash == flashing) return;
        flashing = flash;
        block.Clear();
        if (flash) { block.SetColor(Shader.PropertyToID("_ColorOverlay"), new Color(1f, 0.1f, 0.1f)); block.SetFloat(Shader.PropertyToID("_ColorOverlayAmount"), 0.8f); }
        body.SetPropertyBlock(block);
    }
}

public class MissionLaser : MonoBehaviour
{
    readonly Vector3[] points = new Vector3[3];
    float time;

    void Update()
    {
        time += Time.deltaTime;
        points[0] = new Vector3(-4f, 1f, 4f);
        points[1] = new Vector3(0f, 1.2f + 0.3f * Mathf.Sin(time * 2f), 4f);
        points[2] = new Vector3(4f * Mathf.Cos(time), 1f, 4f - Mathf.Abs(Mathf.Sin(time)));
        GetComponent<LineRenderer>().SetPositions(points);
    }
}

// The mission's timeline: a second enemy at 3 s, the vase broken at 6 s, an item loaded into the cart at 8 s, the haul counter.
public class MissionDirector : MonoBehaviour
{
    public GameObject vase;
    public Transform cart;
    public ExtractionPoint extraction;
    public TMPro.TextMeshPro text;
    float time;
    bool spawned, broken, loaded;

    void Update()
    {
        time += Time.deltaTime;
        if (!spawned && time >= 3f) { spawned = true; MissionBuilder.Enemy(new Vector3(16f, 0f, 3f)); }
        if (!broken && time >= 6f) { broken = true; if (vase) Destroy(vase); }
        if (!loaded && time >= 8f && cart)
        {
            loaded = true;
            var item = GameObject.CreatePrimitive(PrimitiveType.Cube);
            item.name = "Cart Item";
            item.transform.SetParent(cart, false);
            item.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            item.transform.localScale = Vector3.one * 0.4f;
        }
        if (!extraction || !text) return;
        int haul = Mathf.Min(extraction.haulGoal, (int)time * 250);
        if (haul == extraction.haulCurrent && text.text.Length > 0) return;
        extraction.haulCurrent = haul;
        text.text = "$" + haul + " / $" + extraction.haulGoal;
    }
}

internal static class MissionAnimation
{
    // The controller the game's animator uses: the parameters its scripts drive, and a trigger nothing samples.
    internal static void Setup(Animator animator)
    {
        var controller = new RuntimeAnimatorController { name = "Mission Controller" };
        controller.AddParameter("Speed", AnimatorControllerParameterType.Float);
        controller.AddParameter("State", AnimatorControllerParameterType.Int);
        controller.AddParameter("Grounded", AnimatorControllerParameterType.Bool);
        controller.AddParameter("Jump", AnimatorControllerParameterType.Trigger);
        animator.runtimeAnimatorController = controller;
    }
}

// A procedural skinned body: 25 bones, one box per bone, lower corners shared with the parent bone, and a "Blink" blend shape.
public sealed class MissionSkin
{
    public Transform[] bones;
    public Transform head, jaw;
    public SkinnedMeshRenderer renderer;
    Quaternion[] rest;

    static readonly (string name, int parent, float x, float y, float z)[] Rig =
    {
        ("Hips", -1, 0f, 0.95f, 0f), ("Spine", 0, 0f, 0.15f, 0f), ("Spine 2", 1, 0f, 0.15f, 0f), ("Chest", 2, 0f, 0.15f, 0f),
        ("Neck", 3, 0f, 0.15f, 0f), ("Head", 4, 0f, 0.12f, 0f), ("Jaw", 5, 0f, 0.02f, 0.08f),
        ("Shoulder L", 3, -0.12f, 0.08f, 0f), ("Upper Arm L", 7, -0.1f, 0f, 0f), ("Forearm L", 8, 0f, -0.25f, 0f), ("Hand L", 9, 0f, -0.22f, 0f), ("Finger L", 10, 0f, -0.08f, 0f),
        ("Shoulder R", 3, 0.12f, 0.08f, 0f), ("Upper Arm R", 12, 0.1f, 0f, 0f), ("Forearm R", 13, 0f, -0.25f, 0f), ("Hand R", 14, 0f, -0.22f, 0f), ("Finger R", 15, 0f, -0.08f, 0f),
        ("Thigh L", 0, -0.1f, -0.05f, 0f), ("Shin L", 17, 0f, -0.42f, 0f), ("Foot L", 18, 0f, -0.42f, 0f), ("Toe L", 19, 0f, -0.05f, 0.12f),
        ("Thigh R", 0, 0.1f, -0.05f, 0f), ("Shin R", 21, 0f, -0.42f, 0f), ("Foot R", 22, 0f, -0.42f, 0f), ("Toe R", 23, 0f, -0.05f, 0.12f),
    };

    public void Limb(int bone, float degrees) => bones[bone].localRotation = rest[bone] * Quaternion.Euler(degrees, 0f, 0f);

    public static MissionSkin Build(Transform visuals, Material material)
    {
        var skin = new MissionSkin { bones = new Transform[Rig.Length], rest = new Quaternion[Rig.Length] };
        var rig = new GameObject("Rig").transform;
        rig.SetParent(visuals, false);
        var positions = new Vector3[Rig.Length];
        for (int i = 0; i < Rig.Length; i++)
        {
            var (name, parent, x, y, z) = Rig[i];
            var bone = new GameObject(name).transform;
            bone.SetParent(parent < 0 ? rig : skin.bones[parent], false);
            bone.localPosition = new Vector3(x, y, z);
            skin.bones[i] = bone; skin.rest[i] = bone.localRotation;
            positions[i] = (parent < 0 ? Vector3.zero : positions[parent]) + new Vector3(x, y, z);
        }
        skin.head = skin.bones[5]; skin.jaw = skin.bones[6];

        int count = Rig.Length * 8;
        var vertices = new Vector3[count];
        var normals = new Vector3[count];
        var blink = new Vector3[count];
        var perVertex = new byte[count];
        var weights = new System.Collections.Generic.List<BoneWeight1>();
        var triangles = new int[Rig.Length * 36];
        var bindposes = new Matrix4x4[Rig.Length];
        int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        for (int b = 0; b < Rig.Length; b++)
        {
            var bind = Matrix4x4.identity;
            bind[12] = -positions[b].x; bind[13] = -positions[b].y; bind[14] = -positions[b].z;
            bindposes[b] = bind;
            float size = b == 5 ? 0.12f : 0.05f;
            for (int c = 0; c < 8; c++)
            {
                int v = b * 8 + c;
                var corner = new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f);
                vertices[v] = positions[b] + corner * size;
                normals[v] = corner * 0.57735f;
                if (b == 5 && corner.y > 0f) blink[v] = new Vector3(0f, -0.04f, 0f);
                int parent = Rig[b].parent;
                if (corner.y < 0f && parent >= 0)
                {
                    perVertex[v] = 2;
                    weights.Add(new BoneWeight1 { boneIndex = b, weight = 0.7f });
                    weights.Add(new BoneWeight1 { boneIndex = parent, weight = 0.3f });
                }
                else { perVertex[v] = 1; weights.Add(new BoneWeight1 { boneIndex = b, weight = 1f }); }
            }
            for (int t = 0; t < 36; t++) triangles[b * 36 + t] = b * 8 + faces[t];
        }
        var mesh = new Mesh { name = "Player Body" };
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.SetTriangles(triangles, 0, true);
        mesh.bindposes = bindposes;
        var bonesPerVertex = new NativeArray<byte>(perVertex, Allocator.Temp);
        var boneWeights = new NativeArray<BoneWeight1>(weights.ToArray(), Allocator.Temp);
        mesh.SetBoneWeights(bonesPerVertex, boneWeights);
        bonesPerVertex.Dispose(); boneWeights.Dispose();
        mesh.AddBlendShapeFrame("Blink", 100f, blink, new Vector3[count], new Vector3[count]);
        mesh.RecalculateBounds();

        var body = new GameObject("Body Mesh");
        body.transform.SetParent(visuals, false);
        skin.renderer = body.AddComponent<SkinnedMeshRenderer>();
        skin.renderer.sharedMesh = mesh;
        skin.renderer.bones = skin.bones;
        skin.renderer.rootBone = skin.bones[0];
        skin.renderer.sharedMaterials = new[] { material };
        return skin;
    }
}
