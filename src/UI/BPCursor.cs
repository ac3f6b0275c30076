/*
 * A software cursor moved across its parent canvas by the game's look input. Start derives the
 * sensitivity and finds the canvas and raycaster. Each frame, Update adds the scaled look delta to
 * screenPosition, clamps it to the canvas, and moves the cursor there. On a left click it raycasts
 * at the matching screen pixel and starts a press on each BPButton it hits. On release, every held
 * button gets EndPress and the list is cleared.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using static BaldiPlus.BaldiPlus;

namespace BaldiPlus.UI
{
    public class BPCursor : MonoBehaviour
    {
        private RectTransform rectTransform;
        private GraphicRaycaster raycaster;
        private Canvas canvas;
        private RectTransform canvasTransform;

        public float mouseSensitivity = 1f;
        /// <summary>
        /// Offset from the canvas centre in canvas units, kept within plus or minus half the canvas
        /// size.
        /// </summary>
        public Vector2 screenPosition = new Vector2(0, 0);

        private Vector2 canvasSize {
            get { return canvasTransform.sizeDelta; }
        }

        /// <summary>
        /// Buttons pressed since the last left click, waiting for the release.
        /// </summary>
        private List<BPButton> heldButtons = new List<BPButton>();

        void Start()
        {

            float sensitivityMultiplier = PluginConfig.yctpSensitivity.Value;

            // Example: a look sensitivity of 10 with a config multiplier of 1 gives 10 × 1 × 0.02
            // = 0.2 canvas units per unit of look delta.
            mouseSensitivity = IngamePlayerSettings.Instance.settings.lookSensitivity * sensitivityMultiplier * 0.02f;
            rectTransform = GetComponent<RectTransform>();

            raycaster = GetComponentInParent<GraphicRaycaster>();
            canvas = GetComponentInParent<Canvas>();
            canvasTransform = canvas.GetComponent<RectTransform>();
        }

        // Update is called once per frame
        void Update()
        {
            Vector2 mouseDelta = GameNetworkManager.Instance.localPlayerController.playerActions.Movement.Look.ReadValue<Vector2>();
            mouseDelta *= mouseSensitivity;
            
            screenPosition += mouseDelta;
            screenPosition.x = Mathf.Clamp(screenPosition.x, -canvasSize.x / 2, canvasSize.x / 2);
            screenPosition.y = Mathf.Clamp(screenPosition.y, -canvasSize.y / 2, canvasSize.y / 2);

            rectTransform.localPosition = screenPosition;

            if (Mouse.current.leftButton.wasPressedThisFrame)
            {
                PointerEventData eventData = new PointerEventData(EventSystem.current);
                // Maps the centred canvas position to pixels from the bottom-left. Example: a
                // canvas 800 units wide on a screen 1600 pixels wide gives a scale of 2, so an x
                // of -400 becomes pixel 0 and an x of 0 becomes 800.
                float scaleWidth = Screen.width / canvasSize.x;
                float scaleHeight = Screen.height / canvasSize.y;
                eventData.position = new Vector2((screenPosition.x + canvasSize.x / 2) * scaleWidth, (canvasSize.y / 2 + screenPosition.y) * scaleHeight);
                List<RaycastResult> rayResults = new List<RaycastResult>();
                raycaster.Raycast(eventData, rayResults);
                foreach (RaycastResult res in rayResults)
                {
                    BPButton button = res.gameObject.GetComponent<BPButton>();
                    if (button == null) continue;
                    // A button that appears more than once in the results is pressed only once.
                    if (heldButtons.Contains(button))
                        continue;
                    heldButtons.Add(button);
                    button.StartPress();
                }
            }
            else if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                foreach (BPButton button in heldButtons)
                {
                    button.EndPress();
                }
                heldButtons.Clear();
            }
        }
    }
}
