// Stand-in for BalrondItemRarity's RarityWorldVFX: the glow over a dropped item, pulsing with time, the more
// the rarer the item.
using UnityEngine;

public class RarityWorldVFX : MonoBehaviour
{
    public Transform m_glow;

    private void Awake()
    {
        if (m_glow != null) return;
        m_glow = new GameObject("RarityGlow").transform;
        m_glow.SetParent(transform, false);
    }

    private void LateUpdate()
    {
        int rarity = GetComponent<ItemDrop>().m_itemData.m_quality - 1;
        m_glow.localScale = Vector3.one * (1f + 0.2f * rarity * Mathf.Sin(Time.time * 4f));
    }
}
