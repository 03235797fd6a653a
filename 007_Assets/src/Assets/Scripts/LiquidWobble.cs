/*
 * Each frame decays two stored impulse amounts and turns them into a sine oscillation written to
 * the renderer's property block. It then adds new impulse from how far the object moved and turned
 * since the last frame. Besides the impulses and the running time, only the previous position and
 * Euler angles carry over between frames.
 */
using UnityEngine;

/// <summary>
/// Переводит физическое движение объекта (перемещение + вращение) в кратковременную
/// болтанку уровня жидкости через shader-параметры <c>_WobbleX/_WobbleZ</c>.
///
/// Значения передаются через <c>Renderer.SetPropertyBlock()</c> (per-instance, без
/// создания дополнительных материалов). Затухает естественно: <c>_addX/_addZ</c> лерпятся к нулю.
///
/// Требования: материал, шейдер которого использует <c>_WobbleX/_WobbleZ</c>.
/// Компонент вешается на объект с Renderer этого материала.
/// </summary>
[RequireComponent(typeof(Renderer))]
public class LiquidWobble : MonoBehaviour
{
    [Tooltip("Максимальная амплитуда наклона уровня жидкости.")]
    [SerializeField] private float maxWobble = 0.03f;

    [Tooltip("Частота колебаний (выше = быстрее болтается).")]
    [SerializeField] private float wobbleSpeed = 1f;

    [Tooltip("Скорость затухания (выше = быстрее успокаивается).")]
    [SerializeField] private float recovery = 1f;

    [Tooltip("Вклад вращения объекта в болтанку.")]
    [SerializeField] private float angularInfluence = 0.2f;

    [Tooltip("Вязкость: 0 = вода (долго болтается), 1 = сироп (быстро густо успокаивается).")]
    [Range(0f, 1f)]
    [SerializeField] private float viscosity = 0.2f;

    private static readonly int WobbleXId = Shader.PropertyToID("_WobbleX");
    private static readonly int WobbleZId = Shader.PropertyToID("_WobbleZ");

    private Renderer _renderer;
    private MaterialPropertyBlock _mpb;
    private Vector3 _lastPos;
    private Vector3 _lastEuler;
    private float _addX;
    private float _addZ;
    /// <summary>
    /// Running phase time; starts at 0.5 rather than 0.
    /// </summary>
    private float _time = 0.5f;

    private void Start()
    {
        _renderer = GetComponent<Renderer>();
        _mpb = new MaterialPropertyBlock();
        _lastPos = transform.position;
        _lastEuler = transform.rotation.eulerAngles;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        // A zero delta, such as paused time, skips the frame, which also avoids dividing by dt
        // below.
        if (dt <= 0f)
            return;

        _time += dt;

        // Затухание тем сильнее и быстрее, чем "гуще" жидкость.
        float thick = recovery * (1f + viscosity * 4f);
        // With recovery 1 and viscosity 0.2 the decay rate is 1.8 and the frequency factor 0.88;
        // at viscosity 1 they become 5 and 0.4.
        float speed = wobbleSpeed * (1f - viscosity * 0.6f);

        // Lerp clamps its factor to 1, so once dt*thick reaches 1 the impulse drops to zero in one
        // frame.
        _addX = Mathf.Lerp(_addX, 0f, dt * thick);
        _addZ = Mathf.Lerp(_addZ, 0f, dt * thick);

        // Both axes share the same phase, so X and Z oscillate in step and differ only in
        // amplitude.
        float time = 2f * Mathf.PI * speed;
        float wobbleX = _addX * Mathf.Sin(time * _time);
        float wobbleZ = _addZ * Mathf.Sin(time * _time);

        // Previous minus current position over dt, so the vector points opposite to the movement,
        // in units per second.
        Vector3 velocity = (_lastPos - transform.position) / dt;
        Vector3 angularVelocity = transform.rotation.eulerAngles;
        // DeltaAngle gives the shortest signed difference, so going from 359 to 1 degree counts as
        // 2, not -358.
        Vector3 deltaRotation = new Vector3(
            Mathf.DeltaAngle(_lastEuler.x, angularVelocity.x),
            Mathf.DeltaAngle(_lastEuler.y, angularVelocity.y),
            Mathf.DeltaAngle(_lastEuler.z, angularVelocity.z));

        // Movement along X plus rotation around Z feeds X, and movement along Z plus rotation
        // around X feeds Z. Each frame's addition is capped at plus or minus maxWobble, but the
        // stored total can build over several frames. The output above was computed first, so this
        // frame's motion shows from the next frame.
        _addX += Mathf.Clamp((velocity.x + deltaRotation.z * angularInfluence) * maxWobble, -maxWobble, maxWobble);
        _addZ += Mathf.Clamp((velocity.z + deltaRotation.x * angularInfluence) * maxWobble, -maxWobble, maxWobble);

        // Reading the block first keeps any other per-renderer properties already set on it.
        _renderer.GetPropertyBlock(_mpb);
        _mpb.SetFloat(WobbleXId, wobbleX);
        _mpb.SetFloat(WobbleZId, wobbleZ);
        _renderer.SetPropertyBlock(_mpb);

        _lastPos = transform.position;
        _lastEuler = angularVelocity;
    }
}
