/*
 * Runs the local player's infection symptoms: HUD tips for infection, bites and antidotes;
 * periodic trips; a delayed burning death once a purge starts; and a pulsing INFECTED label.
 * OnInfectionChanged schedules or clears trips, and Tick must be called repeatedly with the local
 * player. Tick fires the purge, ends trips, refreshes the label and starts the next trip when it
 * is due. State lives in static fields where -1 means nothing is scheduled. Reset ends any trip
 * and destroys the label.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace Infected
{
    // The visible progression from infection to purge, run on the local player only,
    // so there is nothing to sync.
    internal static class Symptoms
    {
        /// <summary>
        /// Seconds between BeginPurge and the kill.
        /// </summary>
        private const float PurgeDelay = 5f;

        private static readonly Color LabelColor = new Color(0.55f, 1f, 0.25f);

        /// <summary>
        /// Each of these holds a Time.time deadline, or -1 when none is pending.
        /// </summary>
        private static float nextTripTime = -1f;
        private static float tripEndTime = -1f;
        private static float purgeAt = -1f;

        /// <summary>
        /// Records what Trip changed, so EndTrip undoes only those changes.
        /// </summary>
        private static bool tripFroze;
        private static bool tripCrouched;

        private static TMPro.TextMeshProUGUI label;

        internal static void Reset()
        {
            EndTrip(Infection.LocalPlayer);
            nextTripTime = -1f;
            purgeAt = -1f;
            if (label != null)
            {
                Object.Destroy(label.gameObject);
            }
            label = null;
        }

        internal static void OnInfectionChanged(bool infected, bool fromBite)
        {
            // The first trip comes one random interval after infection; clearing infection cancels
            // the schedule.
            nextTripTime = infected ? Time.time + NextTripInterval() : -1f;

            if (!infected)
            {
                // A cure during a trip gives the controls back right away instead of waiting for
                // Tick.
                EndTrip(Infection.LocalPlayer);
            }
            else if (HUDManager.Instance != null)
            {
                if (fromBite)
                {
                    HUDManager.Instance.DisplayTip("You were bitten",
                        "The wound is hot and swelling. You don't feel right.", true, false, "LC_Tip1");
                }
                else
                {
                    HUDManager.Instance.DisplayTip("You feel feverish",
                        "Someone on the ship was carrying something. Now you are too.", true, false, "LC_Tip1");
                }
            }

            // Shows or hides the label immediately rather than on the next Tick.
            UpdateLabel();
        }

        // Local only, and deliberately uninformative.
        internal static void OnBittenClean()
        {
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("You were bitten",
                    "It stings, but the wound looks clean.", false, false, "LC_Tip1");
            }
        }

        internal static void OnAntidote(bool cured, bool byOther)
        {
            if (HUDManager.Instance == null)
            {
                return;
            }

            if (cured)
            {
                HUDManager.Instance.DisplayTip("The fever breaks",
                    "The antidote worked. You're no longer infected.", false, false, "LC_Tip1");
            }
            else if (byOther)
            {
                HUDManager.Instance.DisplayTip("Someone injected you",
                    "A sharp prick in the arm. You don't feel any different.", false, false, "LC_Tip1");
            }
            else
            {
                HUDManager.Instance.DisplayTip("Nothing happens",
                    "You weren't infected. The antidote is wasted.", false, false, "LC_Tip1");
            }
        }

        internal static void Tick(PlayerControllerB player)
        {
            // The deadline is cleared before the kill, so the death is attempted only once per
            // purge.
            if (purgeAt > 0f && Time.time >= purgeAt)
            {
                purgeAt = -1f;
                if (!player.isPlayerDead)
                {
                    player.KillPlayer(Vector3.up * 2f, true, CauseOfDeath.Burning, 0, default(Vector3), false);
                }
            }

            if (tripEndTime > 0f)
            {
                // A trip interrupted by death must give the controls back.
                if (Time.time >= tripEndTime || player.isPlayerDead)
                {
                    EndTrip(player);
                }
            }

            UpdateLabel();

            // Trips need the player to be infected and a trip to be scheduled and due.
            if (!Infection.LocalInfected || nextTripTime < 0f || Time.time < nextTripTime)
            {
                return;
            }

            if (CanTrip(player))
            {
                Trip(player);
                nextTripTime = Time.time + NextTripInterval();
            }
            else
            {
                // A blocked trip is retried two seconds later instead of waiting a full interval.
                nextTripTime = Time.time + 2f;
            }
        }

        private static float NextTripInterval()
        {
            // The minimum is at least 5 s, and the maximum is at least that minimum. For example,
            // config 3..10 gives 5..10, and config 3..4 always gives 5.
            float min = Mathf.Max(5f, Plugin.TripIntervalMin.Value);
            return Random.Range(min, Mathf.Max(min, Plugin.TripIntervalMax.Value));
        }

        private static bool CanTrip(PlayerControllerB player)
        {
            // This also refuses when move input is already disabled, so a trip never overlaps
            // another freeze that EndTrip would then undo.
            return player.isPlayerControlled && !player.isPlayerDead
                && player.thisController.isGrounded
                && !player.inTerminalMenu && !player.isTypingChat
                && !player.inSpecialInteractAnimation && !player.isClimbingLadder
                && !player.disableMoveInput
                && (player.quickMenuManager == null || !player.quickMenuManager.isMenuOpen);
        }

        private static void Trip(PlayerControllerB player)
        {
            tripFroze = true;
            player.disableMoveInput = true;

            // Being involuntary, a trip drops the player onto their knees and briefly
            // forces them to crouch, undone when it ends.
            tripCrouched = !player.isCrouching;
            // The player is crouched only if they were standing, so EndTrip will not stand up
            // someone who crouched on their own.
            if (tripCrouched)
            {
                player.Crouch(true);
            }

            // The knee-wobble also burns stamina, clamped so the sprint meter is never
            // left negative.
            player.sprintMeter = Mathf.Clamp01(player.sprintMeter - 0.3f);

            if (player.movementAudio != null && StartOfRound.Instance.playerHitGroundSoft != null)
            {
                player.movementAudio.PlayOneShot(StartOfRound.Instance.playerHitGroundSoft, 1f);
            }
            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
            }
            // The item is not dropped during a grab animation.
            if (Plugin.DropItemOnTrip.Value && player.currentlyHeldObjectServer != null && !player.isGrabbingObjectAnimation)
            {
                player.DiscardHeldObject(false, null, default, true);
            }

            // A trip lasts at least 0.3 s even if the configured duration is lower.
            tripEndTime = Time.time + Mathf.Max(0.3f, Plugin.TripDuration.Value);
        }

        private static void EndTrip(PlayerControllerB player)
        {
            // With no trip running there is nothing to restore, so Reset and a cure can call this
            // at any time.
            if (tripEndTime < 0f)
            {
                return;
            }
            tripEndTime = -1f;

            if (player != null)
            {
                if (tripFroze)
                {
                    player.disableMoveInput = false;
                }
                // The player is stood up only if they are still crouched and alive.
                if (tripCrouched && player.isCrouching && !player.isPlayerDead)
                {
                    player.Crouch(false);
                }
            }
            tripFroze = false;
            tripCrouched = false;
        }

        internal static void BeginPurge()
        {
            // Repeated calls do not push the purge deadline back.
            if (purgeAt > 0f)
            {
                return;
            }
            purgeAt = Time.time + PurgeDelay;

            if (HUDManager.Instance != null)
            {
                HUDManager.Instance.DisplayTip("BIOHAZARD DETECTED",
                    "The Company has detected an infection aboard your vessel. Sterilization will begin shortly.",
                    true, false, "LC_Tip1");
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Long);
            }
        }

        // A pulsing label shown while the local player is infected, created on first use.
        private static void UpdateLabel()
        {
            // Visibility follows Infection.LocalInfected on every call.
            bool shouldShow = Infection.LocalInfected;

            if (label == null)
            {
                if (!shouldShow)
                {
                    return;
                }
                label = CreateLabel();
                // Creation fails while the HUD parts are missing, and it is retried on the next
                // call.
                if (label == null)
                {
                    return;
                }
            }

            if (label.gameObject.activeSelf != shouldShow)
            {
                label.gameObject.SetActive(shouldShow);
            }
            if (shouldShow)
            {
                Color c = LabelColor;
                // Alpha swings between 0.4 and 1.0, one cycle about every 2.5 s.
                c.a = 0.7f + 0.3f * Mathf.Sin(Time.time * 2.5f);
                label.color = c;
            }
        }

        // Parented beside the selfRedCanvasGroup, positioned in its parent's space so it
        // sits just under the group, and drawn with the weight counter's font.
        private static TMPro.TextMeshProUGUI CreateLabel()
        {
            HUDManager hud = HUDManager.Instance;
            if (hud == null || hud.selfRedCanvasGroup == null || hud.weightCounter == null)
            {
                return null;
            }

            // The cast yields null if the group's transform is not a RectTransform, which the next
            // check handles.
            RectTransform anchor = hud.selfRedCanvasGroup.transform as RectTransform;
            if (anchor == null || anchor.parent == null)
            {
                return null;
            }

            GameObject go = new GameObject("InfectedLabel", typeof(RectTransform));
            go.layer = hud.selfRedCanvasGroup.gameObject.layer;

            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(anchor.parent, false);
            rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(220f, 40f);

            // Takes the bottom-centre of the anchor's rect, then scales and rotates it into the
            // parent's space. Because the label's pivot is its top edge, the label hangs below
            // that point. For example, an anchor at y=100 with yMin=-50 and scale 1 puts the
            // label's top at y=50.
            Vector3 belowBottom = new Vector3(anchor.rect.center.x, anchor.rect.yMin, 0f);
            rect.localPosition = anchor.localPosition
                + anchor.localRotation * Vector3.Scale(belowBottom, anchor.localScale);
            rect.localRotation = anchor.localRotation;
            rect.localScale = Vector3.one;

            TMPro.TextMeshProUGUI text = go.AddComponent<TMPro.TextMeshProUGUI>();
            text.font = hud.weightCounter.font;
            text.fontSize = hud.weightCounter.fontSize;
            text.alignment = TMPro.TextAlignmentOptions.Top;
            text.enableWordWrapping = false;
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.text = "INFECTED";
            text.color = LabelColor;

            return text;
        }
    }
}
