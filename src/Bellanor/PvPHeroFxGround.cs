/*
 * Drives the ground marker under a hero. Setting mode fires an animator trigger named after the
 * new Mode value. Setting sColor picks a target outline color and restarts the blend. Update moves
 * the outline toward that target and matches the animator speed to PvPManager.speed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class PvPHeroFxGround : MonoBehaviour
    {
        public enum Mode
        {
            Enter,
            Idle,
            Active,
            Exit
        }

        public enum SColor
        {
            Idle,
            Attack,
            Defend,
            Break,
            Buff,
            Debuff
        }

        private const float TRANSITION_TIME = 0.25f;

        public Animator animator;
        public RectTransform squareContent;
        public Image squareOutline;
        public Color colorIdle;
        public Color colorAttacker;
        public Color colorDefender;
        public Color colorBuff;
        public Color colorDebuff;

        private Mode _mode;
        private SColor _sColor;
        private float _time;
        /// <summary>
        /// Starts as transparent white. Because _sColor starts at Idle, assigning Idle first is
        /// ignored and this value stays.
        /// </summary>
        private Color _wantedColor = new Color(1, 1, 1, 0);

        public Mode prevMode { get; private set; }
        public Mode mode
        {
            get { return _mode; }

            set
            {
                // Recorded on every assignment, even an equal one, so assigning the same mode
                // twice makes prevMode equal mode.
                prevMode = _mode;

                if (_mode != value)
                {
                    _mode = value;

                    // The animator needs triggers named "Enter", "Idle", "Active" and "Exit" to
                    // match the enum.
                    animator.SetTrigger(_mode.ToString());
                }
            }
        }

        public SColor prevSColor { get; private set; }
        public SColor sColor
        {
            get { return _sColor; }

            set
            {
                prevSColor = _sColor;

                if (_sColor != value)
                {
                    _sColor = value;
                    
                    switch(_sColor)
                    {
                        case SColor.Idle:
                            _wantedColor = colorIdle;
                            break;
                        case SColor.Attack:
                            _wantedColor = colorAttacker;
                            break;
                        case SColor.Defend:
                            _wantedColor = colorDefender;
                            break;
                        case SColor.Buff:
                            _wantedColor = colorBuff;
                            break;
                        // Break and Debuff share colorDebuff.
                        case SColor.Break:
                        case SColor.Debuff:
                            _wantedColor = colorDebuff;
                            break;
                    }

                    // Restarts the blend timer, so each new color takes the full transition.
                    _time = 0;
                }
            }
        }

        void Update()
        {
            animator.speed = PvPManager.speed;

            if (squareOutline.color != _wantedColor)
            {
                _time += Time.deltaTime;
                // t is _time divided by 0.25 and is measured from the current color, so after
                // 0.125 s t is 0.5, and from 0.25 s on the outline lands on the target.
                squareOutline.color = Color.Lerp(squareOutline.color, _wantedColor, _time / TRANSITION_TIME);
            }
        }
    }
}
