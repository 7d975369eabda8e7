namespace Infected
{
    // Grabbable object with one use. LMB while holding it picks a target, plays the injection and hands
    // the rest over to Infection, which decides what the antidote did.
    internal class AntidoteItem : GrabbableObject
    {
        public override void Start()
        {
            base.Start();
            Antidote.OnSpawned(this);
        }

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            var holder = playerHeldBy;
            // Acts on the press only, and only while someone holds the item.
            if (!buttonDown || holder == null)
                return;
            // Only the holding client acts, so the request and the despawn happen once.
            if (!IsOwner || holder != Infection.LocalPlayer)
                return;

            var target = Antidote.TargetFor(holder);
            Antidote.PlayInject(holder);
            // Tell the holder when it lands on someone else, because nothing else happens on their
            // screen at that moment and the single use is otherwise invisible.
            if (target != holder && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Antidote used", "You injected " + target.playerUsername + ".");
            // Sent before the item is despawned, using the target chosen above.
            Infection.RequestAntidote(target);
            holder.DespawnHeldObject();
        }
    }
}
