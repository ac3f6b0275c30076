/*
 * A cursor-driven button: StartPress fires onStartPress and shows the held sprite, and EndPress
 * fires onClick and restores the default sprite. BPCursor calls both methods.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BaldiPlus.UI
{
    public class BPButton : MonoBehaviour
    {
        [SerializeField]
        private Image renderer;
        public Sprite defaultSprite;
        public Sprite heldSprite;
        public UnityEvent onClick;
        public UnityEvent onStartPress;

        void Start()
        {
            renderer.sprite = defaultSprite;
        }

        public void StartPress()
        {
            onStartPress.Invoke();
            renderer.sprite = heldSprite;
        }

        public void EndPress()
        {
            // BPCursor calls this on release for every button that was pressed, even if the cursor
            // has since moved off it.
            onClick.Invoke();
            renderer.sprite = defaultSprite;
        }
    }
}
