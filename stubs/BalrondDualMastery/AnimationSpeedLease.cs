// Stand-in for BalrondDualMastery's AnimationSpeedLease: takes the player's animator speed up for an attack
// (its clip's event speed times the speed it found) and hands the speed it found back when the attack ends.
// While it holds the lease, a new attack keeps it; a speed another mod set meanwhile is left to that mod,
// and the lease stays held.
using UnityEngine;

namespace Balrond.DualMastery.Assets
{
    public class AnimationSpeedLease : MonoBehaviour
    {
        public const float AttackSpeed = 1.5f;

        private bool _active;
        private float _appliedSpeed = 1f;
        private float _baseSpeed = 1f;
        private float _eventSpeed = 1f;
        private int _eventClipId;
        private Attack _attack;

        public void Follow(Animator anim, Attack attack)
        {
            if (attack != null && attack != _attack)
            {
                _attack = attack;
                if (_active) return;
                _active = true;
                _baseSpeed = anim.speed;
                _eventClipId = attack.m_attackAnimation.GetStableHashCode();
                _eventSpeed = AttackSpeed;
                _appliedSpeed = _baseSpeed * _eventSpeed;
                anim.speed = _appliedSpeed;
            }
            else if (attack == null && _attack != null)
            {
                _attack = null;
                if (anim.speed != _appliedSpeed) return;
                anim.speed = _baseSpeed;
                _active = false;
            }
        }
    }
}
