/*
 * Shows a short scrolling log of messages. InfoPanel reuses a fixed set of InfoLine components in
 * turn, writes each new message into the next one at the bottom slot and asks every other line to
 * move up one line height. Each InfoLine animates its own upward glide and, once its display time
 * runs out, fades its text out and clears it.
 */
using UnityEngine;

namespace Bellanor
{
    public class InfoLine : MonoBehaviour
    {
        private RectTransform _rectransform;
        private Animation _anim;
        private TMPro.TextMeshProUGUI _tmPro;
        private const float LINE_HEIGHT = 30f;
        /// <summary>
        /// Negative infinity keeps Update from moving the line before SetText gives it a real
        /// target.
        /// </summary>
        private float _targetY = float.NegativeInfinity;
        private float speed = 115f;
        private float _timeToFade = float.PositiveInfinity;
        private float _currentAlpha = 1f;

        // Use this for initialization
        private void Start()
        {
            _rectransform = GetComponent<RectTransform>();
            _tmPro = GetComponent<TMPro.TextMeshProUGUI>();
            _anim = GetComponent<Animation>();
        }


        private void Update()
        {
            // Glides up at 115 units per second while below the target; one MoveUp (30 units)
            // takes about 0.26 s.
            if (_rectransform.anchoredPosition.y < _targetY)
            {
                float travel = speed * Time.deltaTime;
                _rectransform.anchoredPosition = new Vector2(_rectransform.anchoredPosition.x, _rectransform.anchoredPosition.y + travel);
            }

            // Fade out over time
            _timeToFade -= Time.deltaTime;
            if (_timeToFade < 0f)
            {
                // Alpha drops by one per second, so the fade lasts about a second before the text
                // is cleared and the timer is set back to infinity.
                _currentAlpha -= Time.deltaTime;
                if (_currentAlpha < 0f)
                {
                    _tmPro.text = string.Empty;
                    _currentAlpha = 0f;
                    _timeToFade = float.PositiveInfinity;
                }
                _tmPro.color = new Color(_tmPro.color.r, _tmPro.color.g, _tmPro.color.b, _currentAlpha);
            }
        }

        /// <summary>
        /// Relies on the references cached in Start. position counts line slots downward: with 3
        /// lines, position 2 puts the line at y = -60.
        /// </summary>
        public void SetText(string text, int position, float time, InfoPanel.MessageType type)
        {
            _tmPro.text = text;
            switch(type)
            {
                case InfoPanel.MessageType.Info:
                    _tmPro.color = Color.yellow;
                    break;
                case InfoPanel.MessageType.Error:
                    _tmPro.color = Color.red;
                    break;
            }
            
            _timeToFade = time;
            _rectransform.anchoredPosition = new Vector2(0, position * -LINE_HEIGHT);
            _anim.Play("InfoPanelLineIn");
            _tmPro.color = new Color(_tmPro.color.r, _tmPro.color.g, _tmPro.color.b, 1.0f);
            _targetY = _rectransform.anchoredPosition.y;
            _currentAlpha = 1f;
        }

        public void MoveUp()
        {
            _targetY += LINE_HEIGHT;
        }

    }

    public class InfoPanel : MonoBehaviour
    {
        public enum MessageType
        {
            Info,
            Error
        };

        public InfoLine[] lines;
        
        private int _currentLine;
        
        public void PushMessage(string message, MessageType type)
        {
            // Round-robin: with 3 lines, _currentLine goes 0, 1, 2, 0, so the oldest line is the
            // one reused.
            InfoLine tmpLine = lines[_currentLine];
            _currentLine++;
            _currentLine = _currentLine % lines.Length;

            // Move old up
            foreach (InfoLine it in lines)
            {
                if (it != tmpLine)
                    it.MoveUp();
            }

            // Show new line
            tmpLine.SetText(message, lines.Length-1, 4f, type);

            // The same sound plays for Info and Error messages.
            Game.instance.soundManager.PlaySound(eSoundId.eSFX_InvalidOperation, null);
        }
    }
}
