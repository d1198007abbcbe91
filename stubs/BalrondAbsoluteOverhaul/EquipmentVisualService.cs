// Stand-in for BalrondAbsoluteOverhaul's EquipmentVisualService: the chest and leg armor a character shows
// is skinned to its body, so their renderers must use the body's root bone and bones.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Balrond.Equipment
{
    public static class EquipmentVisualService
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RepairArmorBones(VisEquipment vis)
        {
            SkinnedMeshRenderer body = vis.m_bodyModel;
            if (body == null) return;
            Repair(vis.m_chestItemInstances, body);
            Repair(vis.m_legItemInstances, body);
        }

        private static void Repair(List<GameObject> armor, SkinnedMeshRenderer body)
        {
            if (armor == null) return;
            foreach (GameObject piece in armor)
                if (piece != null)
                    foreach (SkinnedMeshRenderer r in piece.GetComponentsInChildren<SkinnedMeshRenderer>())
                        if (r.rootBone != body.rootBone || r.bones != body.bones) { r.rootBone = body.rootBone; r.bones = body.bones; }
        }
    }
}
