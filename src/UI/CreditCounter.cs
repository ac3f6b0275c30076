/*
 * A HUD popup that counts the terminal's group credits up toward a target when a bonus is awarded.
 * PlayCreditsAnim shows the panel, seeding the displayed total and target from currentTerminal on
 * first show, and adds to a pending bonus. The animation event CreditsAdded then moves that bonus
 * into the target. Update raises the total toward the target at increasePerSecond in unscaled
 * time, then plays a sound and starts DisappearDelay. DisappearDelay hides the panel after half a
 * second unless another popup has started.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace BaldiPlus.UI
{
    public class CreditCounter : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so it refers to the most recently awoken counter.
        /// </summary>
        public static CreditCounter Instance;
        [SerializeField]
        private Animator animator;

        private int creditsToAdd = 0;

        [SerializeField]
        private int increasePerSecond = 100;

        private int m_totalCredits = 0;

        /// <summary>
        /// Setting the total also updates the on-screen text, so the display always follows the
        /// count.
        /// </summary>
        private int totalCredits {
            get { return m_totalCredits; }
            set {
                    m_totalCredits = value;
                text_total.text = value.ToString();
            }
        }

        private bool m_panelActive = false;
        
        /// <summary>
        /// Only a real change reaches the animator, so repeated sets to the same value do nothing.
        /// </summary>
        private bool panelActive {
            get { return m_panelActive; }
            set {
                    if (m_panelActive == value) return;
                    m_panelActive = value;
                animator.SetBool("PanelActive", value);
            }
        }

        [SerializeField]
        private TextMeshProUGUI text_total;
        [SerializeField]
        private TextMeshProUGUI text_additional;

        [SerializeField]
        private AudioSource audioSource;
        [SerializeField]
        private AudioClip aud_collectCredits;

        void Awake()
        {
            Instance = this;
        }
        

        // Window disappears after totalCredits == (totalCredits + newCreditBonus)
        private int creditsAdded = 0;

        private int target = 0;
        private bool addingCredits = false;
        private int newCreditBonus = 0;

        private IEnumerator DisappearDelay()
        {
            yield return new WaitForSeconds(0.5f);
            // A popup started during the wait leaves the panel up for the next count-up.
            if (addingCredits) yield break;
            panelActive = false;
        }

        void Update()
        {
            if (totalCredits < target)
            {
                // Rounding up guarantees at least one credit per frame. Example: 100 × 0.016 s =
                // 1.6 becomes 2, and Min keeps the total from passing the target.
                int amountAdded = Mathf.CeilToInt(increasePerSecond * Time.unscaledDeltaTime);
                totalCredits = System.Math.Min(target, totalCredits + amountAdded);
                creditsAdded += amountAdded;
                if (totalCredits >= target)
                {
                    totalCredits = target;
                    creditsToAdd = 0;
                    creditsAdded = 0;
                    audioSource.PlayOneShot(aud_collectCredits);
                    StartCoroutine(DisappearDelay());
                }
            }
        }

        // Ran by animation
        public void CreditsAdded()
        {
            addingCredits = false;
            creditsToAdd += newCreditBonus;
            // Bonuses gathered before this event all go into one count-up, on top of what is
            // still being counted.
            target += newCreditBonus;
            newCreditBonus = 0;
        }

        public static Terminal currentTerminal;

        public void PlayCreditsAnim(int creditBonus)
        {
            // Only a hidden panel is reseeded. Example: with 60 group credits, the total and
            // target both become 60, a bonus of 25 raises the target to 85 once CreditsAdded
            // fires, and Update counts from 60 to 85. While the panel is shown, the running target
            // is kept so new bonuses stack on it.
            if (panelActive == false)
            {
                totalCredits = currentTerminal.groupCredits;
                target = currentTerminal.groupCredits;
                panelActive = true;
            }
            animator.SetTrigger("PlayPopup");
            addingCredits = true;
            newCreditBonus += creditBonus;
            // Shows the whole pending bonus: two bonuses of 25 before the animation event display
            // "+50".
            text_additional.text = "+" + newCreditBonus.ToString();
        }
    }
}
