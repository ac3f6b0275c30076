// Stand-in for Unity UI (UnityEngine.UI and UnityEngine.EventSystems): images and a raycaster
// that finds the images under a screen position.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Image : Behaviour { public Sprite sprite; }

    /// <summary>
    /// Hits every active image of its canvas whose rectangle, in canvas units around the canvas
    /// centre, holds the position; the screen spans the whole canvas.
    /// </summary>
    public class GraphicRaycaster : Behaviour
    {
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = (RectTransform)transform;
            Vector2 size = canvas.sizeDelta;
            var point = new Vector2(eventData.position.x / Screen.width * size.x - size.x / 2, eventData.position.y / Screen.height * size.y - size.y / 2);
            foreach (Image image in gameObject.GetComponentsInChildren<Image>())
            {
                if (!image.gameObject.activeInHierarchy || !(image.transform is RectTransform rect)) continue;
                Vector2 centre = rect.position - canvas.position;
                if (Mathf.Abs(point.x - centre.x) <= rect.sizeDelta.x / 2 && Mathf.Abs(point.y - centre.y) <= rect.sizeDelta.y / 2)
                    resultAppendList.Add(new RaycastResult { gameObject = image.gameObject });
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; private set; }
        private void Awake() => current = this;
    }

    public class PointerEventData
    {
        public Vector2 position;
        public PointerEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult { public GameObject gameObject; }
}
