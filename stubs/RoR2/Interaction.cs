// Stand-in for the game (RoR2): interactables, interactors, pickups and highlights. Written from the plug-ins' calls; not the game's code.
using System;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum CostTypeIndex { None = 0, Money = 1 }

    /// <summary>An interactable with a cost; interacting with it while available raises onPurchase.</summary>
    public class PurchaseInteraction : MonoBehaviour
    {
        public string displayNameToken;
        public string contextToken;
        public CostTypeIndex costType;
        public int cost;
        public bool automaticallyScaleCostWithDifficulty;
        public bool available = true;

        public event Action<Interactor> onPurchase;

        public void SetAvailable(bool newAvailable)
        {
            available = newAvailable;
        }

        public void OnInteractionBegin(Interactor activator)
        {
            global::On.RoR2.PurchaseInteraction.CallOnInteractionBegin((self, a) => self.OnInteractionBeginBody(a), this, activator);
        }

        private void OnInteractionBeginBody(Interactor activator)
        {
            if (!available) return;
            onPurchase?.Invoke(activator);
        }
    }

    /// <summary>The part of a body that interacts with interactables.</summary>
    public class Interactor : MonoBehaviour
    {
        /// <summary>Begins an interaction with the object's PurchaseInteraction, if it has one.</summary>
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (interactableObject == null) return;
            PurchaseInteraction purchaseInteraction = interactableObject.GetComponent<PurchaseInteraction>();
            if (purchaseInteraction != null) purchaseInteraction.OnInteractionBegin(this);
        }
    }

    /// <summary>An item lying on the ground; granting it gives it to the body's inventory and removes the pickup.</summary>
    public class GenericPickupController : MonoBehaviour
    {
        public ItemIndex itemIndex = ItemIndex.None;

        /// <summary>A living body touching the pickup (its position within the body's radius + 0.5 m) tries to take it.</summary>
        private void FixedUpdate()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (itemIndex == ItemIndex.None) return;
                if (body != null && body.healthComponent != null && body.healthComponent.alive && Vector3.Distance(body.corePosition, transform.position) <= body.radius + 0.5f) AttemptGrant(body);
            }
        }

        public void AttemptGrant(CharacterBody body)
        {
            global::On.RoR2.GenericPickupController.CallAttemptGrant((self, b) => self.AttemptGrantBody(b), this, body);
        }

        private void AttemptGrantBody(CharacterBody body)
        {
            if (body == null || body.inventory == null || itemIndex == ItemIndex.None) return;
            body.inventory.GiveItem(itemIndex, 1);
            itemIndex = ItemIndex.None;
            Destroy(gameObject);
        }
    }

    /// <summary>An outline setting; it only holds its values.</summary>
    public class Highlight : MonoBehaviour
    {
        public enum HighlightColor { interactive }

        public Renderer targetRenderer;
        public float strength = 1f;
        public HighlightColor highlightColor;
        public bool isOn;
    }

    public class EntityLocator : MonoBehaviour
    {
        public GameObject entity;
    }
}
