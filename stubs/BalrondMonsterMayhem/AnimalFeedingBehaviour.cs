// Stand-in for BalrondMonsterMayhem's AnimalFeedingBehaviour: a tamed animal grows hungry over the time its
// updates see, and once hungry eats one of a dropped item lying within reach.
using UnityEngine;

public class AnimalFeedingBehaviour : MonoBehaviour
{
    public const float HungrySec = 1f, Reach = 2f;

    private float hunger;

    private void LateUpdate()
    {
        hunger += Time.deltaTime;
        if (hunger < HungrySec) return;
        foreach (ItemDrop item in ItemDrop.s_instances)
        {
            if (item == null || item.m_itemData.m_stack <= 0 || (item.transform.position - transform.position).magnitude > Reach) continue;
            if (--item.m_itemData.m_stack == 0) Destroy(item.gameObject);
            hunger = 0f;
            return;
        }
    }
}
