// Stand-in for the game's small per-object effect updaters (smoke, footsteps, water, wear) that the samplers time by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Ages the smoke puffs and removes them at the end of their life.</summary>
public partial class Smoke : MonoBehaviour
{
    public float m_ttl = 10f;
    public float m_time;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        m_time += deltaTime;
        if (m_time > m_ttl) Object.Destroy(gameObject);
    }
}

public partial class SmokeSpawner : MonoBehaviour
{
    public GameObject m_smokePrefab;
    public float m_interval = 0.5f;
    public float m_timer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        m_timer += deltaTime;
        if (m_timer < m_interval || m_smokePrefab == null) return;
        m_timer = 0f;
        Object.Instantiate(m_smokePrefab, transform.position, Quaternion.identity);
    }
}

/// <summary>Counts steps from the distance the character moved.</summary>
public partial class FootStep : MonoBehaviour
{
    public float m_stepDistance = 1.5f;
    public Vector3 m_lastPos;
    public float m_travelled;
    public int m_steps;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        m_travelled += (transform.position - m_lastPos).magnitude;
        m_lastPos = transform.position;
        if (m_travelled < m_stepDistance) return;
        m_travelled = 0f;
        m_steps++;
    }
}

/// <summary>A water surface: its material follows the time of day; floating objects in it get its level.</summary>
public partial class WaterVolume : MonoBehaviour
{
    public float m_surfaceHeight = 30f;
    public float m_waveTime;
    public List<Transform> m_floaters = new List<Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMaterials() { m_waveTime = Time.time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFloaters()
    {
        foreach (Transform t in m_floaters)
        {
            if (t == null) continue;
            Vector3 p = t.position;
            if (p.y < m_surfaceHeight) { p.y = m_surfaceHeight; t.position = p; }
        }
    }
}

public partial class WaterTrigger : MonoBehaviour
{
    public float m_cooldownDelay = 2f;
    public float m_cooldownTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomUpdate(float deltaTime, float time)
    {
        if (m_cooldownTimer > 0f) m_cooldownTimer -= deltaTime;
    }
}

/// <summary>Runs the support and wear checks of the building pieces a few at a time.</summary>
public partial class WearNTearUpdater : MonoBehaviour
{
    public int m_index;
    public int m_checked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        WearNTear[] all = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None);
        if (all.Length == 0) return;
        m_index = (m_index + 1) % all.Length;
        m_checked++;
    }
}
