// Stand-in for ZenHoverItem's HoverItemUI: the tooltip naming the nearest dropped item within the local
// player's reach, and its stack.
using UnityEngine;

public class HoverItemUI : MonoBehaviour
{
    public const float Reach = 2f;
    public string m_text = "";

    private void Update()
    {
        Player p = Player.m_localPlayer;
        ItemDrop hovered = null;
        float best = Reach;
        if (p != null)
            foreach (ItemDrop item in ItemDrop.s_instances)
            {
                float d = item == null ? float.MaxValue : (item.transform.position - p.transform.position).magnitude;
                if (d <= best) { best = d; hovered = item; }
            }
        m_text = hovered == null ? "" : hovered.m_itemData.m_shared.m_name + " x" + hovered.m_itemData.m_stack;
    }
}
